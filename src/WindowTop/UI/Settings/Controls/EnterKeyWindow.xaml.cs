/*
 * Collects a product key and hands it to the app's activation manager, which answers through one
 * of three callbacks. The first callback raises ValidKeyEnteredEvent and closes the window. The
 * second opens a yes/no dialog that can retry the same key through RequestCleanActivateProductKey.
 * The third shows an error toast. Apply and Close stay disabled from the request until an outcome
 * arrives, or until the yes/no dialog closes, so the window never starts a second request while
 * one is pending.
 */
using System;
using System.Windows;
using ModernWpf.Controls;
using SourceChord.FluentWPF;
using Notifications.Wpf;
using WindowTop.UI.Dialogs.Helpers;
using Tx = Unclassified.TxLib.Tx;

namespace WindowTop.UI.Settings.Controls
{
    /// <summary>
    /// Interaction logic for EnterKeyWindow.xaml
    /// </summary>
    public partial class EnterKeyWindow : AcrylicWindow
    {
        /// <summary>
        /// The yes/no dialog shown by the second activation callback, or null when none is open;
        /// its Closed handler sets this back to null.
        /// </summary>
        private YesNoDialog cleanActivateDialog;
        
        public EnterKeyWindow()
        {
            // Runs before InitializeComponent, so whatever language state it sets is already in
            // place when the XAML content is created.
            App.Instance.SetDefinedLanguage(false);
            InitializeComponent();
        }

        public event EventHandler ValidKeyEnteredEvent;

        private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
        {
            string productKey = ProductKeyInput.Text;
            // Only the exact empty string is rejected here; any other text, including whitespace,
            // is sent to the activation manager.
            if (productKey == string.Empty)
            {
                App.ToastManager.Show(NotificationType.Error, Tx.T("No product key provided"), Tx.T("Please enter a product key and try again"));
                return;
            }

            LoadingIcon.Visibility = Visibility.Visible;
            // Both buttons are disabled while the request runs; the third callback re-enables them
            // directly, while the second re-enables them only when its dialog closes.
            ApplyButton.IsEnabled = CloseButton.IsEnabled = false;

            App.ActivationManager.RequestActivateProductKey(productKey, () =>
                {
                    ValidKeyEnteredEvent?.Invoke(this, EventArgs.Empty);
                    Close();
                }, 
                failureReason =>
                {
                    LoadingIcon.Visibility = Visibility.Hidden;

                    // Closing an earlier dialog fires its Closed handler first, which re-enables
                    // the buttons and clears the field before the new dialog is assigned.
                    if (cleanActivateDialog != null)
                    {
                        cleanActivateDialog.Close();
                    }

                    cleanActivateDialog = new YesNoDialog
                    {
                        Message =
                        {
                            Text = string.Format(Tx.T("_ACTIVATION_FAILED_DIALOG_MESSAGE_"), failureReason)
                        },
                        Owner = GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    cleanActivateDialog.Closed += (o, args) =>
                    {
                        ApplyButton.IsEnabled = CloseButton.IsEnabled = true;
                        cleanActivateDialog = null;
                    };

                    // Choosing Yes sends the same key through the clean-activation request; on
                    // success it shows a 20-second warning and finishes like a normal activation,
                    // and on failure it only shows an error toast while the window stays open.
                    cleanActivateDialog.OnYesEvent += (o, args) =>
                    {
                        App.ActivationManager.RequestCleanActivateProductKey(productKey, () =>
                        {
                            App.ToastManager.ShowWarning(Tx.T("WindowTop will be deactivate in any other computer due to activation reset request_"), null, null, TimeSpan.FromSeconds(20));
                            ValidKeyEnteredEvent?.Invoke(this, EventArgs.Empty);
                            Close();
                        }, cleanActivateError =>
                        {
                            App.ToastManager.ShowError(string.Format(Tx.T("Failed to reset the usage count of the activation key_ Reason_"), cleanActivateError));
                        });
                    };

                    cleanActivateDialog.Show();
                },
                reason =>
                {
                    LoadingIcon.Visibility = Visibility.Hidden;
                    ApplyButton.IsEnabled = CloseButton.IsEnabled = true;
                    App.ToastManager.ShowError(string.Format(Tx.T("Activation failed_ Reason_"), reason));
                });
        }

        private void OnActivatedEvent()
        {
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
