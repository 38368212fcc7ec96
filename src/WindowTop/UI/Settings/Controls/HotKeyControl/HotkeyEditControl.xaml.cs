/*
 * Records a shortcut typed into a text box: each key press is swallowed, combined with the held
 * modifiers into a HotKey, shown as text and reported through HotKeyChanged with the new HotKey
 * (or null) as sender. Setting HotKey from code only updates the text and raises no event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unclassified.TxLib;
using WindowTop.DataUnits;

namespace WindowTop.UI.Settings.Controls.HotKeyControl
{
    /// <summary>
    /// Interaction logic for HotKeyEditControl.xaml
    /// </summary>
    public partial class HotKeyEditControl : UserControl
    {
        public event EventHandler HotKeyChanged;

        private HotKey _hotKey;
        
        public HotKey HotKey
        {
            get { return _hotKey; }
            set
            {
                _hotKey = value;
                UpdateHkText(value);
            }
        }
        
        public HotKeyEditControl()
        {
            InitializeComponent();
        }

        private void HotKeyTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking every key as handled keeps the keystroke from being typed into the text box.
            e.Handled = true;

            var modifiers = Keyboard.Modifiers;
            var key = e.Key;
            if (key == Key.System)  // same shortcut as Alt+F4 (system-level key combination) is sent with key = System, SystemKey = F4
                key = e.SystemKey;  // fetch the right key

            // Delete, Backspace or Escape pressed alone clears the shortcut; with a modifier held,
            // e.g. Ctrl+Delete, they are recorded like any other key.
            if (modifiers == ModifierKeys.None &&
                (key == Key.Delete ||
                 key == Key.Back ||
                 key == Key.Escape))
            {
                HotKey = null;
                HotKeyChanged?.Invoke(null, EventArgs.Empty);
                return;
            }

            // A modifier pressed on its own records nothing; the shortcut is taken when a
            // non-modifier key arrives, and Keyboard.Modifiers then holds the modifiers.
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin ||
                key == Key.Clear || key == Key.OemClear ||
                key == Key.Apps)
                return;

            _hotKey = new HotKey(key, modifiers);
            UpdateHkText(_hotKey);
            HotKeyChanged?.Invoke(_hotKey, EventArgs.Empty);
        }

        private void UpdateHkText(HotKey hk)
        {
            HotKeyTextBox.Text = hk?.ToString() ?? Tx.T("None");
        }
    }
}
