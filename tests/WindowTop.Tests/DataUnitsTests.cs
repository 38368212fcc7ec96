/*
 * Checks how HotKey texts compare, and that hotkeys and colors survive a write to the settings
 * file and a read back with the same JSON options.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Input;
using WindowTop.DataUnits;
using Xunit;

namespace WindowTop.Tests
{
    [Collection("Settings")]
    public class DataUnitsTests
    {
        /// <summary>
        /// HotKeysView marks two hotkey boxes as duplicates when their hotkeys show the same text.
        /// </summary>
        [Theory]
        [InlineData(Key.Z, ModifierKeys.Alt, true)]
        [InlineData(Key.Z, ModifierKeys.Alt | ModifierKeys.Control, false)]
        [InlineData(Key.A, ModifierKeys.Alt, false)]
        public void HotKey_ShowsTheSameTextOnlyForTheSameKeyAndModifiers(Key key, ModifierKeys modifiers, bool same)
        {
            // Each row is compared with Alt+Z; only the same key with the same modifiers gives the
            // same text.
            Assert.Equal(same, new HotKey(Key.Z, ModifierKeys.Alt).ToString() == new HotKey(key, modifiers).ToString());
        }

        [Fact]
        public void HotKeysAndColors_ReadBackFromSettingsJsonUnchanged()
        {
            // Only this test writes files, so the temporary settings are made here rather than in
            // a constructor.
            StandIns.UseTempSettings();
            var values = Settings.Values;
            values.HotKeys.ActiveWinSetDark = new HotKey(Key.D1, ModifierKeys.Control | ModifierKeys.Shift);
            values.Features.SetTop.HighLightColor = new Color(12, 34, 56, 78);

            var path = (string)typeof(Settings).GetProperty("SettingsFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var options = (JsonSerializerOptions)typeof(Settings).GetField("jsonSerializerOptions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Nothing calls Save after the assignments, so the file holds them only if the setters
            // saved it.
            var read = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), options);

            Assert.Equal(values.HotKeys.ActiveWinSetDark, read.HotKeys.ActiveWinSetDark);
            // A hotkey left unset reads back as null.
            Assert.Null(read.HotKeys.ActiveWinSetGlass);
            Assert.Equal(values.Features.SetTop.HighLightColor, read.Features.SetTop.HighLightColor);
        }
    }
}
