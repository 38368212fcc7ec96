/*
 * Code behind a dialog suggesting the paid version. The constructor mirrors the stored show-again
 * setting into the checkbox, the checkbox handlers write its inverse back through a guard object,
 * and a click on the text opens the purchase page in the default browser.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using SourceChord.FluentWPF;
using WindowTop;
using Reentrancy;

namespace SuggestProDialogs
{
    public partial class SuggestProVersionDialog : AcrylicWindow
    {
        private readonly ReentrancyGuard ToPro_License = new ReentrancyGuard();

        public SuggestProVersionDialog()
        {
            AppHost.AppContext.Get().ShowWaitCursor(false);

            InitializeComponent();
            // Setting this to true raises Checked, so that handler runs before the guard is
            // enabled on the next line.
            DontShowCheckBox.IsChecked = !Settings.Get().Activation.ShowSuggestProVerDialog;
            ToPro_License.Enable();
        }

        private void DontShowCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ToPro_License.RunGuarded( () => { Settings.Get().Activation.ShowSuggestProVerDialog = true; });
        }

        private void DontShowCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            ToPro_License.RunGuarded( () => { Settings.Get().Activation.ShowSuggestProVerDialog = false; });
        }

        private void Hyperlink_OnRequestNavigate(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://vendor.example/purchase/");
        }

        private void LicenseButtonsControl_OnValidKeyEnteredEvent(object sender, EventArgs e)
        {
            Close();
        }
    }
}
