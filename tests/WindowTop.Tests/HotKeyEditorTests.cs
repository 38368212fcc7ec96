using System.Windows.Input;
using WindowTop.DataUnits;
using WindowTop.Managers;
using Xunit;
using ActionId = WindowTop.Managers.HotKeyManager.HotKeyActionId;

namespace WindowTop.Tests
{
    /// <summary>
    /// The rule the getting-started hotkey boxes apply before saving a key: a key held by another action is refused.
    /// (The key filter of HotKeyEditControl and the duplicate marking of HotKeysView need a WPF control.)
    /// </summary>
    [Collection("Settings")]
    public class HotKeyEditorTests
    {
        public HotKeyEditorTests()
        {
            StandIns.UseTempSettings();
        }

        [Theory]
        [InlineData(ActionId.SetTop, Key.Z, ModifierKeys.Alt, true)]                  // its own default key
        [InlineData(ActionId.Shrink, Key.Z, ModifierKeys.Alt, false)]                 // SetTop's default key
        [InlineData(ActionId.Shrink, Key.Z, ModifierKeys.Control, true)]              // same key, other modifiers
        public void HotKey_IsAvailableUnlessAnotherActionHoldsIt(ActionId action, Key key, ModifierKeys modifiers, bool available)
        {
            Assert.Equal(available, HotKeyManager.IsHotKeyAvailable(action, new HotKey(key, modifiers)));
        }

        [Fact]
        public void ClearedHotKey_IsAvailable()
        {
            Assert.True(HotKeyManager.IsHotKeyAvailable(ActionId.SetTop, null));
        }
    }
}
