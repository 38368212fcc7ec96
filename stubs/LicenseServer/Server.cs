// Stand-in for the vendor's licence server and update feed (not available): an HTTP server on
// loopback that refuses every key action and serves an RSS feed of the versions it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LicenseServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> versions;

        /// <summary>
        /// Versions are listed in the feed in the order given, newest first as in a release feed.
        /// </summary>
        public Server(int port, IEnumerable<string> versions)
        {
            BaseUrl = $"http://localhost:{port}/";
            this.versions = versions.ToList();
            listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                var path = context.Request.Url.AbsolutePath;
                if (path.EndsWith("/admin-ajax.php", StringComparison.OrdinalIgnoreCase))
                    Reply(context, "text/plain", Refuse(context.Request.QueryString["action"],
                        context.Request.QueryString["key"], context.Request.QueryString["computer_id"]));
                else
                    Reply(context, "application/rss+xml", GetFeed());
            }
        }

        /// <summary>
        /// The answer to lskey_check_key, lskey_unregister_key, lskey_reset_key and any other key
        /// action: a refusal, never "Success", naming the action, the key and the computer it was
        /// asked about, or saying which of them the request lacks.
        /// </summary>
        private static string Refuse(string action, string key, string computerId)
        {
            return $"The licence server refused the request ({Describe("action", action)}, {Describe("key", key)}, " +
                   $"{Describe("computer_id", computerId)})";
        }

        private static string Describe(string name, string value)
        {
            return string.IsNullOrEmpty(value) ? $"no {name}" : $"{name} {value}";
        }

        private string GetFeed()
        {
            var channel = new XElement("channel",
                new XElement("title", "WindowTop"),
                new XElement("link", BaseUrl),
                new XElement("description", "WindowTop releases"),
                versions.Select(version => new XElement("item", new XElement("title", version))));
            return new XDocument(new XElement("rss", new XAttribute("version", "2.0"), channel)).ToString();
        }

        private static void Reply(HttpListenerContext context, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
