/*
 * Records a keyboard shortcut when the user presses it while the control has focus, shows it as
 * text and raises HotKeyChanged. Setting the HotKey property from code updates the text but does
 * not raise the event; key presses do both.
 */
using System;
using System.Windows.Input;
using System.Windows.Controls;

using WindowTop.DataUnits;
using Tx = Unclassified.TxLib.Tx;

namespace WindowTop.UI.Settings.Controls.HotKeyControl
{
    public partial class HotKeyEditControl
    {
        public event EventHandler HotKeyChanged;

        private HotKey hotKey;
        public HotKey HotKey
        {
            get { return hotKey; }
            set
            {
                hotKey = value;
                SetHotKeyText(value);
            }
        }

        public HotKeyEditControl()
        {
            InitializeComponent();
        }

        private void SetHotKeyText(HotKey hotKey)
        {
            // A null hot key is displayed as the translated word for none.
            HotKeyTextBox.Text = hotKey != null ? hotKey.ToString() : Tx.T("None");
        }

        private void HotKeyEditControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key is marked handled, so the text box never receives typed characters.
            e.Handled = true;
            ModifierKeys modifiers = Keyboard.Modifiers;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+F4 is recorded as F4 with the Alt modifier, not as System.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Delete, Backspace or Escape pressed with no modifiers clear the shortcut, and the
            // event is raised with a null sender.
            if (modifiers == ModifierKeys.None && 
                (key == Key.Delete || key == Key.Back || key == Key.Escape))
            {
                HotKey = null;
                HotKeyChanged?.Invoke(null, EventArgs.Empty);
                return;
            }

            switch (key)
            {
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.RWin:
                case Key.LWin:
                case Key.LeftShift:
                case Key.RightShift:
                case Key.Clear:
                case Key.OemClear:
                case Key.Apps:
                    return;
            }

            // Writes the field rather than the property and updates the text itself; the new
            // HotKey is passed as the event's sender.
            hotKey = new HotKey(key, modifiers);
            SetHotKeyText(hotKey);
            HotKeyChanged?.Invoke(hotKey, EventArgs.Empty);
        }
    }
}
