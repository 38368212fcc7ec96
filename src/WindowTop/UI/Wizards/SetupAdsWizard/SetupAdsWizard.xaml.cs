/*
 * Builds the advertisement activation wizard from a welcome page, a GDPR acceptance page and, only
 * before Windows 11, a runtime install page, then sets the navigation buttons for the first page.
 */
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.UI.Wizards.SetupAdsWizard.Views;

namespace WindowTop.UI.Wizards.SetupAdsWizard
{
    public class SetupAdsWizard : Dialogs.WizardWindow
    {
        public SetupAdsWizard() : base("WindowTop - Activation by Advertisements", null)
        {
            Width = 630;
            Height = 450;
            Pages.Add(new SetupAdsWelcome(this));
            Pages.Add(new AcceptGDPR(this));
            if (!Utils.IsWindows11OrLater())
                Pages.Add(new AcceptInstallRuntime(this));
            UpdateNextBackButtons();
        }
    }
}
