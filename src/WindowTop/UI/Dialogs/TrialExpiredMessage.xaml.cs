/*
 * Draggable notice for an expired trial. It closes when the license control reports a valid key or
 * an ads unlock, or when the close icon is clicked. Its checkbox writes the inverse of
 * ShowTrialExpiredDialog straight to settings.
 */
using System.Windows.Input;

namespace WindowTop.UI.Dialogs {
    /// <summary>
    /// Interaction logic for TrialExpiredMessage.xaml
    /// </summary>
    public partial class TrialExpiredMessage {
        #region constructor
        public TrialExpiredMessage() {
            InitializeComponent();

#pragma warning disable CA1416
            LicenseButtonsControl.ValidKeyEnteredEvent += (sender, args) => { Close(); };
            LicenseButtonsControl.UnlockedByAdsEvent += (sender, args) => { Close(); };
#pragma warning restore CA1416
        }
        #endregion

        #region events

        #region view events

        private void DontShowCheckBox_OnUnchecked(object sender, System.Windows.RoutedEventArgs e) {
            // Unchecking means the notice should show again, so the flag is set to true; checking
            // sets it false.
            WindowTop.Settings.Values.Activation.ShowTrialExpiredDialog = true;
        }

        private void DontShowCheckBox_OnChecked(object sender, System.Windows.RoutedEventArgs e) {
            WindowTop.Settings.Values.Activation.ShowTrialExpiredDialog = false;
        }

        #endregion

        #endregion

        private void TrialExpiredMessage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        private void CloseSymbolIcon_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            Close();
        }
    }
}
