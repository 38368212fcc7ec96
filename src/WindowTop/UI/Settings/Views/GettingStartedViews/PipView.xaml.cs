/*
 * Drives the shrink getting-started page. The constructor copies each stored Features.Shrink
 * value, the shrink hotkey and the toolbar membership into the controls, refreshes the matching
 * preview images, and only then sets loaded. Each toggle handler ignores events until loaded is
 * true, refreshes its preview, and passes the new state to
 * App.Instance.ConfigureProFeatureAllowed. Only when that approves does it store the value and
 * call WindowManager.OnShrinkSettingsChanged. The hotkey handlers share defaultHotKeyForeground,
 * captured on Loaded, to undo the red conflict colour, and label or button clicks open other
 * settings pages by their view type name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Unclassified.TxLib;
using WindowTop.DataUnits;
using WindowTop.Managers;
using WindowTop.Settings;
using WindowTop.Settings.Values;
using WindowTop.UI.Settings.Controls.HotKeyControl;
using XamlAnimatedGif;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    /// <summary>
    ///     PipView.xaml 的交互逻辑
    /// </summary>
    public partial class PipView : Page
    {
        /// <summary>
        /// Set last in the constructor; the toggle handlers return while it is false, so the IsOn
        /// values assigned during construction never write back to the settings.
        /// </summary>
        private readonly bool loaded;
        /// <summary>
        /// Window hosting this page, taken from the visual tree on Loaded.
        /// </summary>
        private Window parentWindow;

        /// <summary>
        /// Foreground of the hotkey editor before any conflict turned it red; restored when a
        /// hotkey is accepted or removed.
        /// </summary>
        private Brush defaultHotKeyForeground;

        /// <summary>
        /// Shows the paid-option marker while the licence is not activated, and hides it (keeping
        /// its layout space) once App.ActivationManager.IsActivated is true.
        /// </summary>
        public Visibility ProVersionMarkerVisibility =>
            App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

        public PipView()
        {
            InitializeComponent();

            EnableLivePreviewCheckbox.IsOn = Features.Shrink.EnableLivePreview;
            // Each preview is refreshed right after its switch is set, because the Toggled
            // handlers return early until loaded is true and would not do it here.
            UpdateLivePreviewGif();

            EnableMouseInteractCheckbox.IsOn = Features.Shrink.EnableMouseInteract;

            EnableTitleBarCheckbox.IsOn = Features.Shrink.ShowTitlebar;
            UpdateTitleBarPreview();

            ShowPreviewOnMouseHoverCheckbox.IsOn = Features.Shrink.ShowPreviewOnMouseHover;
            UpdateShowPreviewHoverImage();

            HotKeyShrinkEditControl.HotKey = WindowTop.Settings.Values.HotKeys.ActiveWinShrink;

            ShowInToolbarCheckbox.IsOn =
                WindowTop.Settings.Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Shrink);

            loaded = true;
        }

        private void PipView_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);

            // The ??= keeps the brush from the first Loaded, so a later Loaded while the editor is
            // red does not capture red as the default.
            defaultHotKeyForeground ??= HotKeyShrinkEditControl.Foreground;
        }

        /// <summary>
        /// Chooses one of two pack resource images from the hover switch's current state, building
        /// a new BitmapImage on every call.
        /// </summary>
        private void UpdateShowPreviewHoverImage()
        {
            if (ShowPreviewOnMouseHoverCheckbox.IsOn)
            {
                ShowShrinkPreviewImage.Source = new BitmapImage(
                    new Uri(@"pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_with_hover_preview.png"));
            }
            else
            {
                ShowShrinkPreviewImage.Source = new BitmapImage(
                    new Uri(@"pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_without_hover_preview.png"));
            }
        }

        private void UpdateTitleBarPreview()
        {
            if (EnableTitleBarCheckbox.IsOn)
            {
                TitlebarPreview.Source = new BitmapImage(
                    new Uri(@"pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_with_titlebar.png"));
            }
            else
            {
                TitlebarPreview.Source = new BitmapImage(
                    new Uri(@"pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_no_titlebar.png"));
            }
        }

        private void UpdateLivePreviewGif()
        {
            // Null when XamlAnimatedGif has no animator for LivePreviewDemoGif, in which case the
            // GIF is neither played nor paused.
            var animator = AnimationBehavior.GetAnimator(LivePreviewDemoGif);
            if (animator == null)
            {
                return;
            }

            if (EnableLivePreviewCheckbox.IsOn)
            {
                animator.Play();
            }
            else
            {
                animator.Pause();
            }
        }

        private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            // The preview follows the switch before the licence check, so it changes even when the
            // setting itself is refused below.
            UpdateLivePreviewGif();

            // Check is Pro version
            if (!App.Instance.ConfigureProFeatureAllowed(EnableLivePreviewCheckbox.IsOn))
            {
                return;
            }

            Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            // Live preview and title bar changes pass true here; mouse interact and hover changes
            // pass false.
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            var hotKey = HotKeyShrinkEditControl.HotKey;
            // On a conflict the control keeps showing the new key, in red, while
            // HotKeys.ActiveWinShrink keeps its previous value; for example, a key already used by
            // another action leaves the stored shrink hotkey unchanged.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.Shrink, hotKey))
            {
                HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;
                WindowTop.Settings.Values.HotKeys.ActiveWinShrink = hotKey;
            }
            else
            {
                HotKeyShrinkEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
            }
        }

        private void RemovePiPShrinkHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing sets both the control and the stored setting to null and restores the
            // normal colour, so a red, unaccepted key is discarded as well.
            HotKeyShrinkEditControl.HotKey = null;
            HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;
            WindowTop.Settings.Values.HotKeys.ActiveWinShrink = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            // Adds or removes the Shrink button in the stored toolbar list, the same list the
            // constructor reads with Contains.
            if (ShowInToolbarCheckbox.IsOn)
            {
                WindowTop.Settings.Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.Shrink);
            }
            else
            {
                WindowTop.Settings.Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.Shrink);
            }
        }

        private void ShowPreview_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(ToolBarView));
        }

        private void MouseInteractMode_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            // Check is Pro version
            if (!App.Instance.ConfigureProFeatureAllowed(EnableMouseInteractCheckbox.IsOn))
            {
                // Invoke change
                EnableMouseInteractCheckbox.IsOn = false;
                // The assignment above raises Toggled again and re-enters this handler with the
                // off state; unlike the other switches, a refused change here does not stay shown
                // as on.
                return;
            }

            Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            UpdateTitleBarPreview();

            // Check is Pro version
            if (!App.Instance.ConfigureProFeatureAllowed(EnableTitleBarCheckbox.IsOn))
            {
                return;
            }

            Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void ShowPreviewOnMouseHover_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            UpdateShowPreviewHoverImage();

            // Check is Pro version
            if (!App.Instance.ConfigureProFeatureAllowed(ShowPreviewOnMouseHoverCheckbox.IsOn))
            {
                return;
            }

            Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHoverCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(FeaturesView));
        }

        private void ProVersionLabel_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(LicenseView));
        }
    }
}
