/*
 * Wizard page, added only before Windows 11, that enables Next/Finish only while its single
 * acceptance checkbox is checked. It checks the box on load and again on each check or uncheck.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using WindowTop.Helpers;
using WindowTop.UI.Wizards.SetupAdsWizard;

namespace WindowTop.UI.Wizards.SetupAdsWizard.Views
{
    public partial class AcceptInstallRuntime : Page
    {

        private readonly WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard;

        public AcceptInstallRuntime() => InitializeComponent();
        public AcceptInstallRuntime(WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard) : this() => this.setupAdsWizard = setupAdsWizard;

        private void AcceptInstallRuntime_OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateNextButton();
        }

        /// <summary>
        /// Comparing with true means a null (indeterminate) checkbox keeps the button disabled.
        /// </summary>
        private void UpdateNextButton() => setupAdsWizard.EnableNextOrFinishButton(AcceptInstallRuntimeCheckbox.IsChecked == true);

        private void AcceptInstallRuntimeCheckbox_OnChecked(object sender, RoutedEventArgs e) => UpdateNextButton();

        private void AcceptInstallRuntimeCheckbox_OnUnchecked(object sender, RoutedEventArgs e) => UpdateNextButton();

    }
}
