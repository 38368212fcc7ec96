/*
 * Shows the running version, opens web pages through the shell, and runs an update check whose
 * result decides which of three labels is visible. The check is awaited, and isUnloaded, set when
 * the page unloads, stops the code after the await from updating the page. Clicking the
 * new-version label either installs the update through the app manager or opens its download page,
 * depending on SupportSelfUpdate.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Navigation;
using System.Threading.Tasks;

using WindowTop.Managers.AppManagers;
using WindowTop.Helpers;

using AppLogger = WindowTop.Helpers.AppLogger;
using Tx = Unclassified.TxLib.Tx;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView
    {
        /// <summary>
        /// Set by Unloaded and never reset; StartCheckForUpdates reads it after its await.
        /// </summary>
        private bool isUnloaded;

        public AboutView()
        {
            InitializeComponent();
        }

        private readonly static AppLogger log = new AppLogger();

        private void AboutView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            VersionLabel.Text = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v5.x.x";
        }

        private void AboutView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            isUnloaded = true;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = e.Uri.AbsoluteUri;
                // UseShellExecute passes the URI to the shell, which opens it with the default
                // handler; without it, Start would try to run the URI as an executable file.
                process.StartInfo.UseShellExecute = true;
                process.Start();
            }

            // Marks the navigation as handled so the hyperlink does not also navigate on its own.
            e.Handled = true;
        }

        private void OnDevelopedClick(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://github.com/sample-developer") { UseShellExecute = true });
        }

        private void OnProductWebSiteClick(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://windowtop.example/") { UseShellExecute = true });
        }

        private void OnProductContactClick(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://windowtop.example/contact") { UseShellExecute = true });
        }



        private async Task StartCheckForUpdates(bool showNotificationError)
        {
            // The icon is shown before the await and hidden again in each branch that still finds
            // the page loaded.
            CheckForUpdatesLoadingIcon.Visibility = Visibility.Visible;

            await App.ProcessCheckForUpdatesAsync(Window.GetWindow(this), true);

            // The result is read from App after the check: true shows the new-version label, false
            // shows the up-to-date label, and any other value shows the error label.
            switch (App.IsNewVersionAvailable)
            {
                case true:
                    // If the page was unloaded during the check, nothing on it is updated.
                    if (isUnloaded)
                    {
                        return;
                    }

                    NewVersionLabel.Visibility = Visibility.Visible;
                    LastVersionLabel.Visibility = CheckUpdateErrorLabel.Visibility = Visibility.Hidden;
                    CheckForUpdatesLoadingIcon.Visibility = Visibility.Hidden;

                    // Only the desktop app manager gets the message that includes the latest
                    // version number.
                    if (App.AppManager is DesktopAppManager)
                    {
                        NewVersionLabel.Text = string.Format(Tx.T("New version available_click to download_"), App.AppManager.LastVersion);
                    }
                    else
                    {
                        NewVersionLabel.Text = Tx.T("A new version is available_ click here to update");
                    }

                    break;
                case false:
                    if (isUnloaded)
                    {
                        return;
                    }
                    NewVersionLabel.Visibility = CheckUpdateErrorLabel.Visibility = Visibility.Hidden;
                    CheckForUpdatesLoadingIcon.Visibility = Visibility.Hidden;
                    LastVersionLabel.Visibility = Visibility.Visible;
                    break;
                default:
                    if (isUnloaded)
                    {
                        return;
                    }
                    NewVersionLabel.Visibility = LastVersionLabel.Visibility = Visibility.Hidden;
                    CheckForUpdatesLoadingIcon.Visibility = Visibility.Hidden;
                    CheckUpdateErrorLabel.Visibility = Visibility.Visible;
                    break;
            }
        }

        private async void CheckForUpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            await StartCheckForUpdates(true);
        }

        private void NewVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // With self-update support the update is installed from within the app; otherwise the
            // download page is opened.
            if (App.AppManager.SupportSelfUpdate)
            {
                App.AppManager.InstallUpdatesAsync(Window.GetWindow(this), false, true);
            }
            else
            {
                App.AppManager.OpenDownloadPage();
            }
        }
    }
}
