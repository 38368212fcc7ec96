/*
 * Tests key refusal, deactivation and the trial start date when servers refuse. Each test gets
 * temporary settings and a local LicenseServer.Server on a free loopback port, and the licence
 * server address in the settings points at it. The trial test relies on WindowTopClient refusing
 * every request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using WindowTop.Managers.ActivationManagers;
using WindowTop.Managers.ActivationManagers.Common.TrialManager;
using Xunit;

namespace WindowTop.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another. All of them change the static
    /// Settings and Cache values, so running them in parallel would let tests overwrite each
    /// other's state.
    /// </summary>
    [Collection("Settings")]
    public class ActivationTests : IDisposable
    {
        // Shaped like a key (12 numeric groups) but failing the local check: no key is made here.
        private const string RefusedKey = "10-10-10-10-10-10-10-10-10-10-10-10";

        /// <summary>
        /// Field initializers run before the constructor body, and xUnit builds a new instance for
        /// each test, so each test starts its own server before the settings are pointed at it.
        /// </summary>
        private readonly LicenseServer.Server server = StandIns.StartServer();
        private readonly DesktopActivationManager manager = new DesktopActivationManager();

        public ActivationTests()
        {
            StandIns.UseTempSettings();
            Settings.Values.Activation.LicenseServerUrl = server.BaseUrl + "wp-admin";
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public async Task KeyRefusedByServer_IsNotActivated()
        {
            // The check is private and static, so it is found and invoked by reflection with a key
            // and a computer id.
            var check = typeof(DesktopActivationManager).GetMethod("CheckActivationKeyAsync", BindingFlags.NonPublic | BindingFlags.Static);
            var task = (Task)check.Invoke(null, new object[] { RefusedKey, "{00000000-0000-0000-0000-000000000000}" });
            await task;

            // The result's type is not named here, so Result and the two properties checked below
            // are read by reflection.
            var result = task.GetType().GetProperty("Result").GetValue(task);
            Assert.False((bool)result.GetType().GetProperty("IsValidKey").GetValue(result));
            var reason = (string)result.GetType().GetProperty("InvalidKeyReason").GetValue(result);
            Assert.StartsWith("The licence server refused", reason);
            Assert.Contains($"key {RefusedKey},", reason);
        }

        /// <summary>
        /// The rows are null, too few groups, a group with a letter, and a key of the right shape
        /// that fails the local check; each must be refused.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("1-2-3-4")]
        [InlineData("1a-10-10-10-10-10-10-10-10-10-10-10")]
        [InlineData(RefusedKey)]
        public void MalformedKey_IsRefusedBeforeAnyRequest(string key)
        {
            string illegalReason = null;

            manager.RequestActivateProductKey(key, null, null, reason => illegalReason = reason);

            // The assertion follows the call without waiting, so the refusal must reach the
            // callback before RequestActivateProductKey returns.
            Assert.NotNull(illegalReason);
        }

        [Fact]
        public async Task DeactivationRefusedByServer_KeepsKey()
        {
            Settings.Values.Activation.LicenseKey = RefusedKey;
            Settings.Values.Activation.ComputerId = "{00000000-0000-0000-0000-000000000000}";
            // Collects whichever callback runs: success sets null and failure sets the reason.
            // TrySetResult ignores a second call instead of throwing.
            var answer = new TaskCompletionSource<string>();

            manager.RequestDeActivate(() => answer.TrySetResult(null), reason => answer.TrySetResult(reason));

            // Waits at most ten seconds, so a callback that never runs fails the test with a
            // timeout instead of hanging it.
            var reason = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.StartsWith("The licence server refused", reason);
            Assert.Contains($"key {RefusedKey},", reason);
            // A refused deactivation must leave the stored key in place.
            Assert.Equal(RefusedKey, Settings.Values.Activation.LicenseKey);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TrialStart_WhenTrialServerRefuses_FallsBackToCachedDateElseToday(bool hasCachedDate)
        {
            var cachedDate = DateTime.Now.AddDays(-10);
            // With a cached date from ten days ago, that date must be kept. With none, the trial
            // must start now.
            Cache.Values.TrialActivation.CachedTrialStartDate = hasCachedDate ? cachedDate : null;
            // Taken before the call, so a start date set to now falls between this time and the
            // one read after the call.
            var before = DateTime.Now;

            var response = await TrialManager.UpdateAndGetTrialRegisterTimeAsync();

            if (hasCachedDate)
                Assert.Equal(cachedDate, response.StartDate);
            else
                Assert.InRange(response.StartDate, before, DateTime.Now);
            Assert.Equal(!hasCachedDate, response.JustStarted);
            Assert.Equal(response.StartDate, Cache.Values.TrialActivation.CachedTrialStartDate);
        }
    }

    internal static class StandIns
    {
        /// <summary>
        /// The licence server and update feed stand-in (stubs/LicenseServer) on a free loopback port.
        /// </summary>
        public static LicenseServer.Server StartServer(params string[] versions)
        {
            // Port 0 lets the system pick a free loopback port. The listener is used only to learn
            // that number and is stopped so the server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new LicenseServer.Server(port, versions);
            server.Start();
            return server;
        }

        /// <summary>
        /// Fresh default settings and cache saved in a temporary folder (their Load needs App.AppManager).
        /// </summary>
        public static void UseTempSettings()
        {
            // A new folder on each call, named by a GUID without hyphens, keeps one test's files
            // apart from another's.
            var folder = Path.Combine(Path.GetTempPath(), "WindowTop.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The path is set before Save, so Save writes into the temporary folder.
            typeof(Settings).GetProperty("SettingsFilePath", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(folder, "settings.json"));
            typeof(Settings).GetProperty("Values").SetValue(null, null);
            Settings.Save();
            typeof(Cache).GetProperty("CacheFilePath", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(folder, "cache.json"));
            typeof(Cache).GetProperty("Values").SetValue(null, null);
            Cache.Save();
        }
    }
}
