/*
 * Loads the picture-in-picture settings into the page's switches and hotkey box when the page
 * loads, then writes each later change straight back to WindowTop.Settings.Current(). Feature
 * switches pass through InvokePro_Confirm before saving and then call
 * WindowManager.SetWindowsDisplayMode. Switches that have a demo picture swap it to match their
 * state. A new hotkey is checked for uniqueness before it is stored, and toolbar changes are
 * announced through the service client. The isLoaded flag is set at the end of loading and cleared
 * on unload, and it keeps the Toggled handlers idle while the controls are being filled in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HotKeys;
using NativeHandles;
using Views;
using WindowManagement;
using WindowTop;
using WindowTop.DataUnits;
using WindowTop.UI.Settings.Controls.HotKeyControl;
using XamlAnimatedGif;

namespace PipView
{
    public partial class PipViewPage : Page
    {
        /// <summary>
        /// False until Page_OnLoaded has filled in every control, and false again after unload;
        /// each Toggled handler returns at once while it is false.
        /// </summary>
        private bool isLoaded;
        private Window parentWindow;
        /// <summary>
        /// Brush the hotkey box had when the page first loaded, used to undo the red shown for an
        /// unavailable hotkey.
        /// </summary>
        private Brush defaultHotKeyForeground;

        /// <summary>
        /// Visible when the licence check reports that pro is not supported, so the PRO markers
        /// bound to this property show; otherwise Hidden, which keeps their layout space.
        /// </summary>
        public System.Windows.Visibility ProVersionMarkerVisibility
        {
            get
            {
                if (AppHost.AppContext.GetExpireManager().IsProVersionSupported() == false) return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Hidden;
            }
        }

        public PipViewPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Copies each stored value into its control, then refreshes the matching demo picture or
        /// animation straight after, because those helpers read the switch state rather than the
        /// settings. isLoaded is set last, so Toggled events raised by these assignments neither
        /// write back nor ask for pro.
        /// </summary>
        private void Page_OnLoaded(object sender, RoutedEventArgs e)
        {
            EnableLivePreviewCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.EnableLivePreview;
            UpdateLivePreviewAnimation();
            EnableMouseInteractCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.EnableMouseInteract;
            EnableMouseInteractReadModeCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.EnableInteractReadMode;
            EnableAutoMoveCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.AutoPosition;
            EnableTitleBarCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.ShowTitlebar;
            UpdateTitlebarPreviewImage();
            ShowPreviewOnMouseHoverCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.ShowPreviewOnMouseHover;
            UpdateHoverPreviewImage();
            ShowOriginalWindowCheckbox.IsOn = WindowTop.Settings.Current().Features.Shrink.ShowOriginalWindow;
            UpdateOriginalWindowPreviewImage();
            HotKeyShrinkEditControl.HotKey = WindowTop.Settings.Current().HotKeys.ActiveWinShrink;
            ShowInToolbarCheckbox.IsOn = WindowTop.Settings.Current().ToolBar.MenuButtons.Contains( WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Shrink);
            parentWindow = Window.GetWindow(this);
            // Taken only on the first load, so a later load after the box was left red still
            // restores the original brush.
            if (defaultHotKeyForeground == null) defaultHotKeyForeground = HotKeyShrinkEditControl.Foreground;
            isLoaded = true;
        }

        private void Page_OnUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
        }

        /// <summary>
        /// Picks one of two fixed demo pictures from the switch's current state; the title bar and
        /// original-window previews below follow the same pattern.
        /// </summary>
        private void UpdateHoverPreviewImage()
        {
            if (ShowPreviewOnMouseHoverCheckbox.IsOn)
            {
                ShowShrinkPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_with_hover_preview.png"));
            }
            else
            {
                ShowShrinkPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_without_hover_preview.png"));
            }
        }

        private void UpdateTitlebarPreviewImage()
        {
            if (EnableTitleBarCheckbox.IsOn)
            {
                TitlebarPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_with_titlebar.png"));
            }
            else
            {
                TitlebarPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_no_titlebar.png"));
            }
        }

        /// <summary>
        /// Plays the demo animation when live preview is on and pauses it when it is off.
        /// </summary>
        private void UpdateLivePreviewAnimation()
        {
            Animator Animator = AnimationBehavior.GetAnimator(LivePreviewDemoGif);
            // No animator is attached to the image yet, so there is nothing to play or pause.
            if (Animator == null) return;
            if (EnableLivePreviewCheckbox.IsOn)
            {
                Animator.Play();
            }
            else
            {
                Animator.Pause();
            }
        }

        /// <summary>
        /// The demo animation follows the switch before the pro check, so it changes even when the
        /// check fails and the stored setting stays as it was. In that case the switch is left
        /// where the user put it.
        /// </summary>
        private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            UpdateLivePreviewAnimation();
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(EnableLivePreviewCheckbox.IsOn) == false)
            {
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(true);
        }

        /// <summary>
        /// Stores the new hotkey only if HotKeyManager reports it unique for the Shrink action.
        /// Otherwise the box turns red, a notice appears and the stored hotkey keeps its old value.
        /// </summary>
        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            HotKey HotKey = HotKeyShrinkEditControl.HotKey;
            if (HotKeyManager.IsUniqueHotKey(HotKeyManager.HotKeyAction.Shrink, HotKey))
            {
                HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;
                WindowTop.Settings.Current().HotKeys.ActiveWinShrink = HotKey;
            }
            else
            {
                HotKeyShrinkEditControl.Foreground = System.Windows.Media.Brushes.Red;
                AppHost.AppContext.GetNotices().NotifySimple(Unclassified.TxLib.Tx.T("HotKey is not available"), null, null, default(TimeSpan?));
            }
        }

        /// <summary>
        /// Clears the box, its red state and the stored hotkey together, with no uniqueness check,
        /// so an empty hotkey is always accepted.
        /// </summary>
        private void ClearHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeyShrinkEditControl.HotKey = null;
            HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;
            WindowTop.Settings.Current().HotKeys.ActiveWinShrink = null;
        }

        /// <summary>
        /// Adds or removes the Shrink toolbar button, then sends NativeHandleInfo(22) through the
        /// service client; the send is skipped when no client is available.
        /// </summary>
        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (ShowInToolbarCheckbox.IsOn)
            {
                WindowTop.Settings.Current().ToolBar.AddMenuButton(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Shrink);
            }
            else
            {
                WindowTop.Settings.Current().ToolBar.RemoveMenuButton(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Shrink);
            }
            AppHost.AppContext.GetServiceClient()?.SendMessage(new NativeHandleInfo(22), false);
        }

        private void OpenToolbarSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.ToolBarView);
        }

        /// <summary>
        /// Unlike the preview switches, a refused pro check turns this switch back off, so the
        /// control does not stay on for a setting that was not saved.
        /// </summary>
        private void EnableMouseInteractCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(EnableMouseInteractCheckbox.IsOn) == false)
            {
                EnableMouseInteractCheckbox.IsOn = false;
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            // The flag passed to SetWindowsDisplayMode differs between handlers: false here, for
            // hover preview and for original window, and true for live preview, read mode, auto
            // position and title bar.
            WindowManager.SetWindowsDisplayMode(false);
        }

        /// <summary>
        /// Same flow as mouse interaction: a refused pro check resets the switch to off and nothing
        /// is saved.
        /// </summary>
        private void EnableMouseInteractReadModeCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(EnableMouseInteractReadModeCheckbox.IsOn) == false)
            {
                EnableMouseInteractReadModeCheckbox.IsOn = false;
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.EnableInteractReadMode = EnableMouseInteractReadModeCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(true);
        }

        private void EnableAutoMoveCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(EnableAutoMoveCheckbox.IsOn) == false)
            {
                EnableAutoMoveCheckbox.IsOn = false;
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.AutoPosition = EnableAutoMoveCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(true);
        }

        /// <summary>
        /// The preview picture updates before the pro check, as with live preview, so it can show a
        /// state that was not saved.
        /// </summary>
        private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            UpdateTitlebarPreviewImage();
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(EnableTitleBarCheckbox.IsOn) == false)
            {
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(true);
        }

        /// <summary>
        /// Hover-preview picture is swapped first; the setting is saved only after the pro check
        /// passes.
        /// </summary>
        private void ShowPreviewOnMouseHoverCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            UpdateHoverPreviewImage();
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(ShowPreviewOnMouseHoverCheckbox.IsOn) == false)
            {
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHoverCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(false);
        }

        private void UpdateOriginalWindowPreviewImage()
        {
            if (ShowOriginalWindowCheckbox.IsOn)
            {
                ShowOriginalWindowCheckboxPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_show_original_window.png"));
            }
            else
            {
                ShowOriginalWindowCheckboxPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_hide_original_window.png"));
            }
        }

        /// <summary>
        /// Original-window picture is swapped first; a refused pro check leaves the stored value
        /// unchanged.
        /// </summary>
        private void ShowOriginalWindowCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (isLoaded == false) return;
            UpdateOriginalWindowPreviewImage();
            if (AppHost.AppContext.GetComponentManager().InvokePro_Confirm(ShowOriginalWindowCheckbox.IsOn) == false)
            {
                return;
            }

            WindowTop.Settings.Current().Features.Shrink.ShowOriginalWindow = ShowOriginalWindowCheckbox.IsOn;
            WindowManager.SetWindowsDisplayMode(false);
        }

        /// <summary>
        /// Opens the features view in the main window.
        /// </summary>
        private void FeaturesLink_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.FeaturesView);
        }

        /// <summary>
        /// Shared by every PRO marker on the page; opens the pro view in the main window.
        /// </summary>
        private void ProMarker_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppHost.AppContext.GetComponentManager().MainWindow_InvokeView(ViewKind.ProView);
        }
    }
}
