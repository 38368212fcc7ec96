/*
 * Shows only the licensing buttons that fit the current licence state and runs each action against
 * AppContext.VCM. ShowButtons reads the VCM flags to set each button's visibility. It runs once at
 * construction and again after every action that succeeds, and ActivationChangedEvent is then
 * raised so the host can refresh. The key-entry and yes/no dialogs are modeless and held in
 * fields, so a second click while one is open does nothing, and each field is cleared when its
 * window closes. On load the control hooks the owner window's Activated event so it can close an
 * open key-entry window.
 */
using Activation2;
using AppHost;
using Dialogs2;
using System;
using System.Windows;
using System.Windows.Controls;
using Unclassified.TxLib;
using AppContext = AppHost.AppContext;

namespace WindowTop.UI.Settings.Controls
{
   /// <summary>
   /// Interaction logic for LicenseButtonsControl.xaml.
   /// </summary>
   public partial class LicenseButtonsControl : UserControl
   {
      /// <summary>
      /// Occurs when the license information has changed.
      /// </summary>
      public event EventHandler ActivationChangedEvent;

      private EventHandler _statusChanged;
      private Window _ownerWindow;
      /// <summary>
      /// Non-null while the key-entry window is open; it guards against opening a second one and is
      /// cleared in _enterProductWindow_Closed.
      /// </summary>
      private EnterKeyWindow _enterProductWindow;
      /// <summary>
      /// True from the key-entry window's Closing until its Closed, so an owner activation during
      /// that span does not call Close on a window already closing.
      /// </summary>
      private bool _isClosing;
      private bool _isEntered;
      /// <summary>
      /// _deactivateWindow and _resetWindow each hold the open confirmation dialog, if any, and
      /// return to null when that dialog closes.
      /// </summary>
      private YesNoDialog _deactivateWindow;
      private YesNoDialog _resetWindow;

      /// <summary>
      /// Initializes a new instance of the <see cref="LicenseButtonsControl"/> class.
      /// </summary>
      public LicenseButtonsControl()
      {
         InitializeComponent();
         // Visibility is first set here, before load; if AppContext.Licensing is null, ShowButtons
         // returns early and the XAML defaults stay.
         ShowButtons();
      }

      /// <summary>
      /// Adds a status changed handler.
      /// </summary>
      /// <param name="handler">The handler.</param>
      public void AddStatusChanged(EventHandler handler)
      {
         _statusChanged += handler;
      }

      /// <summary>
      /// Removes a status changed handler.
      /// </summary>
      /// <param name="handler">The handler.</param>
      public void RemoveStatusChanged(EventHandler handler)
      {
         _statusChanged -= handler;
      }

      private void UserControl_Loaded(object sender, RoutedEventArgs e)
      {
         // GetWindow finds the window that hosts the control; if there is none, AttachToWindow
         // hooks nothing.
         AttachToWindow(System.Windows.Window.GetWindow(this));
         _isEntered = true;
      }

      /// <summary>
      /// Attaches to the activation of the owner window.
      /// </summary>
      /// <param name="wnd">The owner window.</param>
      public void AttachToWindow(Window wnd)
      {
         if (wnd == null)
         {
            return;
         }

         // Without licensing the owner is neither stored nor hooked, which matches the early
         // return in UserControl_Unloaded.
         if (AppContext.Licensing == null)
         {
            return;
         }

         _ownerWindow = wnd;
         wnd.Activated += _ownerWindow_Activated;
      }

      /// <summary>
      /// Detaches from the activation of the owner window.
      /// </summary>
      public void DetachFromWindow()
      {
         if (_ownerWindow == null)
         {
            return;
         }

         // Only unhooks the handler; _ownerWindow keeps its reference.
         _ownerWindow.Activated -= _ownerWindow_Activated;
      }

      private void UserControl_Unloaded(object sender, RoutedEventArgs e)
      {
         if (AppContext.Licensing == null)
         {
            return;
         }

         _ownerWindow.Activated -= _ownerWindow_Activated;
      }

      private void _ownerWindow_Activated(object sender, EventArgs e)
      {
         if (_isClosing)
         {
            return;
         }

         // Clicking back on the owner dismisses a modeless key-entry window. That Close raises
         // Closing, which sets _isClosing, so later activations before Closed skip the call.
         _enterProductWindow?.Close();
      }

