/*
 * Shows the license actions that fit the current activation state and runs them through
 * App.ActivationManager. UpdateLicenseButtons sets each control's visibility from that state; it
 * runs in the constructor and again after actions that may change the state. The key entry window
 * and the two confirmation dialogs are each held in a field, so only one of each is open, and each
 * field is cleared when its window closes. While loaded, the control listens to its parent
 * window's Activated event and closes the key entry window when the parent is activated. Trial
 * start and valid key entry are reported to the host through events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Settings.Values;
using WindowTop.UI.Dialogs.DataObjects;
using WindowTop.UI.Dialogs.Helpers;

namespace WindowTop.UI.Settings.Controls
{
    /// <summary>
    ///     Interaction logic for LicenseButtonsControl.xaml
    /// </summary>
    public partial class LicenseButtonsControl : UserControl
    {
        /// <summary>
        /// Window whose Activated event is hooked, kept so the handler can be removed later.
        /// </summary>
        private Window parentWindow;

        private EnterKeyWindow enterKeyWindow;
        /// <summary>
        /// True between the key window's Closing and Closed events, so the activation handler does
        /// not call Close on a window that is already closing, which WPF rejects.
        /// </summary>
        private bool enterKeyWindowClosing;

        /// <summary>
        /// Set on Loaded; the toggle handler ignores changes before then, such as the IsOn
        /// assignment that UpdateLicenseButtons makes from the constructor.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Each field is non-null while its confirmation dialog is open and blocks opening a second
        /// one.
        /// </summary>
        private YesNoDialog deactivateDialog;
        private YesNoDialog resetKeyDialog;

        public LicenseButtonsControl()
        {
            InitializeComponent();

            // Runs before Loaded so the first render already shows the right buttons.
            UpdateLicenseButtons();
        }

        private void LicenseButtonsControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Hooks the hosting window here, once the control is in a window's tree.
            SetParentWindow(Window.GetWindow(this));
            loaded = true;
        }

        public void SetParentWindow(Window parentWindow)
        {
            // Ignores a null window and does nothing when no App instance exists, leaving
            // parentWindow unchanged.
            if (parentWindow == null)
                return;
            if (App.Instance == null)
                return;

            this.parentWindow = parentWindow;
            parentWindow.Activated += ParentWindowOnActivated;
        }

        public void UnsetParentWindow()
        {
            if (parentWindow == null)
                return;

            // Removes the handler but keeps the window reference.
            parentWindow.Activated -= ParentWindowOnActivated;
        }

        private void LicenseButtonsControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (App.Instance == null)
                return;

            parentWindow.Activated -= ParentWindowOnActivated;
        }

        private void ParentWindowOnActivated(object sender, EventArgs e)
        {
            if (enterKeyWindowClosing)
                return;

            enterKeyWindow?.Close();
        }

        private void UpdateLicenseButtons(bool activationModifiedByUser = false)
        {
            if (App.Instance == null)
                return;

            // Three cases. If not purchased, trial, ads toggle, purchase and key entry are shown
            // as allowed. If purchased but in trial, only trial and the ads toggle are hidden, and
            // the rest keep their last state. If purchased outside trial, the control offers
            // another key or hides Purchase, plus deactivate and reset when supported. Example:
            // IsPurchased true with IsTrialMode true takes the middle case.
            if (!App.ActivationManager.IsPurchased || App.ActivationManager.IsTrialMode)
            {
                if (!App.ActivationManager.IsPurchased)
                {
                    //dont show if we have activated before for a short time

                    Start30DaysTrialButton.Visibility =
                        App.ActivationManager.IsTrialModeAvailable && !App.ActivationManager.IsActivated
                            ? Visibility.Visible
                            : Visibility.Collapsed;

                    // The toggle is offered only outside trial mode and mirrors the current ads
                    // state.
                    if (App.ActivationManager.IsAdsModeSupported && !App.ActivationManager.IsTrialMode)
                    {
                        UnlockByAdsToogle.IsOn = App.ActivationManager.IsAdsMode;
                        UnlockByAdsToogle.Visibility = Visibility.Visible;
                    }
                    else
                        UnlockByAdsToogle.Visibility = Visibility.Collapsed;

                    PurchaseButtonText.Text = Unclassified.TxLib.Tx.T("Purchase");
                    DeActivateKeyButton.Visibility = ResetKeyUsageButton.Visibility = Visibility.Collapsed;

                    SetProductKeyButton.Visibility = App.ActivationManager.IsProductKeyMethod
                                                         ? Visibility.Visible
                                                         : Visibility.Collapsed;
                }
                else
                {
                    Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                    UnlockByAdsToogle.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // With the product key method, Purchase stays available for buying more keys; with
                // any other method it is hidden.
                if (App.ActivationManager.IsProductKeyMethod)
                    PurchaseButtonText.Text = Unclassified.TxLib.Tx.T("Purchase another key");
                else
                    PurchaseButton.Visibility = Visibility.Collapsed;


                SetProductKeyButton.Visibility = Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                DeActivateKeyButton.Visibility = App.ActivationManager.SupportUnActivation
                                                     ? Visibility.Visible
                                                     : Visibility.Collapsed;
                ResetKeyUsageButton.Visibility = App.ActivationManager.SupportResetActivation
                                                     ? Visibility.Visible
                                                     : Visibility.Collapsed;

                UnlockByAdsToogle.Visibility = Visibility.Collapsed;
            }
        }

        private async void Start30DaysTrialButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The trial button is collapsed after the request whatever its outcome, then
            // UpdateLicenseButtons recomputes it from the new state; the event is raised only if
            // trial mode actually started.
            await App.ActivationManager.RequestSetTrialModeAsync();
            Start30DaysTrialButton.Visibility = Visibility.Collapsed;
            UpdateLicenseButtons();

            if (App.ActivationManager.IsTrialMode)
                Started30DaysTrialEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ValidKeyEnteredEvent;
        public event EventHandler Started30DaysTrialEvent;
        public event EventHandler UnlockedByAdsEvent;

        private async void PurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            var purchased = await App.ActivationManager.RequestPurchaseAppAsync(Window.GetWindow(this));
            // Buttons are refreshed only when the purchase request reports success.
            if (purchased.Value) UpdateLicenseButtons();
        }

        private void SetProductKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A key window is already open, so another click does nothing.
            if (enterKeyWindow != null)
                return;

            enterKeyWindow = new EnterKeyWindow
            {
                Owner = Window.GetWindow(this)
            };

            enterKeyWindow.Closing += (o, args) => { enterKeyWindowClosing = true; };

            enterKeyWindow.Closed += (o, args) =>
            {
                // Clearing the field lets the button open a fresh window next time.
                enterKeyWindow = null;
                enterKeyWindowClosing = false;
            };

            enterKeyWindow.ValidKeyEnteredEvent += (o, args) =>
            {
                // Buttons refresh before the host is told of the valid key, so handlers see the
                // updated state.
                UpdateLicenseButtons();
                ValidKeyEnteredEvent?.Invoke(this, EventArgs.Empty);
            };

            enterKeyWindow.Show();
        }

        private void DeActivateKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (deactivateDialog != null)
                return;

            deactivateDialog = new YesNoDialog
            {
                Message =
                {
                    Text =
                        Unclassified.TxLib.Tx.T("_ARE_YOU_SURE_YOU_WANT_TO_DEACTIVATE_THE_PROGRAM_")
                },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            deactivateDialog.OnYesEvent += (o, args) =>
            {
                // Deactivation reports through callbacks: success refreshes the buttons, and
                // failure shows a toast with the reason placed into the translated message.
                App.ActivationManager.RequestDeActivate(() => { UpdateLicenseButtons(true); }, errorMessage =>
                {
                    App.ToastManager.ShowError(string.Format(Unclassified.TxLib.Tx.T("Deactivation failed_ Reason_"), errorMessage));
                });
            };

            // Clearing the field on close lets the dialog be opened again.
            deactivateDialog.Closed += (o, args) => { deactivateDialog = null; };

            deactivateDialog.Show();
        }

        private void ResetKeyUsageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (resetKeyDialog != null)
                return;

            resetKeyDialog = new YesNoDialog
            {
                Message =
                {
                    Text = Unclassified.TxLib.Tx.T("_RESET_ACTIVATION_KEY_DIALOG_MESSAGE_")
                },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            resetKeyDialog.OnYesEvent += (o, args) =>
            {
                // Resets usage of the stored license key; success only shows a toast and the
                // buttons are not refreshed.
                App.ActivationManager.RequestCleanActivateProductKey(WindowTop.Settings.Values.Activation.LicenseKey,
                    () => App.ToastManager.ShowSuccess(Unclassified.TxLib.Tx.T("_KEY_RESET_SUCCESS_NOTIFICATION_")
                        , "WindowTop"),
                    errorMessage => App.ToastManager.ShowError(string.Format(Unclassified.TxLib.Tx.T("Failed to reset the usage count of the activation key_ Reason_"), errorMessage)));
            };

            resetKeyDialog.Closed += (o, args) => { resetKeyDialog = null; };

            resetKeyDialog.Show();
        }

        private async void UnlockByAdsToogle_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            if (UnlockByAdsToogle.IsOn)
                throw new NotImplementedException("Ads mode not implemented anymore and removed from code. If you see this error, contact support");
            else
            {
                // Turning the toggle off tells the activation manager ads are off and has the app
                // re-run its activation handling before the buttons refresh.
                App.ActivationManager.NotifyAdsEnabled(false);
                App.Instance.HandleActivationState(true, true);
            }

            UpdateLicenseButtons();
        }
    }
}
