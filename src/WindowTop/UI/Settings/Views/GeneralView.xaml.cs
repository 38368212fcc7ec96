/*
 * Runs the General settings page: the constructor fills the start-with-Windows switch, the
 * run-as-admin switch and the language list from AppManager state and saved settings, then user
 * changes flow back out through the handlers. The loaded flag gates every handler, so the
 * constructor's own assignments and the flip-backs after a failed reconfiguration do not trigger
 * side effects. Startup switches call ConfigureStartWithWindows and revert the switch when it
 * returns false. The admin switch also stores the choice and asks for a restart, and each language
 * item applies its language.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ModernWpf.Controls;
using static WindowTop.Settings;
using Unclassified.TxLib;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for GeneralView.xaml
    /// </summary>
    public partial class GeneralView
    {
        /// <summary>
        /// False until the constructor finishes and again briefly around programmatic reverts;
        /// every handler returns early while it is false.
        /// </summary>
        private bool loaded;
        private bool languageCreditsWindowClosing;
        private SettingsWindow settingsWindow;

        public GeneralView()
        {
            InitializeComponent();

            StartWithWindowsCheckbox.IsOn = App.AppManager.IsStartWithWindows;
            // When unsupported the admin switch keeps its XAML state, yet its IsOn is still passed
            // to ConfigureStartWithWindows when the startup switch changes.
            if (App.AppManager.IsStartAsAdminSupported)
            {
                RunAsAdminCheckBox.Visibility = Visibility.Visible;
                RunAsAdminCheckBox.IsOn = Values.General.IsRunAsAdmin;
            }

            // Unknown falls back to English; any other value left out of this switch leaves no
            // item selected.
            switch (Values.General.Language)
            {
                case GeneralType.LanguageType.Portuguese:
                    PortugueseItem.IsSelected = true;
                    break;

                case GeneralType.LanguageType.Chinese:
                    ChineseBoxItem.IsSelected = true;
                    break;

                case GeneralType.LanguageType.German:
                    GermanBoxItem.IsSelected = true;
                    break;

                case GeneralType.LanguageType.French:
                    FrenchItem.IsSelected = true;
                    break;

                case GeneralType.LanguageType.English:
                case GeneralType.LanguageType.Unknown:
                    EnglishBoxItem.IsSelected = true;
                    break;
            }

            loaded = true;
        }

        private void StartWithWindowsCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            // Both switch states are sent together; a false result means nothing changed, so the
            // startup switch is flipped back to match.
            if (!App.AppManager.ConfigureStartWithWindows(StartWithWindowsCheckbox.IsOn, RunAsAdminCheckBox.IsOn))
            {
                // The flip-back raises Toggled too; it must not run this handler again.
                loaded = false;
                StartWithWindowsCheckbox.IsOn = !StartWithWindowsCheckbox.IsOn;
                loaded = true;
            }
        }

        private void RunAsAdminCheckBox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            // Startup is only re-registered when the app is installed and already starts with
            // Windows; otherwise only the preference is stored below. If re-registering fails, the
            // switch reverts and the method returns before saving, so the stored value stays in
            // step with the registration.
            if (App.AppManager.IsInstalled && App.AppManager.IsStartWithWindows
                && !App.AppManager.ConfigureStartWithWindows(true, RunAsAdminCheckBox.IsOn))
            {
                loaded = false;
                RunAsAdminCheckBox.IsOn = !RunAsAdminCheckBox.IsOn;
                loaded = true;
                return;
            }

            Values.General.IsRunAsAdmin = RunAsAdminCheckBox.IsOn;
            // A successful change here always clears AskForRunAsAdmin along with saving the new
            // value.
            Values.General.AskForRunAsAdmin = false;
            App.ToastManager.ShowNotification(Tx.T("Please restart WindowTop in order for the changes to take effect"), "WindowTop");
        }

#region Language

        /// <summary>
        /// Selecting an item while loaded applies that language at once through
        /// App.Instance.SetLanguage.
        /// </summary>
        private void EnglishBoxItem_OnSelected(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            App.Instance.SetLanguage(GeneralType.LanguageType.English);
        }

        private void ChineseBoxItem_OnSelected(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            App.Instance.SetLanguage(GeneralType.LanguageType.Chinese);
        }

        private void GermanBoxItem_OnSelected(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            App.Instance.SetLanguage(GeneralType.LanguageType.German);
        }

        private void FrenchItem_OnSelected(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            App.Instance.SetLanguage(GeneralType.LanguageType.French);
        }

        private void PortugueseItem_OnSelected(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            App.Instance.SetLanguage(GeneralType.LanguageType.Portuguese);
        }

        private void ContributeTranslation_OnClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser rather than
            // treating it as an executable.
            Process.Start(new ProcessStartInfo("https://translations.example/WindowTop/Translations") { UseShellExecute = true });
        }

        #endregion
    }
}