      private void ShowButtons()
      {
         if (AppContext.Licensing == null)
         {
            return;
         }

         // There are three states. A current key with an activation key shows the management
         // buttons. A current key without one hides every button. No current key shows the
         // acquisition buttons that VCM allows.
         if (AppContext.VCM.HasCurrentKey)
         {
            SetProductKeyButton.Visibility = Start30DaysTrialButton.Visibility = Visibility.Collapsed;
            if (AppContext.VCM.HasActivationKey)
            {
               PurchaseKeyButtonText.Text = Tx.T("Purchase another key");
               // Deactivate and reset are only made visible here. Once shown, they stay until a
               // later call reaches a branch that collapses them.
               if (AppContext.VCM.EnableDeactivateButton)
               {
                  DeActivateKeyButton.Visibility = Visibility.Visible;
               }

               if (AppContext.VCM.EnableResetKeyUsageButton)
               {
                  ResetKeyUsageButton.Visibility = Visibility.Visible;
               }

               PurchaseMsStoreButton.Visibility = Visibility.Collapsed;
               // The validate panel shows only while the activation key is not yet validated.
               ValidateActivationPanel.Visibility = AppContext.VCM.IsKeyValidated ? Visibility.Collapsed : Visibility.Visible;

            }
            else
            {
               // The chained assignment yields Collapsed, so both purchase buttons are hidden too;
               // together with the collapse above, every button ends up collapsed in this state.
               var visibility = ResetKeyUsageButton.Visibility = DeActivateKeyButton.Visibility = ValidateActivationPanel.Visibility = Visibility.Collapsed;
               PurchaseMsStoreButton.Visibility = 
               PurchaseKeyButton.Visibility = visibility;
            }
         }
         else
         {
            DeActivateKeyButton.Visibility = ResetKeyUsageButton.Visibility = ValidateActivationPanel.Visibility = Visibility.Collapsed;
            // The trial is offered only when VCM allows claiming one and no trial key exists yet.
            Start30DaysTrialButton.Visibility = AppContext.VCM.CanClaimTrialLicense && !AppContext.VCM.HasTrialKey ? Visibility.Visible : Visibility.Collapsed;

            // Restores the default caption that the activation-key branch replaces with "Purchase
            // another key".
            PurchaseKeyButtonText.Text = Tx.T("Purchase Product Key");
            PurchaseMsStoreButton.Visibility = AppContext.VCM.CanPurchaseWithMicrosoftStore ? Visibility.Visible : Visibility.Collapsed;
            SetProductKeyButton.Visibility = AppContext.VCM.CanActivateProductKey ? Visibility.Visible : Visibility.Collapsed;

         }
      }

      private async void Start30DaysTrialButton_Click(object sender, RoutedEventArgs e)
      {
         await AppContext.VCM.ClaimTrialLicenseAsync(null);
         // The trial button is hidden as soon as the claim returns, then ShowButtons recomputes
         // the rest.
         Start30DaysTrialButton.Visibility = Visibility.Collapsed;
         ShowButtons();
         ActivationChangedEvent?.Invoke(this, EventArgs.Empty);
      }

      private async void PurchaseMsStoreButton_Click(object sender, RoutedEventArgs e)
      {
         // Only a true result refreshes the buttons and notifies the host; otherwise nothing
         // changes.
         if ((await AppContext.VCM.PurchaseWithMicrosoftStoreAsync(Window.GetWindow(this))).Value)
         {
            ShowButtons();
            ActivationChangedEvent?.Invoke(this, EventArgs.Empty);
         }
      }

      private void PurchaseKeyButton_Click(object sender, RoutedEventArgs e)
      {
         AppContext.VCM.OpenProductKeyPurchasePage();
      }

      private void SetProductKeyButton_Click(object sender, RoutedEventArgs e)
      {
         // A second click while the key-entry window is open is ignored.
         if (_enterProductWindow != null)
         {
            return;
         }

         _enterProductWindow = new EnterKeyWindow { Owner = Window.GetWindow(this), };
         _enterProductWindow.Closing += _enterProductWindow_Closing;
         _enterProductWindow.Closed += _enterProductWindow_Closed;
         // When the key-entry window reports an activation change, the buttons refresh and the
         // change is passed on to the host.
         _enterProductWindow.AddActivatedHandler(_enterProductWindow_ActivationChangedEvent);
         // Show rather than ShowDialog keeps the owner usable, so the owner can be activated and
         // its Activated handler can close this window.
         _enterProductWindow.Show();
      }

