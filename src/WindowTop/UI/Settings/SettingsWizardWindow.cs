/*
 * Builds a setup wizard whose pages are fixed at construction; the dark mode page is added only on
 * Windows 11 or later. Global hotkeys are unloaded on Loaded and Activated, and reloaded on
 * Deactivated and Closed. A close attempted before IsFinished is set is cancelled and replaced by
 * a confirmation dialog. Choosing Yes finishes and closes the wizard. A close after finishing
 * stores that the wizard should not show again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Dialogs;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Settings.Views.GettingStartedViews;
using WindowTop.UI.Settings.WizardViews;

namespace WindowTop.UI.Settings;

public class SettingsWizardWindow : WizardWindow
{
    /// <summary>
    /// The confirmation dialog now on screen, or null. It is set in OnClosing and cleared by the
    /// dialog's Closed handler, so repeated close attempts reuse one dialog.
    /// </summary>
    YesNoDialog confirmCloseDialog;

    public SettingsWizardWindow() : base(Unclassified.TxLib.Tx.T("WindowTop Wizard")) 
    {
        Pages.Add(new WizardWelcomeView());
        Pages.Add(new SetTopView());
        Pages.Add(new PipView());
        Pages.Add(new OpacityView());
        Pages.Add(new AnchorsView());
        
        if (Utils.IsWindows11OrLater()) 
            Pages.Add(new DarkModeView());
        
        var moreView = new MoreView();
        
        Pages.Add(moreView);

        UpdateNextBackButtons();
        Width = 825;
        Closing += OnClosing;
        Closed += OnClosed;
        // global hotkeys are suspended while the wizard is active
        Loaded += (sender, args) =>
        {
            HotKeyManager.UnloadHotKeys();
        };
        Activated += (sender, args) =>
        {
            HotKeyManager.UnloadHotKeys();
        };
        // Reloading here lets the hotkeys work while another window is in front; the next
        // Activated unloads them again.
        Deactivated += (sender, args) =>
        {
            HotKeyManager.LoadHotKeys();
        };

    }

    /// <summary>
    /// Reloads the hotkeys on every close, because the Loaded or Activated handler may have
    /// unloaded them last.
    /// </summary>
    private static void OnClosed(object sender, EventArgs e)
    {
        HotKeyManager.LoadHotKeys();
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (IsFinished) Values.General.ShowSettingsWizard = false;
        else
        {
            e.Cancel = true;
            // A dialog is already open, so the close stays cancelled and no second dialog is
            // created.
            if (confirmCloseDialog != null) return;
            confirmCloseDialog = new YesNoDialog { Owner = this, Message = { Text = Unclassified.TxLib.Tx.T("_ARE_YOU_SURE_CLOSE_SETTINGS_WIZARD_MESSAGE_") } };
            confirmCloseDialog.DontShowCheckBox.Content = Unclassified.TxLib.Tx.T("Dont show me this wizard again");
            confirmCloseDialog.DontShowCheckBox.Visibility = Visibility.Visible;
            confirmCloseDialog.Closed += (o, args) =>
            {
                confirmCloseDialog = null;
            };
            confirmCloseDialog.OnYesEvent += (o, args) =>
            {
                // Read before closing, which clears the dialog's field; stored after, since
                // closing a finished wizard stores false.
                var showSettingsWizard = !confirmCloseDialog.DontShowChecked;
                FinishAndCloseWizard();
                Values.General.ShowSettingsWizard = showSettingsWizard;
            };
            confirmCloseDialog.Show();
        }
    }

    /// <summary>
    /// IsFinished is set before Close so the Closing handler lets the close go through instead of
    /// cancelling it again.
    /// </summary>
    private void FinishAndCloseWizard()
    {
        IsFinished = true;
        Close();
    }

}
