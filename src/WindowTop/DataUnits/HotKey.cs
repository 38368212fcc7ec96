using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace WindowTop.DataUnits
{
    public class HotKey
    {
        public Key Key { get; }
        public ModifierKeys Modifiers { get; }

        [JsonConstructor]
        public HotKey(Key key, ModifierKeys modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public override bool Equals(object obj)
        {
            return obj is HotKey other && Key == other.Key && Modifiers == other.Modifiers;
        }

        public override int GetHashCode()
        {
            return ((int)Key << 4) | (int)Modifiers;
        }

        /// <summary>
        /// Shown as the held modifiers and the key joined by " + ", e.g. "Ctrl + Alt + Z".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if ((Modifiers & ModifierKeys.Control) != 0)
                parts.Add("Ctrl");
            if ((Modifiers & ModifierKeys.Alt) != 0)
                parts.Add("Alt");
            if ((Modifiers & ModifierKeys.Shift) != 0)
                parts.Add("Shift");
            if ((Modifiers & ModifierKeys.Windows) != 0)
                parts.Add("Win");
            parts.Add(Key.ToString());
            return string.Join(" + ", parts);
        }
    }
}