      private void DeActivateKeyButton_Click(object sender, RoutedEventArgs e)
      {
         if (_deactivateWindow != null)
         {
            return;
         }

         _deactivateWindow = new YesNoDialog
         {
            Message = { Text = Tx.T("_ARE_YOU_SURE_YOU_WANT_TO_DEACTIVATE_THE_PROGRAM_") },
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
         };
         // The Yes handler performs the deactivation; closing the dialog without Yes only clears
         // the field.
         _deactivateWindow.AddYesClicked(_deactivateWindow_YesButtonClickedEvent);
         _deactivateWindow.Closed += _deactivateWindow_Closed;
         _deactivateWindow.Show();
      }

      private void ResetKeyUsageButton_Click(object sender, RoutedEventArgs e)
      {
         if (_resetWindow != null)
         {
            return;
         }

         _resetWindow = new YesNoDialog
         {
            Message = { Text = Tx.T("_RESET_ACTIVATION_KEY_DIALOG_MESSAGE_") },
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
         };
         _resetWindow.AddYesClicked(delegate (object o, EventArgs args) {
            // Sends the key stored in settings. Success shows a toast and failure shows an error
            // notification with the reason; the buttons are not recomputed here.
            AppContext.VCM.ResetActivationUsage(
               global::WindowTop.Settings.Instance.Activation.LicenseKey,
               () => AppContext.UI.ShowToastNotification(Tx.T("_KEY_RESET_SUCCESS_NOTIFICATION_")),
               (errorMessage) => AppContext.UI.ShowErrorNotification(string.Format(
                  Tx.T("Failed to reset the usage count of the activation key_ Reason_"),
                  errorMessage)));
         });
         // Clearing the field lets the next click open a new dialog.
         _resetWindow.Closed += delegate {
            _resetWindow = null;
         };
         _resetWindow.Show();
      }

      private async void ValidateActivationButton_ClickAsync(object sender, RoutedEventArgs e)
      {
         // The button stays disabled and the spinner shows while validation is awaited, so
         // validations cannot overlap.
         ValidateActivationButton.IsEnabled = false;
         ValidatingKeyIcon.Visibility = Visibility.Visible;
         var verifyResult = await AppContext.VCM.ValidateActivationKey();
         ValidatingKeyIcon.Visibility = Visibility.Collapsed;
         ValidateActivationButton.IsEnabled = true;
         // A false result only restores the button; no notification is shown.
         if (verifyResult)
         {
            AppContext.UI.ShowToastNotification(Tx.T("Validation Successful"));
            ShowButtons();
            ActivationChangedEvent?.Invoke(this, EventArgs.Empty);
         }
      }

      private void _enterProductWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
      {
         _isClosing = true;
      }

      private void _enterProductWindow_Closed(object sender, EventArgs e)
      {
         _enterProductWindow = null;
         // Reset after the window is gone, so later owner activations reach the Close path again
         // when a new key-entry window opens.
         _isClosing = false;
      }

      private void _enterProductWindow_ActivationChangedEvent(object sender, EventArgs e)
      {
         ShowButtons();
         ActivationChangedEvent?.Invoke(this, EventArgs.Empty);
      }

      private void _deactivateWindow_YesButtonClickedEvent(object sender, EventArgs e)
      {
         // The success callback refreshes the buttons and notifies the host; the failure callback
         // shows the reason in an error notification.
         AppContext.VCM.DeActivate(
            () =>
            {
               ShowButtons();
               ActivationChangedEvent?.Invoke(this, EventArgs.Empty);
            }
            , (errorMessage) => AppContext.UI.ShowErrorNotification(string.Format(Tx.T("Deactivation failed_ Reason_"), errorMessage))
         );
      }

      private void _deactivateWindow_Closed(object sender, EventArgs e)
      {
         // Cleared only on Closed, so the guard in DeActivateKeyButton_Click holds until the
         // dialog is actually gone.
         _deactivateWindow = null;
      }

   }
}
