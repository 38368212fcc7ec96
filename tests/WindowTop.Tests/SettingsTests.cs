/*
 * Round-trips values through the temporary settings and cache files, using the private file paths
 * and JSON options of Settings and Cache. Also checks the trial days counted from a cached start
 * date.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using WindowTop.Managers.ActivationManagers.Common.TrialManager;
using Xunit;

namespace WindowTop.Tests
{
    /// <summary>
    /// Settings and cache files as their setters save them. (Settings.Load and Cache.Load read App.AppManager,
    /// and App's type initializer creates DispatcherTimers, so the files are read back here with the same options.)
    /// </summary>
    [Collection("Settings")]
    public class SettingsTests
    {
        public SettingsTests()
        {
            StandIns.UseTempSettings();
        }

        [Fact]
        public void SavedSettings_ReadBackWithEnumsByNameAndWindowSettingsByProcess()
        {
            Settings.Values.ToolBar.Theme = Settings.ToolBarType.ToolbarThemeType.FluentBluePink;
            Settings.Values.AddWindowSettings(new Settings.WindowSettingsType("notepad"));
            // No Save follows these changes, so the file read next must already hold them.
            Settings.Values.GetWindowSettings("notepad").FeaturesSettings.Opacity.OpacityLevel = 100;

            var text = File.ReadAllText(FilePath<Settings>("SettingsFilePath"));
            var read = JsonSerializer.Deserialize<Settings>(text, Options<Settings>());

            // The enum is written as its name in camel case, not as a number.
            Assert.Contains("\"fluentBluePink\"", text);
            Assert.Equal(Settings.ToolBarType.ToolbarThemeType.FluentBluePink, read.ToolBar.Theme);
            Assert.Equal(100, read.GetWindowSettings("notepad").FeaturesSettings.Opacity.OpacityLevel);
            // A process never added has no window settings.
            Assert.Null(read.GetWindowSettings("mspaint"));
        }

        [Fact]
        public void CacheValues_AreKeptAcrossALoad()
        {
            var askedAt = DateTime.Now.AddDays(-2);
            Cache.Values.Other.AskedToRate = true;
            Cache.Values.Other.LastAskRateTime = askedAt;
            // The dates are compared to the tick, so the file must keep them at full precision.
            Cache.Values.TrialActivation.CachedTrialStartDate = askedAt.AddDays(-5);
            Cache.Values.UwpActivation.IsLicenseCached = true;

            var read = JsonSerializer.Deserialize<Cache>(File.ReadAllText(FilePath<Cache>("CacheFilePath")), Options<Cache>());

            Assert.True(read.Other.AskedToRate);
            Assert.Equal(askedAt, read.Other.LastAskRateTime);
            Assert.Equal(askedAt.AddDays(-5), read.TrialActivation.CachedTrialStartDate);
            Assert.True(read.UwpActivation.IsLicenseCached);
        }

        /// <summary>
        /// The rows fit a 30-day trial. Started 10 days ago, 20 days are left and trial mode is on.
        /// Started 30 days ago, 0 days are left and trial mode is off.
        /// </summary>
        [Theory]
        [InlineData(10, 20, true)]
        [InlineData(30, 0, false)]
        public void TrialDaysLeft_CountFromTheCachedStartDate(int daysAgo, int daysLeft, bool isTrialMode)
        {
            Cache.Values.TrialActivation.CachedTrialStartDate = DateTime.Now.AddDays(-daysAgo);

            TrialManager.UpdateTrialMode();

            Assert.Equal(daysLeft, TrialManager.DaysLeft);
            Assert.Equal(isTrialMode, TrialManager.IsTrialMode);
        }

        /// <summary>
        /// Reads a private static file path property of Settings or Cache by name.
        /// </summary>
        private static string FilePath<T>(string property)
        {
            return (string)typeof(T).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Reads the private options field, so the files are parsed exactly as these types write
        /// them.
        /// </summary>
        private static JsonSerializerOptions Options<T>()
        {
            return (JsonSerializerOptions)typeof(T).GetField("jsonSerializerOptions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }
    }
}
