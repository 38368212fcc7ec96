/*
 * Shows or hides the license buttons based on the activation state in App.ActivationManager, and
 * runs the action behind each one: starting a trial, purchasing, entering a product key,
 * deactivating, resetting key usage, or turning the ads-based unlock on or off.
 * UpdateLicenseButtons is the one place that recomputes visibility, and it is called again after
 * every action that can change the state. Each pop-up window is kept in a field, so a second click
 * does nothing while it is open; the field is cleared once that window has closed or finished.
 * Outcomes are passed to the host through the three public events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Wizards.SetupAdsWizard;
using WindowTop.UI.Dialogs.Helpers;

namespace WindowTop.UI.Settings.Controls
{
    /// <summary>
    /// Interaction logic for LicenseButtonsControl.xaml
    /// </summary>
    public partial class LicenseButtonsControl : UserControl
    {
        /// <summary>
        /// Window whose activation closes an open key-entry window; it is set when the control
        /// loads or when the host calls SetParentWindow.
        /// </summary>
        private Window parentWindow = null;
        private EnterKeyWindow enterKeyWindow = null;
        /// <summary>
        /// True from the key window's Closing until its Closed, so parent activation during that
        /// span does not call Close again.
        /// </summary>
        private bool enterKeyWindowClosing = false;
        /// <summary>
        /// Toggled events are ignored until Loaded has run, so the IsOn value set from the
        /// constructor does not start the ads flow.
        /// </summary>
        private bool loaded = false;

        private YesNoDialog deactivateDialog = null;
        private YesNoDialog resetKeyDialog = null;
        private SetupAdsWizard setupAdsWizard = null;
        
        public event EventHandler ValidKeyEnteredEvent;
        public event EventHandler Started30DaysTrialEvent;
        public event EventHandler UnlockedByAdsEvent;

        public LicenseButtonsControl()
        {
            InitializeComponent();

            // Sets the initial button state; if App.Instance does not exist yet, the buttons keep
            // their XAML defaults.
            UpdateLicenseButtons();
        }


        private void LicenseButtonsControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            SetParentWindow(Window.GetWindow(this));
            loaded = true;
        }

        /// <summary>
        /// Null windows are ignored, and so is the case where no App instance exists; otherwise
        /// clicking back into the parent closes any open key-entry window.
        /// </summary>
        public void SetParentWindow(Window parentWindow)
        {
            if(parentWindow == null)
                return;

            if (App.Instance == null)
                return;

            this.parentWindow = parentWindow;
            parentWindow.Activated += ParentWindowOnActivated;
        }

        /// <summary>
        /// Only detaches the handler; the parentWindow reference is kept.
        /// </summary>
        public void UnsetParentWindow()
        {
            if(parentWindow == null)
                return;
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

        /// <summary>
        /// There are three cases. When not purchased, the trial button, ads toggle and key button
        /// each follow their own flags, and deactivate/reset are hidden. When purchased but in
        /// trial, only the trial button and ads toggle are hidden. When fully purchased, the
        /// purchase text changes or the button is hidden, and deactivate/reset follow the manager's
        /// support flags. Example: purchased, not in trial, product-key method, SupportUnActivation
        /// true, SupportResetActivation false gives "Purchase another key" with deactivate shown
        /// and reset hidden.
        /// </summary>
        private void UpdateLicenseButtons(bool activationModifiedByUser = false)
        {
            if (App.Instance == null)
                return;

            if (!App.ActivationManager.IsPurchased || App.ActivationManager.IsTrialMode)
            {
                if (App.ActivationManager.IsPurchased == false)
                {
                    Start30DaysTrialButton.Visibility = App.ActivationManager.IsTrialModeAvailable && !App.ActivationManager.IsActivated ? Visibility.Visible : Visibility.Collapsed;

                    if (App.ActivationManager.IsAdsModeSupported && !App.ActivationManager.IsTrialMode)
                    {
                        // The toggle mirrors the current ads mode before it is shown.
                        UnlockByAdsToogle.IsOn = App.ActivationManager.IsAdsMode;
                        UnlockByAdsToogle.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        UnlockByAdsToogle.Visibility = Visibility.Collapsed;
                    }

                    PurchaseButtonText.Text = Unclassified.TxLib.Tx.T("Purchase");
                    DeActivateKeyButton.Visibility = ResetKeyUsageButton.Visibility = Visibility.Collapsed;
                    SetProductKeyButton.Visibility = App.ActivationManager.IsProductKeyMethod ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                    UnlockByAdsToogle.Visibility = Visibility.Collapsed;
                }

            }
            else
            {
                if (App.ActivationManager.IsProductKeyMethod)
                {
                    PurchaseButtonText.Text = Unclassified.TxLib.Tx.T("Purchase another key");
                }
                else
                {
                    PurchaseButton.Visibility = Visibility.Collapsed;
                }

                SetProductKeyButton.Visibility = Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                DeActivateKeyButton.Visibility = App.ActivationManager.SupportUnActivation ? Visibility.Visible : Visibility.Collapsed;
                ResetKeyUsageButton.Visibility = App.ActivationManager.SupportResetActivation ? Visibility.Visible : Visibility.Collapsed;
                UnlockByAdsToogle.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The button is hidden whatever the result, but the event fires only if the manager
        /// actually reports trial mode afterwards.
        /// </summary>
        private async void Start30DaysTrialButton_OnClick(object sender, RoutedEventArgs e)
        {
            await App.ActivationManager.RequestSetTrialModeAsync();
            Start30DaysTrialButton.Visibility = Visibility.Collapsed;
            UpdateLicenseButtons();

            if (App.ActivationManager.IsTrialMode)
            {
                Started30DaysTrialEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        private async void PurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            var result = await App.ActivationManager.RequestPurchaseAppAsync(Window.GetWindow(this));
            // The result is a nullable bool; only true refreshes the buttons, and false or null
            // leave them unchanged.
            if (result.Value == true)
            {
                UpdateLicenseButtons();
            }
        }
        
        /// <summary>
        /// Only one modeless key window exists at a time; the Closed handler clears the field so
        /// the button works again.
        /// </summary>
        private void SetProductKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (enterKeyWindow != null)
                return;

            enterKeyWindow = new EnterKeyWindow
            {
                Owner = Window.GetWindow(this)
            };

            enterKeyWindow.Closing += (o, args) =>
            {
                enterKeyWindowClosing = true;
            };

            enterKeyWindow.Closed += (o, args) =>
            {
                enterKeyWindow = null;
                enterKeyWindowClosing = false;
            };

            // The buttons are refreshed before the event is forwarded, so listeners see the
            // updated state.
            enterKeyWindow.ValidKeyEnteredEvent += (o, args) =>
            {
                UpdateLicenseButtons();
                ValidKeyEnteredEvent?.Invoke(this, EventArgs.Empty);
            };

            enterKeyWindow.Show();
        }

        /// <summary>
        /// Asks for confirmation first; on Yes, success redraws the buttons and failure shows the
        /// reason in a toast.
        /// </summary>
        private void DeActivateKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (deactivateDialog != null)
                return;

            deactivateDialog = new YesNoDialog()
            {
                Message =
                {
                    Text = Unclassified.TxLib.Tx.T("_ARE_YOU_SURE_YOU_WANT_TO_DEACTIVATE_THE_PROGRAM_")
                },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            deactivateDialog.OnYesEvent += (o, args) =>
            {
                App.ActivationManager.RequestDeActivate(() =>
                    {
                        UpdateLicenseButtons(true);
                    },
                    (errorMessage) =>
                    {
                        App.ToastManager.ShowError(
                            string.Format(Unclassified.TxLib.Tx.T("Deactivation failed_ Reason_"),
                                errorMessage));
                    });
            };

            deactivateDialog.Closed += (o, args) =>
            {
                deactivateDialog = null;
            };

            deactivateDialog.Show();
        }

        /// <summary>
        /// Resets usage of the stored Values.Activation.LicenseKey after confirmation; it only
        /// reports through toasts and does not recompute the buttons.
        /// </summary>
        private void ResetKeyUsageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (resetKeyDialog != null)
                return;

            resetKeyDialog = new YesNoDialog()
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
                App.ActivationManager.RequestCleanActivateProductKey(Values.Activation.LicenseKey, () =>
                {
                    App.ToastManager.ShowSuccess(Unclassified.TxLib.Tx.T("_KEY_RESET_SUCCESS_NOTIFICATION_"), "WindowTop");
                }, (errorMessage) =>
                {
                    App.ToastManager.ShowError(
                        string.Format(Unclassified.TxLib.Tx.T("Failed to reset the usage count of the activation key_ Reason_"),
                            errorMessage));
                });
            };

            resetKeyDialog.Closed += (o, args) =>
            {
                resetKeyDialog = null;
            };

            resetKeyDialog.Show();
        }

        /// <summary>
        /// Turning it on may first require the ads terms wizard; turning it off disables ads and
        /// lets the App re-evaluate activation.
        /// </summary>
        private async void UnlockByAdsToogle_OnToggled(object sender, RoutedEventArgs e)
        {
            if(!loaded)
                return;

            if (UnlockByAdsToogle.IsOn)
            {
                if (!App.ActivationManager.AdsTermsAccept)
                {
                    // Prevents a second wizard while the first one is still being awaited.
                    if (setupAdsWizard != null)
                        return;

                    setupAdsWizard = new SetupAdsWizard()
                    {
                        Owner = Window.GetWindow(this)
                    };

                    // The owner is re-enabled however the wizard closes, because it is disabled
                    // just before being shown.
                    setupAdsWizard.Closing += (o, args) =>
                    {
                        setupAdsWizard.Owner.IsEnabled = true;
                    };

                    setupAdsWizard.Owner.IsEnabled = false;
                    await WpfHelpers.ShowPopupAsync(setupAdsWizard);

                    if (!setupAdsWizard.IsFinished)
                    {
                        // Setting IsOn back to false raises Toggled again, and that runs the off
                        // branch below.
                        UnlockByAdsToogle.IsOn = false;
                        setupAdsWizard = null;
                        return;
                    }

                    setupAdsWizard = null;
                    App.ActivationManager.AdsTermsAccept = true;
                }

                // On failure the toggle is reverted, which, as above, runs the off branch.
                await AdsManager.EnableAdsAsync(true, () =>
                {
                    App.ActivationManager.NotifyAdsEnabled(true);
                    UnlockedByAdsEvent?.Invoke(this, EventArgs.Empty);

                }, (ex) =>
                {
                    App.ActivationManager.NotifyAdsEnabled(false);
                    UnlockByAdsToogle.IsOn = false;
                }, false);
            }
            else
            {
                AdsManager.DisableAds();
                App.ActivationManager.NotifyAdsEnabled(false);

                App.Instance.HandleActivationState(true, true);
                UpdateLicenseButtons();
            }
        }
    }
}
