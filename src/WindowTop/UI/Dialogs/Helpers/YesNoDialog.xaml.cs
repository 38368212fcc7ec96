/*
 * Draggable yes/no prompt that records which button ended it and raises OnYesEvent or OnNoEvent
 * just before closing. The static helpers build preset prompts with translated text and wire those
 * events. Closing the window any other way sets neither flag and raises neither event.
 * DontShowChecked follows an optional checkbox, synced on load and on each toggle.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Unclassified.TxLib;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Dialogs.Helpers {
    /// <summary>
    /// Interaction logic for YesNoDialog.xaml
    /// </summary>
    public partial class YesNoDialog : AcrylicWindow {
        #region properties

        public bool DontShowChecked { get; private set; }

        public bool YesClicked { get; private set; }

        public bool NoClicked { get; private set; }
        #endregion

        #region constructors

        public YesNoDialog() {
            // App.Instance is dereferenced without a null check, so it must be set before this
            // dialog is built.
            App.Instance.SetDefinedLanguage();
            InitializeComponent();
        }
        #endregion

        #region events

        #region view events

        private void YesNoDialog_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        private void YesButton_OnClick(object sender, RoutedEventArgs e) {
            // The flag is set before the event is raised, so handlers can already read YesClicked.
            YesClicked = true;
            OnYesEvent?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void NoButton_OnClick(object sender, RoutedEventArgs e) {
            NoClicked = true;
            OnNoEvent?.Invoke(this, EventArgs.Empty);
            Close();
        }

        public event EventHandler OnYesEvent;
        public event EventHandler OnNoEvent;

        private void DontShowCheckBox_OnChecked(object sender, RoutedEventArgs e) {
            DontShowChecked = true;
        }

        private void DontShowCheckBox_OnUnchecked(object sender, RoutedEventArgs e) {
            DontShowChecked = false;
        }

        private void YesNoDialog_OnLoaded(object sender, RoutedEventArgs e) {
            // Reads the starting state of the checkbox, so the property is correct even if the
            // user never toggles the box.
            DontShowChecked = DontShowCheckBox.IsChecked == true;
        }
        #endregion

        #endregion

        #region functions

        public static void ShowNotActivatedYesNoDialog() {
            var notActivatedVerDialog = new YesNoDialog() {
                Message = {
                    Text = Tx.T("_THIS_OPTION_IS_ONLY_IN_PRO_VER__ASK_ACTIVATE_OR_30_DAYS_TRIAL_")
                }
            };

            // Shown without blocking; Yes opens the settings window on the license view, and No
            // just closes.
            notActivatedVerDialog.OnYesEvent += (sender, args) => { App.Instance.OpenSettingsWindow("LicenseView"); };
            notActivatedVerDialog.Show();
        }

        /// <summary>
        /// Returns the dialog unshown, so the caller must show it. The callback gets whether Yes
        /// was pressed, plus a second argument that is true only when the checkbox is unchecked;
        /// checking the box and pressing No calls onUserInput(false, false).
        /// </summary>
        public static YesNoDialog AskRunAsAdminDialog(Action<bool, bool> onUserInput) {
            var yesNoDialog = new YesNoDialog() {
                                                     Message = {
                                                                   Text = Tx.T("_ASK_RUN_AS_ADMIN_DIALOG_")
                                                               }
                                                 };

            // Only this prompt reveals the checkbox.
            yesNoDialog.DontShowCheckBox.Visibility = Visibility.Visible;

            yesNoDialog.OnYesEvent += (sender, args) => { onUserInput(true, yesNoDialog.DontShowCheckBox.IsChecked == false); };
            yesNoDialog.OnNoEvent  += (sender, args) => { onUserInput(false, yesNoDialog.DontShowCheckBox.IsChecked == false); };

            return yesNoDialog;
        }
        #endregion
    }
}
