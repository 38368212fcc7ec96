/*
 * Backs a settings page whose constructor copies the stored start-with-Windows state, the
 * run-as-administrator flag and the chosen language into the controls, then sets _initialized.
 * Each handler checks that flag first, so the events raised while the constructor fills in the
 * controls write nothing back. The startup and admin switches go through AppHost.AppContext to
 * change the startup entry, and put the switch back if that call returns false. Each language item
 * hands its language to the translation manager and then sends a request to the settings window if
 * one exists.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics;
using WindowTop;
using NativeHandles;
using Unclassified.TxLib;
namespace SettingsViews
{
    /// <summary>
    /// Interaction logic for GeneralView.xaml
    /// </summary>
    public partial class GeneralSettingsView : Page
    {
        /// <summary>
        /// False while the constructor or a revert sets control values in code, so the handlers
        /// ignore the events those changes raise.
        /// </summary>
        private bool _initialized;
        private bool _loaded = false;
        private WindowTop.UI.Settings.SettingsWindow _mothership;

        public GeneralSettingsView()
        {
            InitializeComponent();
            StartWithWindowsCheckbox.IsOn = AppHost.AppContext.ExistenceInstance().General_StartWithWindows();
            // The admin switch stays collapsed and its IsOn is left untouched unless IsAppMsixApp
            // returns true.
            if (AppHost.AppContext.ExistenceInstance().IsAppMsixApp())
            {
                RunAsAdminCheckBox.Visibility = Visibility.Visible;
                RunAsAdminCheckBox.IsOn = Settings.Instance().General.IsRunAsAdmin;
            }
            // Unknown falls through to English, and any value without a case leaves no item
            // selected.
            switch (Settings.Instance().General.Language)
            {
                case Settings.SettingsTypes.LanguageType.Unknown:
                case Settings.SettingsTypes.LanguageType.English:
                    EnglishBoxItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.Chinese:
                    ChineseBoxItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.German:
                    GermanBoxItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.Portuguese:
                    PortugueseItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.French:
                    FrenchItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.Italian:
                    ItalianItem.IsSelected = true;
                    break;
                case Settings.SettingsTypes.LanguageType.Swedish:
                    SwedishItem.IsSelected = true;
                    break;
            }
            // Set last, after every control has its stored value, so that no constructor-driven
            // event reaches the handlers.
            _initialized = true;
        }

        private void StartWithWindows_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }

            // Both switch states are passed, so the startup entry is written with the current
            // admin choice.
            if (!AppHost.AppContext.ExistenceInstance().General_SetStartWithWindows(StartWithWindowsCheckbox.IsOn, RunAsAdminCheckBox.IsOn))
            {
                // The flag is cleared around the flip so that the Toggled event it raises returns
                // early instead of calling the setter again. For example, a failed attempt to turn
                // startup on sets the switch back to off, and nothing else changes.
                _initialized = false;
                StartWithWindowsCheckbox.IsOn = !StartWithWindowsCheckbox.IsOn;
                _initialized = true;
            }
        }

        private void RunAsAdminCheckBox_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }

            // The && chain short-circuits, so the startup entry is rewritten only when it can be
            // updated and startup is on. If that rewrite fails, the switch is flipped back and the
            // method returns before the setting is saved.
            if (AppHost.AppContext.ExistenceInstance().CanUpdateStartWithWindows() && AppHost.AppContext.ExistenceInstance().General_StartWithWindows() && !AppHost.AppContext.ExistenceInstance().General_SetStartWithWindows(true, RunAsAdminCheckBox.IsOn))
            {
                _initialized = false;
                RunAsAdminCheckBox.IsOn = !RunAsAdminCheckBox.IsOn;
                _initialized = true;
                return;
            }

            // Reached when no rewrite was needed or the rewrite succeeded. Clearing
            // AskForRunAsAdmin records that the user has now made a choice.
            Settings.Instance().General.IsRunAsAdmin = RunAsAdminCheckBox.IsOn;
            Settings.Instance().General.AskForRunAsAdmin = false;
            // The new flag is only stored here, and the message tells the user that a restart
            // applies it.
            AppHost.AppContext.MainTrayIcon().ShowNotification(Tx.T("Please restart WindowTop in order for the changes to take effect"), "WindowTop", null, null, null);
        }

        private void EnglishBoxItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            // Passes true to ChangeLanguage. The ?. skips the request when SettingsWindowInstance
            // returns null. The other language handlers repeat this pattern with their own
            // language.
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.English, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }

        private void ChineseBoxItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.Chinese, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }

        private void GermanBoxItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.German, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }
        private void FrenchItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.French, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }
        private void ItalianItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.Italian, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }
        private void SwedishItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.Swedish, true);
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }
        private void PortugueseItem_Selected(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }
            AppHost.AppContext.TranslationManager().ChangeLanguage(Settings.SettingsTypes.LanguageType.Portuguese, true);
            // Same guard and calls as the English handler, with Portuguese.
            AppHost.AppContext.SettingsWindowInstance()?.SendRequest(new NativeHandleInfo(22));
        }

        private void HelpTranslate_Click(object sender, RoutedEventArgs e)
        {
            // On .NET Framework, Process.Start with a URL string uses the shell, which opens the
            // page in the default browser.
            Process.Start("https://code.example/windowtop/tree/master/Translations");
        }
    }
}
