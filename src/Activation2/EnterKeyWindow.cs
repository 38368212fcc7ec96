/*
 * Collects a product key, passes it to Keys.GetActivation().Activate and reacts to whichever of
 * its three callbacks runs. On success it raises Finished and closes, one failure opens a yes/no
 * dialog offering to reset the key's usage count, and the other shows an error. While a request is
 * pending, the loading icon is shown and the Apply and Close buttons are disabled; only the
 * general failure path or the closing of the reset dialog re-enables them. Callers reach the
 * private Finished event through AddActivatedHandler and RemoveActivatedHandler.
 */
using System;
using System.Windows;
using Dialogs2;
using Notifications.Wpf;
using SourceChord.FluentWPF;
using Unclassified.TxLib;
using Keys = AppHost.AppContext;

namespace Activation2
{
    public partial class EnterKeyWindow : AcrylicWindow
    {
        /// <summary>
        /// Occurs after the activation was successfully done.
        /// </summary>
        private event EventHandler Finished;

        /// <summary>
        /// Reset-offer dialog that is currently open, or null; it is replaced on each refused
        /// activation and cleared when it closes.
        /// </summary>
        private YesNoDialog fenceDiallog;

        public EnterKeyWindow()
        {
            Keys.GetSettings().SetDarkTheme(false);
            InitializeComponent();
        }

        public void AddActivatedHandler(EventHandler handler)
        {
            Finished += handler;
        }

        public void RemoveActivatedHandler(EventHandler handler)
        {
            Finished -= handler;
        }

        // Normal activation
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            string key = ProductKeyInput.Text;
            // Only an exactly empty string is refused; whitespace-only input still goes on to
            // activation.
            if (key == string.Empty)
            {
                Keys.GetNotifier().Show(NotificationType.Error, Tx.T("No product key provided"),
                    Tx.T("Please enter a product key and try again"));
                return;
            }

            LoadingIcon.Visibility = Visibility.Visible;
            // Disabled so the user can neither start a second activation nor close the window
            // while one is pending.
            ApplyButton.IsEnabled = CloseButton.IsEnabled = false;

            // perform activation
            Keys.GetActivation().Activate(key, () => {  // success
                    Finished?.Invoke(this, EventArgs.Empty);
                    Close();
                }, failureReason => {  // failed
                    LoadingIcon.Visibility = Visibility.Hidden;
                    // Closes any earlier dialog so that at most one reset offer is open at a time.
                    fenceDiallog?.Close();
                    fenceDiallog = new YesNoDialog
                    {
                        Message = { Text = string.Format(Tx.T("_ACTIVATION_FAILED_DIALOG_MESSAGE_"), failureReason) },
                        Owner = GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    // The buttons stay disabled for as long as the dialog is open, and closing it
                    // by any means re-enables them.
                    fenceDiallog.Closed += (o, args) => {
                        ApplyButton.IsEnabled = CloseButton.IsEnabled = true;
                        fenceDiallog = null;
                    };
                    fenceDiallog.AddYesClicked((o, args) => {
                        // Resets the same key the user entered, captured by the lambda; on success
                        // the window finishes just as a normal activation would.
                        Keys.GetActivation().ResetKeyUsageCount(key, () => {  // success
                            Keys.GetNotifier().ShowInformation(
                                Tx.T("WindowTop will be deactivate in any other computer due to activation reset request_"),
                                null, null, TimeSpan.FromSeconds(20));
                            Finished?.Invoke(this, EventArgs.Empty);
                            Close();
                        }, cleanActivateError => {  // failed
                            Keys.GetNotifier().ShowError(string.Format(Tx.T("Failed to reset the usage count of the activation key_ Reason_", cleanActivateError)));
                        });
                    });
                    fenceDiallog.Show();
                }, reason => {  // activation failed in general
                    LoadingIcon.Visibility = Visibility.Hidden;
                    // Unlike the refused path, no dialog follows, so the buttons are re-enabled
                    // right here.
                    ApplyButton.IsEnabled = CloseButton.IsEnabled = true;
                    Keys.GetNotifier().ShowError(string.Format(Tx.T("Activation failed_ Reason_"), reason));
                });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
