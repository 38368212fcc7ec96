/*
 * Shows a fatal-error window whose text box holds the entry assembly version and the full
 * exception text. Its buttons copy that text, open a contact page, continue, or exit. Choosing
 * exit sets ExitProgramRequested before closing, so the caller reads it once the window has closed
 * to decide whether to shut down. Continuing closes the window with the flag still false.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using WindowTop.Helpers;

namespace WindowTop.UI.Dialogs {
    /// <summary>
    /// Interaction logic for FatalErrorWindow.xaml
    /// </summary>
    public partial class FatalErrorWindow : Window {
        private const string CONTACT_PAGE = "https://app-vendor.example/contact/";

        #region properties

        /// <summary>
        /// Static, so both constructors and the send handler log through one shared instance.
        /// </summary>
        private static AppLogger log = new AppLogger();
        public bool ExitProgramRequested { get; private set; }

        #endregion

        #region constructors

        public FatalErrorWindow() {
            try {
                // App.Instance may be null, and then the language step is skipped; any failure
                // here is logged, not rethrown, so the error window still appears.
                App.Instance?.SetDefinedLanguage();
            } catch (Exception e) {
                log.Fatal(e);
            }

            InitializeComponent();
        }

        public FatalErrorWindow(Exception exception) {
            try {
                App.Instance?.SetDefinedLanguage();
            } catch (Exception e) {
                log.Fatal(e);
            }

            InitializeComponent();

            try {
                var version       = Assembly.GetEntryAssembly()?.GetName().Version;
                var versionString = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v5.x.x";
                FatalErrorText.Text = $"Version: {versionString}{Environment.NewLine}{exception.ToString()}";
            }
            catch (Exception) {
                // Any failure while building the text, including a null exception argument, leaves
                // this message instead of throwing from the constructor.
                FatalErrorText.Text = "Failed to get exception string";
            }
        }
        #endregion

        #region events

        #region view events
        private void CopyError_OnClick(object sender, RoutedEventArgs e) {
            //copy to clipboard
            Clipboard.SetText(FatalErrorText.Text);

            App.ToastManager.ShowSuccess("Error copied, please report it!");
        }

        private void ExitProgram_OnClick(object sender, RoutedEventArgs e) {
            ExitProgramRequested = true;
            Close();
        }

        private void ContinueExecution_OnClick(object sender, RoutedEventArgs e) {
            Close();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }
        #endregion

        #endregion

        private void SendError_OnClick(object sender, RoutedEventArgs e) {
            try {
                // With UseShellExecute set, the shell opens the address with its default handler;
                // a failure is only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CONTACT_PAGE) { UseShellExecute = true });
            } catch (Exception exception) {
                log.Error($"Failed to open the contact page. Error: {exception}");
            }
        }
    }
}
