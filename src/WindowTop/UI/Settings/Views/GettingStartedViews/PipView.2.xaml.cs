/*
 * Settings page for picture-in-picture (shrink) mode. The constructor loads the
 * Values.Features.Shrink flags, the shrink hotkey and toolbar membership into the controls,
 * refreshes the matching preview images and GIF, and finally sets loaded. After that, each feature
 * toggle refreshes its preview, asks App.Instance.ConfigureProFeatureAllowed with the new state,
 * and only on success stores the flag and calls WindowManager.OnShrinkSettingsChanged. Live
 * preview and title bar pass true to that call, while mouse interaction and hover preview pass
 * false. Hotkey edits are checked with HotKeyManager and shown in red with a toast when rejected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowTop.Managers;
using Unclassified.TxLib;
using static WindowTop.Settings;
using XamlAnimatedGif;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    public partial class PipView
    {
        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Set last in the constructor so that toggle events raised while the controls are filled
        /// in do not write settings back.
        /// </summary>
        private readonly bool loaded;
        private Window parentWindow;
        private Brush defaultHotKeyForeground;

        public PipView()
        {
            InitializeComponent();

            EnableLivePreviewCheckbox.IsOn = Values.Features.Shrink.EnableLivePreview;
            UpdateLivePreviewGif();
            EnableMouseInteractCheckbox.IsOn = Values.Features.Shrink.EnableMouseInteract;
            EnableTitleBarCheckbox.IsOn = Values.Features.Shrink.ShowTitlebar;
            UpdateTitleBarPreview();
            ShowPreviewOnMouseHoverCheckbox.IsOn = Values.Features.Shrink.ShowPreviewOnMouseHover;
            UpdateShowPreviewHoverImage();
            HotKeyShrinkEditControl.HotKey = Values.HotKeys.ActiveWinShrink;
            ShowInToolbarCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Shrink);

            loaded = true;
        }

        private void PipView_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);

            // The ??= keeps the first captured brush, so a red editor colour is never mistaken for
            // the default.
            defaultHotKeyForeground ??= HotKeyShrinkEditControl.Foreground;
        }

        private void UpdateShowPreviewHoverImage()
        {
            // Swaps between two static screenshots so the user sees the page with or without the
            // hover preview.
            if (ShowPreviewOnMouseHoverCheckbox.IsOn)
            {
                ShowShrinkPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_with_hover_preview.png"));
                return;
            }
            
            ShowShrinkPreviewImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_without_hover_preview.png"));
        }
        
        private void UpdateTitleBarPreview()
        {
            // Same pattern for the title bar option: one image with the title bar and one without.
            if (EnableTitleBarCheckbox.IsOn)
            {
                TitlebarPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_with_titlebar.png"));
                return;
            }
            
            TitlebarPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_no_titlebar.png"));
        }

        private void UpdateLivePreviewGif()
        {
            // The GIF animator may not exist yet, so the method returns without doing anything
            // when none is attached.
            var animator = AnimationBehavior.GetAnimator(LivePreviewDemoGif);

            if (animator == null) return;
            
            // The demo animation plays while live preview is on and pauses while it is off.
            if (EnableLivePreviewCheckbox.IsOn)
            {
                animator.Play();
                return;
            }
            
            animator.Pause();
        }

        private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            
            // The preview follows the switch even when the pro check then refuses to store the
            // setting.
            UpdateLivePreviewGif();
            
            if (!App.Instance.ConfigureProFeatureAllowed(EnableLivePreviewCheckbox.IsOn)) return;
            
            Values.Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var hotKey = HotKeyShrinkEditControl.HotKey;
            
            // When the key is unavailable, the stored hotkey keeps its previous value while the
            // editor still shows the rejected key in red.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.Shrink, hotKey))
            {
                HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinShrink = hotKey;
            }
            else
            {
                HotKeyShrinkEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
            }
        }
        
        private void RemovePiPShrinkHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears both the editor and the stored setting, and resets any red colour left by a
            // rejected key.
            HotKeyShrinkEditControl.HotKey = null;
            HotKeyShrinkEditControl.Foreground = defaultHotKeyForeground;

            Values.HotKeys.ActiveWinShrink = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;

            // Adds or removes the Shrink button in the stored toolbar button list to match the
            // switch.
            if (ShowInToolbarCheckbox.IsOn)
            {
                Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.Shrink);
            }
            else
            {
                Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.Shrink);
            }
        }

        private void ShowPreview_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ToolBarView");
        }

        private void MouseInteractMode_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            
            // Unlike the other toggles, a refusal here turns the switch back off, so the control
            // does not show a setting that was never stored.
            if (!App.Instance.ConfigureProFeatureAllowed(EnableMouseInteractCheckbox.IsOn))
            {
                EnableMouseInteractCheckbox.IsOn = false;
                return;
            }
            
            Values.Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;

            UpdateTitleBarPreview();

            if (!App.Instance.ConfigureProFeatureAllowed(EnableTitleBarCheckbox.IsOn)) return;
            
            Values.Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void ShowPreviewOnMouseHover_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            
            // The hover screenshot is updated before the pro check, so it reflects the switch even
            // when the setting is not saved.
            UpdateShowPreviewHoverImage();
            
            if (!App.Instance.ConfigureProFeatureAllowed(ShowPreviewOnMouseHoverCheckbox.IsOn)) return;
            
            Values.Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHoverCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("FeaturesView");
        }

        private void ProVersionLabel_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }
    }
}
