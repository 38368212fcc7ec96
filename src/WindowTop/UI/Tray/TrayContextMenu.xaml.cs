/*
 * Code-behind for a window that hosts the tray icon's context menu. Loaded stores the window
 * handle and removes the window from the program switcher, and the mouse-move handler reuses that
 * handle. ShowMenu activates the window, opens the menu, then syncs each checkable item from the
 * settings, the app manager and the activation state. Click handlers forward to App, WindowManager
 * and the settings values. The language items share one helper that leaves only the chosen item
 * checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using NLog;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Dialogs.Helpers;

namespace WindowTop.UI.Tray;

/// <summary>
/// Interaction logic for TrayContextMenu.xaml
/// </summary>
public partial class TrayContextMenu : Window
{
    
    private static readonly Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set in the Loaded handler; it is IntPtr.Zero until the window has loaded.
    /// </summary>
    private IntPtr hWnd;

    #region Init
    
    public TrayContextMenu()
    {
        InitializeComponent();
    }

    private void UncheckAllLanguages()
    {
        EnglishItem.IsChecked = GermanItem.IsChecked = ChineseItem.IsChecked = PortugueseItem.IsChecked = FrenchItem.IsChecked = false;
    }
  
    public void ShowMenu()
    {
        try
        {
            Activate();
            ProgramTryContextMenu.IsOpen = true;
            UpdateTrayFromSettings();
        }
        catch (Exception e)
        {
            // The menu is opened before the sync, so a failure in either step is logged as fatal
            // and the menu is closed rather than left open half-updated.
            log.Fatal(e); 
            ProgramTryContextMenu.IsOpen = false;
        }
    }

    private void UpdateTrayFromSettings()
    {
        // The upgrade item is shown only when the app is not activated.
        NotActivatedItem.Visibility = App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;
        StartWithWindowsItem.IsChecked = App.AppManager.IsStartWithWindows;
        // Checked means the toolbar is disabled, the inverse of the setting.
        DisableToolBarMenuItem.IsChecked = !Values.ToolBar.Enabled;
        EnableAnchorsCheckbox.IsChecked = WindowManager.IsAnchorsEnabled;
        // All language items are cleared first, so a language value with no case below leaves none
        // checked.
        UncheckAllLanguages();
        switch (Values.General.Language)
        {
            case GeneralType.LanguageType.English:
                EnglishItem.IsChecked = true;
                break;
            case GeneralType.LanguageType.Chinese:
                ChineseItem.IsChecked = true;
                break;
            case GeneralType.LanguageType.German:
                GermanItem.IsChecked = true;
                break;
            case GeneralType.LanguageType.Portuguese:
                PortugueseItem.IsChecked = true;
                break;
            case GeneralType.LanguageType.French:
                FrenchItem.IsChecked = true;
                break;
            default:
                break;
        }
    }
    
    #endregion

    private void TrayContextMenu_OnLoaded(object sender, RoutedEventArgs e)
    {
        hWnd = new WindowInteropHelper(this).Handle;
        Win32Wrapper.RemoveWindowFromProgramSwitcher(hWnd);
    }

    private void ProgramTrayMenuContainer_OnMouseMove(object sender, MouseEventArgs e)
    {
        // Reapplies the accent composition attribute to this window on every mouse move, using the
        // handle stored at Loaded.
        var accent = Win32Native.WindowCompositionAttribute.WCA_ACCENT_POLICY;
        var result = Win32Native.SetWindowCompositionAttribute(hWnd, ref accent);
    }
    
    private void OnExitClick(object sender, RoutedEventArgs e)
    {
        App.Instance.ExitProgram();
    }

    private void OnUnTopAllWindowsClick(object sender, RoutedEventArgs e)
    {
        WindowManager.UnTopAllWindows();
    }
    
    private void OnUnShrinkAllWindowsClick(object sender, RoutedEventArgs e)
    {
        WindowManager.UnShrinkAllWindows();
    }

    private void OnMinimizeAllWindowsClick(object sender, RoutedEventArgs e)
    {
        WindowManager.MinimizeAllWindows();
    }
    
    private void OnMinimizeAllShrunkWindowsClick(object sender, RoutedEventArgs e)
    {
        WindowManager.MinimizeAllShrunkWindows();
    }

    private void BlackListWhiteListPrograms_OnClick(object sender, RoutedEventArgs e)
    {
        App.Instance.OpenSettingsWindow("ExclusionsView");
    }
    
    private void ConfigureHotKeys_OnClick(object sender, RoutedEventArgs e)
    {
        App.Instance.OpenSettingsWindow("HotKeysView");
    }

    private void AllSettings_OnClick(object sender, RoutedEventArgs e)
    {
        App.Instance.OpenSettingsWindow("GettingStartedView");
    }
    
    private void StartWithWindowsItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Requests the opposite of the current start-with-Windows state and passes the
        // run-as-admin setting. The checkmark changes only when the call returns true.
        if (App.AppManager.ConfigureStartWithWindows(!App.AppManager.IsStartWithWindows, Values.General.IsRunAsAdmin))
            StartWithWindowsItem.IsChecked = !App.AppManager.IsStartWithWindows;
    }
    
    private void DisableToolBarMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The setting is flipped before the manager call. Enabling passes saveSettings false while
        // disabling passes true, and the checkmark is then set from the new value.
        Values.ToolBar.Enabled = !Values.ToolBar.Enabled;
        if (Values.ToolBar.Enabled) WindowManager.EnableToolbarMenu(saveSettings: false, showNotification: true);
        else WindowManager.DisableToolbarMenu(saveSettings: true, showNotification: true);
        DisableToolBarMenuItem.IsChecked = !Values.ToolBar.Enabled;
    }

    /// <summary>
    /// The menu item field is passed by ref so one helper can check whichever item was clicked,
    /// after clearing the rest and switching the app language.
    /// </summary>
    private void OnChangeLanguageClick(ref MenuItem languageItem, GeneralType.LanguageType languageType)
    {
        UncheckAllLanguages();
        App.Instance.SetLanguage(languageType);
        languageItem.IsChecked = true;
    }

    private void EnglishItem_OnClick(object sender, RoutedEventArgs e)
    {
        OnChangeLanguageClick(ref EnglishItem, GeneralType.LanguageType.English);
    }
    
    private void ChineseItem_OnClick(object sender, RoutedEventArgs e)
    {
        OnChangeLanguageClick(ref ChineseItem, GeneralType.LanguageType.Chinese);
    }
    
    private void GermanItem_OnClick(object sender, RoutedEventArgs e)
    {
        OnChangeLanguageClick(ref GermanItem, GeneralType.LanguageType.German);
    }
    
    private void French_OnClick(object sender, RoutedEventArgs e)
    {
        OnChangeLanguageClick(ref FrenchItem, GeneralType.LanguageType.French);
    }
    
    private void Portuguese_OnClick(object sender, RoutedEventArgs e)
    {
        OnChangeLanguageClick(ref PortugueseItem, GeneralType.LanguageType.Portuguese);
    }
    
    private void NotActivatedItem_OnClick(object sender, RoutedEventArgs e)
    {
        App.Instance.OpenSuggestProVerDialog();
    }

    private void EnableAnchorsCheckbox_OnClick(object sender, RoutedEventArgs e)
    {
        var value = !WindowManager.IsAnchorsEnabled;
        // Enabling requires activation: a user who is not activated gets the not-activated dialog
        // and the setting is left unchanged. Disabling is always allowed.
        if (value && !App.ActivationManager.IsActivated)
        {
            YesNoDialog.ShowNotActivatedYesNoDialog();
            return;
        }
        EnableAnchorsCheckbox.IsChecked = value;
        // The setting is stored before the WindowManager enable or disable call runs.
        Values.Features.Anchor.Enabled = value;
        if (value) WindowManager.OnAnchorFeatureEnabled();
        else WindowManager.OnAnchorFeatureDisabled();
    }
}
