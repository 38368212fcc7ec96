/*
 * Small draggable dialog with a "don't show again" checkbox and a close button. DontShowChecked
 * mirrors the checkbox through its Checked and Unchecked handlers, so the caller can read the
 * choice after the dialog closes.
 */
using System.Windows;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Dialogs.Helpers {
    /// <summary>
    /// Interaction logic for CloseDialog.xaml
    /// </summary>
    public partial class CloseDialog : AcrylicWindow {
        #region properties

        /// <summary>
        /// Starts false and changes only through the checkbox events; nothing syncs it when the
        /// dialog loads.
        /// </summary>
        public bool DontShowChecked { get; private set; }
        #endregion

        #region constructors

        public CloseDialog() {
            InitializeComponent();
        }
        #endregion

        #region events

        #region view events

        private void CloseDialog_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        private void DontShowCheckBox_OnChecked(object sender, RoutedEventArgs e) {
            DontShowChecked = true;
        }

        private void DontShowCheckBox_OnUnchecked(object sender, RoutedEventArgs e) {
            DontShowChecked = false;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) {
            Close();
        }
        #endregion

        #endregion

    }
}
