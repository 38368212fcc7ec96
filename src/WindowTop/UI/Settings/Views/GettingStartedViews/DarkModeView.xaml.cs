/*
 * Drives the dark-mode getting-started page. The constructor loads the SetDark toolbar membership,
 * the stored dark hotkey and Features.DarkMode.AutoDisable into the controls, then sets loaded.
 * The toggle handlers check loaded so that construction writes nothing back. A new hotkey is
 * accepted only when HotKeyManager reports it free for the SetDark action; otherwise it turns red
 * and a translated warning toast appears. The auto-disable switch goes through the same licence
 * check as the shrink page but triggers no window refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Unclassified.TxLib;
using WindowTop.DataUnits;
using WindowTop.Managers;
using WindowTop.Settings;
using WindowTop.Settings.Values;
using WindowTop.UI.Settings.Controls.HotKeyControl;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    /// <summary>
    ///     DarkModeView.xaml 的交互逻辑
    /// </summary>
    public partial class DarkModeView : Page
    {
        private readonly bool loaded;
        /// <summary>
        /// Captured on the first Loaded only, like the shrink page which keeps the first value; used
        /// to clear the red conflict colour.
        /// </summary>
        private Brush defaultHotKeyForeground;

        public Visibility ProVersionMarkerVisibility =>
            App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

        public DarkModeView()
        {
            InitializeComponent();

            ShowInToolbarCheckbox.IsOn =
                WindowTop.Settings.Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetDark);

            HotKeyEditControl.HotKey = WindowTop.Settings.Values.HotKeys.ActiveWinSetDark;

            AutoDisableWhenWindowDark.IsOn = Features.DarkMode.AutoDisable;

            loaded = true;
        }

        private void SetDarkView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (defaultHotKeyForeground == null)
            {
                defaultHotKeyForeground = HotKeyEditControl.Foreground;
            }
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            if (ShowInToolbarCheckbox.IsOn)
            {
                WindowTop.Settings.Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.SetDark);
            }
            else
            {
                WindowTop.Settings.Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.SetDark);
            }
        }

        private void ShowPreview_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(ToolBarView));
        }

        private void HotKeyEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            var hotKey = HotKeyEditControl.HotKey;
            // When refused, the control shows the key in red but HotKeys.ActiveWinSetDark keeps
            // its earlier value.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.SetDark, hotKey))
            {
                HotKeyEditControl.Foreground = defaultHotKeyForeground;
                WindowTop.Settings.Values.HotKeys.ActiveWinSetDark = hotKey;
            }
            else
            {
                HotKeyEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
            }
        }

        private void RemoveHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Resets the control, its colour and the stored setting together, so nothing of a
            // refused key remains.
            HotKeyEditControl.HotKey = null;
            HotKeyEditControl.Foreground = defaultHotKeyForeground;
            WindowTop.Settings.Values.HotKeys.ActiveWinSetDark = null;
        }

        private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            // A refused change leaves the switch showing the new state while
            // Features.DarkMode.AutoDisable keeps the old one.
            if (!App.Instance.ConfigureProFeatureAllowed(AutoDisableWhenWindowDark.IsOn))
            {
                return;
            }

            Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
        }

        private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(LicenseView));
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(FeaturesView));
        }
    }
}
