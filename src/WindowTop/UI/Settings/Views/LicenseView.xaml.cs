/*
 * Settings page that shows which license is in effect and refreshes that text whenever the license
 * changes. On load it finds the owning settings window, writes the license label, hands the window
 * to the license-buttons control, and re-reads the license after a trial starts or a valid key is
 * entered. Hyperlinks open in the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using WindowTop.UI.Settings.Controls;
using Unclassified.TxLib;
using WindowTop.Helpers;
using WindowTop.Managers;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for LicenseView.xaml
    /// </summary>
    public partial class LicenseView : Page
    {
	    private SettingsWindow settingsWindow;
        
        public LicenseView()
        {
            InitializeComponent();
        }

        private void LicenseView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The owning window is looked up at load time; Unloaded detaches the buttons control
            // only when this lookup produced a window.
            settingsWindow = SettingsWindow.GetFromDependencyObject(this);
            UpdateLicenseType();
            LicenseButtonsControl.SetParentWindow(settingsWindow);
            LicenseButtonsControl.Started30DaysTrialEvent += (sender_, args) => UpdateLicenseType();
            LicenseButtonsControl.ValidKeyEnteredEvent += (sender_, args) => UpdateLicenseType();
        }
        
        private void LicenseView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (settingsWindow != null)
            {
                LicenseButtonsControl.UnsetParentWindow();
            }
        }
		
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
		    using (var Proc = new Process())
		    {
			    Proc.StartInfo.FileName = e.Uri.AbsoluteUri;
			    // Shell execution lets the system open the URI with its registered handler, and
			    // disposing the Process object afterwards does not end the program it started.
			    Proc.StartInfo.UseShellExecute = true;
			    Proc.Start();
            }
		    // Marking the request handled stops the frame from also navigating to the link itself.
		    e.Handled = true;
		}

        private void UpdateLicenseType()
        {
            // Checks run in order: not activated shows Free, activated in trial shows the days
            // left (DaysLeft is the first format argument of the translated text), and anything
            // else shows Pro.
            if (!App.ActivationManager.IsActivated)
            {
                LicenseTypeLabel.Text = Tx.T("Free _For non commercial usage_");
            }
            else if (App.ActivationManager.IsTrialMode)
            {
                LicenseTypeLabel.Text = string.Format(Tx.T("Pro _X days left_"), App.ActivationManager.DaysLeft);
            }
            else
            {
                LicenseTypeLabel.Text = Tx.T("Pro");

            }
        }

        private void OnProductLicenseInfoClick(object sender, MouseButtonEventArgs e)
        {
            App.ActivationManager.OpenPurchasePage();
        }
	}
}
