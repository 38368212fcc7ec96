/*
 * Dialog offering the pro version. Its checkbox shows and edits the inverse of the
 * ShowSuggestProVerDialog setting, a link opens a purchase page, and entering a valid key or
 * starting the trial closes it. Checkbox writes go through a WpfEventExecutor that is marked
 * loaded only after the checkbox has received its initial value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using WindowTop.Helpers;
using WindowTop.Annotations;
using SourceChord.FluentWPF;


namespace WindowTop.UI.Dialogs {
    /// <summary>
    /// Interaction logic for SuggestProVerDialog.xaml
    /// </summary>
    public partial class SuggestProVerDialog : AcrylicWindow {
        private readonly WpfEventExecutor eventExecutor = new WpfEventExecutor();

        #region constructors

        public SuggestProVerDialog() {
            App.Instance.SetDefinedLanguage();
            InitializeComponent();

            // A checked box means "don't show", so the stored flag is inverted. This assignment
            // runs before SetLoaded below; keep that order when editing.
            DontShowCheckBox.IsChecked = !WindowTop.Settings.Values.Activation.ShowSuggestProVerDialog;
            eventExecutor.SetLoaded();
        }
        #endregion

        #region functions

        #region event functions
        #endregion

        #region view events

        private void DontShowCheckBox_OnUnchecked(object sender, RoutedEventArgs e) {
            eventExecutor.Execute(() => {
                // Unchecking means the suggestion should appear again, so the setting is written
                // as true.
                WindowTop.Settings.Values.Activation.ShowSuggestProVerDialog = true;
            });
        }

        private void DontShowCheckBox_OnChecked(object sender, RoutedEventArgs e) {
            eventExecutor.Execute(() => {
                WindowTop.Settings.Values.Activation.ShowSuggestProVerDialog = false;
            });
        }

        private void OnProductLicenseInfoClick(object sender, MouseButtonEventArgs e) {
            // Opens the purchase page through the shell's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://app-vendor.example/purchase/") { UseShellExecute = true });
        }

        private void LicenseButtonsControl_OnValidKeyEnteredEvent(object sender, EventArgs e) {
            // A valid key makes the suggestion moot, so the dialog closes; the trial handler below
            // does the same.
            Close();
        }

        private void LicenseButtonsControl_OnStart30DaysTrialEvent(object sender, EventArgs e) {
            Close();
        }
        #endregion

        #endregion
    }
}
