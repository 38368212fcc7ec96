/*
 * Mirrors the dark-mode settings onto this page's controls and writes user edits straight back to
 * the shared Values settings. The constructor loads the toolbar-button flag, the SetDark hotkey
 * and the auto-disable flag, then sets loaded so the toggle handlers start saving only after that.
 * The hotkey handler saves a key only if HotKeyManager reports it free for SetDark; otherwise it
 * marks the field red and shows a warning toast. The remaining handlers open other settings pages
 * by name.
 */
using System.Windows;
using WindowTop.Managers;
using Unclassified.TxLib;
using System.Windows.Media;
using static WindowTop.Settings;
using System.Windows.Controls;
using WindowTop.DataUnits;
using ModernWpf.Controls;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    /// <summary>
    /// Interaction logic for DarkModeView.xaml
    /// </summary>
    public partial class DarkModeView : System.Windows.Controls.Page
    {
        /// <summary>
        /// Stays false while the constructor pushes stored values into the controls, so Toggled
        /// events raised then return early instead of writing the same values back.
        /// </summary>
        private readonly bool loaded = false;
        private Brush defaultHotKeyForeground;
        
        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        public DarkModeView()
        {
            InitializeComponent();
            
            ShowInToolbarCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetDark);
            HotKeyEditControl.HotKey = Values.HotKeys.ActiveWinSetDark;
            AutoDisableWhenWindowDark.IsOn = Values.Features.DarkMode.AutoDisable;
            
            loaded = true;
        }

        private void SetDarkView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Kept from the first Loaded, so the hotkey field can be put back from the red error
            // colour after a valid key is entered or the key is removed.
            defaultHotKeyForeground ??= HotKeyEditControl.Foreground;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }
            
            if (ShowInToolbarCheckbox.IsOn)
            {
                Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.SetDark);
                return;
            }

            Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.SetDark);
        }

        private void ShowPreview_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ToolBarView");
        }

        private void HotKeyEditControl_OnHotKeyChanged(object? sender, System.EventArgs e)
        {
            var hotKey = HotKeyEditControl.HotKey;
            // An unavailable key is never saved: the earlier Values entry stays in place until a
            // free key is chosen.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.SetDark, hotKey))
            {
                HotKeyEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinSetDark = hotKey;
                return;
            }

            HotKeyEditControl.Foreground = Brushes.Red;
            App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
        }

        private void RemoveHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing both the control and the stored entry leaves no SetDark hotkey, and
            // resetting the foreground drops any red mark.
            HotKeyEditControl.HotKey = null;
            HotKeyEditControl.Foreground = defaultHotKeyForeground;
            Values.HotKeys.ActiveWinSetDark = null;
        }

        private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            // When the pro-feature check refuses, the method returns before saving, so Values
            // keeps its earlier AutoDisable value.
            if (!App.Instance.ConfigureProFeatureAllowed(AutoDisableWhenWindowDark.IsOn))
            {
                return;
            }
            
            Values.Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
        }

        private void ProVersionLabel_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("FeaturesView");
        }
    }
}
