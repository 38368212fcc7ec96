/*
 * Checks that the desktop app manager's update check, reading a feed from a local StandIns server,
 * reports an update and records its tag only when the feed lists a version newer than the running
 * entry assembly.
 */
using System.Reflection;
using System.Threading.Tasks;
using WindowTop.Managers.AppManagers;
using Xunit;

namespace WindowTop.Tests
{
    [Collection("Settings")]
    public class UpdateCheckTests
    {
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public async Task UpdateCheck_FindsNewerVersionInFeed(int minorsAhead, bool expected)
        {
            StandIns.UseTempSettings();
            var running = Assembly.GetEntryAssembly().GetName().Version;
            // For a running 5.10.0, one minor ahead gives v5.11.0; zero gives the running version
            // itself, which is not newer.
            var newest = $"v{running.Major}.{running.Minor + minorsAhead}.{running.Build}";
            using var server = StandIns.StartServer(newest, "v1.0.0");
            Settings.Values.General.Updates.FeedUrl = server.BaseUrl + "category/stable_versions_win10_2004/feed/";
            var appManager = new DesktopAppManager(null);

            Assert.Equal(expected, await appManager.CheckForUpdatesAsync(null, false));
            Assert.Equal(expected ? newest : null, appManager.LastVersion);
        }
    }
}
