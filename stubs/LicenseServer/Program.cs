// Stand-in for the vendor's licence server and update feed (not available).
// Usage: LicenseServer [--port N] [version ...]   e.g. LicenseServer --port 5080 v5.11.0 v5.10.0
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class Program
    {
        private const int DefaultPort = 5080;

        public static async Task Main(string[] args)
        {
            var port = DefaultPort;
            var versions = args.ToList();
            var portIndex = versions.IndexOf("--port");
            if (portIndex >= 0)
            {
                port = int.Parse(versions[portIndex + 1]);
                versions.RemoveRange(portIndex, 2);
            }

            using var server = new Server(port, versions);
            server.Start();
            Console.WriteLine($"Licence server: {server.BaseUrl}wp-admin (Activation.LicenseServerUrl)");
            Console.WriteLine($"Update feed: {server.BaseUrl}feed/ (General.Updates.FeedUrl), versions: {string.Join(", ", versions)}");
            Console.WriteLine("Press Ctrl+C to stop.");

            var stopped = new TaskCompletionSource();
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                eventArgs.Cancel = true;
                stopped.TrySetResult();
            };
            await stopped.Task;
        }
    }
}
