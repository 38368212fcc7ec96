using WindowTop.Managers;
using Xunit;

namespace WindowTop.Tests
{
    /// <summary>
    /// The window rules that run without a window. (Exclusions.ShouldBeIgnored reads App.ActivationManager first,
    /// and App's type initializer creates DispatcherTimers, so it cannot run here; IsHotKeyAvailable is in HotKeyEditorTests.)
    /// </summary>
    [Collection("Settings")]
    public class WindowRulesTests
    {
        public WindowRulesTests()
        {
            StandIns.UseTempSettings();
        }

        [Fact]
        public void DefaultOpacityChange_ResetsEveryProcessDefault()
        {
            var processDefaults = new WindowItem.DefaultSettingsOfWindowProcess { OpacityLevel = 120 };
            WindowManager.WindowSettingsPerProcess["notepad"] = processDefaults;
            Settings.Values.Features.OpacityMode.OpacityLevel = 200;

            WindowManager.OnDefaultOpacityChanged();

            Assert.Equal(200, processDefaults.OpacityLevel);
        }
    }
}
