/*
 * Window code for a dialog that closes itself once the embedded licence control reports an
 * activation change or a status change, moves with the mouse on any left-button press and closes
 * from its icon. It also writes the inverse of the checkbox state into the setting that decides
 * whether this dialog is shown.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SourceChord.FluentWPF;
using WindowTop;
using WindowTop.UI.Settings;

namespace TrialExpiredDialogs
{
    public partial class TrialExpiredDialog : AcrylicWindow
    {
        public TrialExpiredDialog()
        {
            InitializeComponent();
            // Both subscriptions use the named control that InitializeComponent creates, so they
            // must come after it.
            LicenseButtonsControl.ActivationChangedEvent += LicenseButtonsControl_OnValidKeyEnteredEvent;
            LicenseButtonsControl.AddStatusChanged(LicenseButtonsControl_OnEnterProEnteredEvent);
        }

        private void DontShowCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            Settings.Get().Activation.ShowTrialExpiredDialog = true;
        }

        private void DontShowCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            Settings.Get().Activation.ShowTrialExpiredDialog = false;
        }

        private void TrialExpiredMessage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void SymbolIcon_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void LicenseButtonsControl_OnValidKeyEnteredEvent(object sender, EventArgs e)
        {
            Close();
        }

        private void LicenseButtonsControl_OnEnterProEnteredEvent(object sender, EventArgs e)
        {
            Close();
        }

    }
}
