/*
 * First wizard page. It asks for no acceptance, so loading it enables the wizard's Next/Finish
 * button unconditionally.
 */
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.UI.Wizards.SetupAdsWizard;

namespace WindowTop.UI.Wizards.SetupAdsWizard.Views
{
    public partial class SetupAdsWelcome : Page
    {
        private readonly WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard;

        public SetupAdsWelcome() => InitializeComponent();
        public SetupAdsWelcome(WindowTop.UI.Wizards.SetupAdsWizard.SetupAdsWizard setupAdsWizard) : this() => this.setupAdsWizard = setupAdsWizard;

        private void SetupAdsWelcome_OnLoaded(object sender, RoutedEventArgs e) => setupAdsWizard.EnableNextOrFinishButton(true);

    }
}
