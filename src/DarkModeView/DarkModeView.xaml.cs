/*
 * Loads the dark-mode toolbar button, hotkey and auto-disable option into the page when it loads,
 * and writes each later change back to WindowTop.Settings.Current(). After saving, the toolbar
 * switch and the auto-disable switch both send NativeHandleInfo(22) through the service client
 * when one is available. Only auto-disable passes through InvokePro_Confirm. The isLoaded flag
 * keeps the Toggled handlers idle until loading has finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HotKeys;
using NativeHandles;
using Views;
using WindowTop.DataUnits;
using Unclassified.TxLib;
using WindowTop.UI.Settings.Controls.HotKeyControl;
using XamlAnimatedGif;

namespace DarkModeView
{
    public partial class DarkModeViewPage : Page
    {
        private bool isLoaded;
        private Brush defaultHotKeyForeground;

        /// <summary>
        /// Visible only when pro is not supported, so the PRO marker next to auto-disable shows;
        /// Hidden keeps its layout space.
        /// </summary>
        public System.Windows.Visibility ProVersionMarkerVisibility
        {
            get
            {
                if (AppHost.AppContext.GetExpireManager().IsProVersionSupported() == false) return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Hidden;
            }
        }

        public DarkModeViewPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Fills the controls from settings; isLoaded is set last so Toggled events raised by these
        /// assignments do not save or send anything.
        /// </summary>
        private void Page_OnLoaded(object sender, RoutedEventArgs e)
        {
            defaultHotKeyForeground = HotKeyEditControl.Foreground;
            ShowInToolbarCheckbox.IsOn = WindowTop.Settings.Current().ToolBar.MenuButtons.Contains( WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.SetDark);
            HotKeyEditControl.HotKey = WindowTop.Settings.Current().HotKeys.ActiveWinSetDark;
            AutoDisableWhenWindowDark.IsOn  = WindowTop.Settings.Current().Features.DarkMode.AutoDisable;
            isLoaded = true;
        }

        private void Page_OnUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
        }

        /// <summary>
        /// Adds or removes the SetDark toolbar button, then notifies the service client; the send
        /// is skipped when there is no client.
        /// </summary>
        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (ShowInToolbarCheckbox.IsOn)
            {
                WindowTop.Settings.Current().ToolBar.AddMenuButton(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.SetDark);
            }
            else
            {
                WindowTop.Settings.Current().ToolBar.RemoveMenuButton(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.SetDark);
            }
            AppHost.AppContext.GetServiceClient()?.SendMessage(new NativeHandleInfo(22), false);
        }

        private void OpenToolbarSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.ToolBarView);
        }

        /// <summary>
        /// Saves the hotkey only when it is unique for the DarkMode action. A clash turns the box
        /// red, shows a notice and leaves the stored hotkey unchanged.
        /// </summary>
        private void HotKeyEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            HotKey HotKey = HotKeyEditControl.HotKey;
            if (HotKeyManager.IsUniqueHotKey(HotKeyManager.HotKeyAction.DarkMode, HotKey))
            {
                HotKeyEditControl.Foreground = defaultHotKeyForeground;
                WindowTop.Settings.Current().HotKeys.ActiveWinSetDark = HotKey;
            }
            else
            {
                HotKeyEditControl.Foreground = System.Windows.Media.Brushes.Red;
                AppHost.AppContext.GetNotices().NotifySimple(Tx.T("HotKey is not available"), null, null, null);
            }
        }

        /// <summary>
        /// Resets the box, its colour and the stored hotkey together; clearing needs no uniqueness
        /// check.
        /// </summary>
        private void ClearHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeyEditControl.HotKey = null;
            HotKeyEditControl.Foreground = defaultHotKeyForeground;
            WindowTop.Settings.Current().HotKeys.ActiveWinSetDark = null;
        }

        /// <summary>
        /// A refused pro check returns without saving or sending, and it leaves the switch where
        /// the user set it.
        /// </summary>
        private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(AutoDisableWhenWindowDark.IsOn) == false)
            {
                return;
            }
            WindowTop.Settings.Current().Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
            AppHost.AppContext.GetServiceClient()?.SendMessage(new NativeHandleInfo(22), false);
        }

        /// <summary>
        /// Opens the pro view from the PRO marker.
        /// </summary>
        private void ProMarker_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.ProView);
        }

        /// <summary>
        /// Opens the features view in the main window.
        /// </summary>
        private void FeaturesLink_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.FeaturesView);
        }
    }
}
