/*
 * Hosts the first-run wizard pages and keeps global hotkeys unloaded while the window is loaded or
 * active. Any close before the wizard is finished is cancelled, and a single yes/no dialog is
 * shown instead. Yes stores the don't-show-again choice, marks the wizard finished and closes
 * again, and that close then goes through. After the window closes, hotkeys are reloaded. If
 * anchoring is enabled, a one-shot four-second timer calls o0B.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Unclassified.TxLib;


namespace App.Wizard;

public class SettingsWizardWindow : WizardWindows.WizardWindow
{
  private Dialogs2.YesNoDialog closeDialog;

  private static DispatcherTimer anchorTimer;

  public SettingsWizardWindow()
	  : base(Tx.T("WindowTop Wizard"), null)
  {
	GetPages().Add(new sSq.StartupPage());
	GetPages().Add(new SetTopViews.SetTopView());
	GetPages().Add(new PipView.PipViewPage());
	GetPages().Add(new OpacitySettings.OpacityView());
	GetPages().Add(new XYZ.AppearancePage());
	GetPages().Add(new DarkModeView.DarkModeViewPage());
	GetPages().Add(new WindowTop.UI.Settings.Views.ToolBarView(ScrollViewer, ContentFrame, null));
	GetPages().Add(new GettingStartedViews.MoreView());
	// Runs after all pages are added, so the buttons reflect the full page list.
	UpdateNavigationButtons();
	Width = 825.0;
	base.Closing += new CancelEventHandler(OnClosing);
	base.Closed += OnClosed;
	Loaded += (sender, e) => HotKeys.HotKeyManager.UnloadHotKeys();
	Activated += (sender, e) => HotKeys.HotKeyManager.UnloadHotKeys();
	// Hotkeys are reloaded whenever focus leaves, so they work in other windows while the wizard
	// stays open.
	Deactivated += (sender, e) => HotKeys.HotKeyManager.LoadHotKeys(true);
  }

  private static void OnClosed(object sender, EventArgs e)
  {
	HotKeys.HotKeyManager.LoadHotKeys(true);

	if (WindowManagement.WindowManager.IsAnchorEnabled())
	{
	  // The timer is static and one-shot: its tick stops it and clears the field.
	  anchorTimer = new DispatcherTimer
	  {
		  Interval = TimeSpan.FromSeconds(4.0)
	  };
	  anchorTimer.Tick += (o, args) =>
	  {
		H0t.AnchorSetup.o0B();
		anchorTimer.Stop();
		anchorTimer = null;
	  };
	  anchorTimer.Start();
	}
  }

  private void OnClosing(object sender, CancelEventArgs e)
  {
	if (GetIsFinished())
	{
	  // A finished wizard closes normally and is not shown again.
	  WindowTop.Settings.hff().General.ShowSettingsWizard = false;
	  return;
	}

	e.Cancel = true;
	// The close stays cancelled, and a dialog that is already open is not duplicated.
	if (closeDialog != null)
	{
	  return;
	}
	var instance = new Dialogs2.YesNoDialog
	{
		Owner = this,
		Message =
		{
				Text = Tx.T("_ARE_YOU_SURE_CLOSE_SETTINGS_WIZARD_MESSAGE_")
		}
	};
	instance.DontShowCheckBox.Content = Tx.T("Dont show me this wizard again");
	instance.DontShowCheckBox.Visibility = Visibility.Visible;
	closeDialog = instance;
	closeDialog.Closed += OnCloseDialogClosed;
	closeDialog.AddYesClicked(OnCloseDialogYesClicked);
	closeDialog.Show();
  }

  private void FinishAndClose()
  {
	SetIsFinished(true);
	Close();
  }

  private void OnCloseDialogClosed(object sender, EventArgs e)
  {
	// Clearing the field lets a later close attempt open a new dialog.
	closeDialog = null;
  }

  private void OnCloseDialogYesClicked(object sender, EventArgs e)
  {
	// A checked box stores false so the wizard is not shown again; an unchecked box stores true.
	bool showAgain = !closeDialog.GetDontShowAgain();
	// The wizard is marked finished before Close, so OnClosing lets this close through.
	FinishAndClose();
	WindowTop.Settings.hff().General.ShowSettingsWizard = showAgain;
  }
}
