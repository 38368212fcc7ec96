/*
 * Wizard page that loads the EULA text from an embedded resource when it loads. It enables the
 * wizard's Next/Finish button only while all three acceptance checkboxes are checked. Any checkbox
 * change re-evaluates the button. If loading fails, the page logs the error, shows a toast and
 * closes the wizard.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.UI.Wizards.SetupAdsWizard;

namespace WindowTop.UI.Wizards.SetupAdsWizard.Views
{

    public partial class AcceptGDPR
    {
        private readonly WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard;
        private readonly AppLogger log = new AppLogger();

        public AcceptGDPR() => InitializeComponent();
        public AcceptGDPR(WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard) : this() => this.setupAdsWizard = setupAdsWizard;

        private void AcceptGDPR_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing resource yields a null stream, so the StreamReader constructor throws
                // and the catch below handles it.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WindowTop.Resources.ads_eula.txt"))
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        EULATextBox.Text = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                App.ToastManager.ShowError("Failed to load EULA text. Error: " + ex.Message);
                setupAdsWizard.Close();
            }
            // Runs after success or failure, so the button always matches the checkboxes' current
            // state.
            UpdateNextButton();
        }

        /// <summary>
        /// IsChecked is a nullable bool; comparing with true treats an indeterminate box as
        /// unchecked.
        /// </summary>
        private void UpdateNextButton() => 
            setupAdsWizard.EnableNextOrFinishButton(
                AcceptCheckbox.IsChecked==true
                && AcceptShareCheckbox.IsChecked==true
                && AcceptNotResponsibleDamageCheckbox.IsChecked==true);

        /// <summary>
        /// Keeps the page 20 units shorter than the wizard's scroll viewer.
        /// </summary>
        private void AcceptGPDR_OnSizeChanged(object sender, SizeChangedEventArgs e) => Height = setupAdsWizard.ScrollViewerHeight-20;
        private void OnCheckboxCheckedOrUnChecked(object sender, RoutedEventArgs e) => UpdateNextButton();
    }
}
