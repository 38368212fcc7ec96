/*
 * Settings page for window opacity: the constructor copies the stored opacity level, two hotkeys,
 * toolbar membership and the mouse-hover option into the controls, then sets loaded. After that,
 * slider and toggle events write back to Values and notify WindowManager. NotesWindowObject is a
 * preview whose opacity follows the slider and, when the hover option is on, turns fully opaque
 * under the mouse. Hotkey edits are checked with HotKeyManager before they are stored; a rejected
 * key turns the editor red and shows a warning toast.
 */
using System;
using System.Windows;
using System.Windows.Media;
using WindowTop.Managers;
using Unclassified.TxLib;
using static WindowTop.Settings;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    public partial class OpacityView
    {
        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Set only as the constructor's last step, so handlers that check it ignore the change
        /// events raised while the constructor fills in the controls.
        /// </summary>
        private readonly bool loaded;
        /// <summary>
        /// Captured on Loaded and used to restore the editor colour after a rejected hotkey painted
        /// it red.
        /// </summary>
        private Brush defaultHotKeyForeground;
        private Window parentWindow;

        public OpacityView()
        {
            InitializeComponent();
            
            // The stored level is a byte from 0 to 255, while the slider runs from 0 to 1; for
            // example, 204 / 255 gives 0.8.
            DefaultOpacityLevelSlider.Value = Values.Features.OpacityMode.OpacityLevel / 255D;
            UpdateDefaultOpacityLevelIndicators();
            HotKeyOpacityEditControl.HotKey = Values.HotKeys.ActiveWinSetOpacity;
            HotKeyClickThroughEditControl.HotKey = Values.HotKeys.ActiveWinSetClickThrough;
            ShowInToolbarCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Opacity);
            OpacityOnMouseAwayCheckbox.IsOn = Values.Features.OpacityMode.DisableWhenMouseAbove;
            
            loaded = true;
        }

        private void OpacityView_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);

            // The ??= keeps the first brush captured, so a later Loaded event while the editor is
            // red does not record red as the default.
            defaultHotKeyForeground ??= HotKeyOpacityEditControl.Foreground;
        }

        private void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded) return;

            // The label and preview are refreshed before the pro check, so they follow the slider
            // even when the value is not saved.
            UpdateDefaultOpacityLevelIndicators();

            if (!App.Instance.ConfigureProFeatureAllowed(true)) return;

            // Converts back to 0–255 and truncates; for example, 0.8 gives 204, and 0.5 gives
            // 127.5, stored as 127.
            Values.Features.OpacityMode.OpacityLevel = (byte)(DefaultOpacityLevelSlider.Value * 255);
            WindowManager.OnDefaultOpacityChanged();
        }

        private void UpdateDefaultOpacityLevelIndicators()
        {
            // Shows a rounded percentage; for example, a slider value of 0.8 shows "80%".
            DefaultOpacityLevelSliderText.Text = $"{(int)Math.Round(DefaultOpacityLevelSlider.Value * 100)}%";
            NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
        }

        private void NotesWindowObject_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Mimics the hover option: the preview is opaque while hovered and returns to the
            // slider value when the mouse leaves.
            if (!OpacityOnMouseAwayCheckbox.IsOn) return;
            NotesWindowObject.Opacity = 1;
        }
        
        private void NotesWindowObject_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!OpacityOnMouseAwayCheckbox.IsOn) return;
            NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
        }

        private void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var hotKey = HotKeyOpacityEditControl.HotKey;

            // When the key is unavailable, the stored hotkey keeps its previous value while the
            // editor still shows the rejected key in red.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.Opacity, hotKey))
            {
                HotKeyOpacityEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinSetOpacity = hotKey;
            }
            else
            {
                HotKeyOpacityEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
            }
        }

        private void RemoveOpacityHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears both the editor and the stored setting, and resets the colour in case the
            // last key was rejected.
            HotKeyOpacityEditControl.HotKey = null;
            HotKeyOpacityEditControl.Foreground = defaultHotKeyForeground;

            Values.HotKeys.ActiveWinSetOpacity = null;
        }

        private void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var hotKey = HotKeyClickThroughEditControl.HotKey;

            // Same check-and-store flow as the opacity hotkey, under the ClickThrough action id.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.ClickThrough, hotKey))
            {
                HotKeyClickThroughEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinSetClickThrough = hotKey;
            }
            else
            {
                HotKeyClickThroughEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
            }
        }

        private void RemoveClickThroughKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeyClickThroughEditControl.HotKey = null;
            HotKeyClickThroughEditControl.Foreground = defaultHotKeyForeground;

            Values.HotKeys.ActiveWinSetClickThrough = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;

            // Adds or removes the Opacity button in the stored toolbar button list to match the
            // switch.
            if (ShowInToolbarCheckbox.IsOn)
            {
                Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.Opacity);
            }
            else
            {
                Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.Opacity);
            }
        }

        private void ShowPreview_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ToolBarView");
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("FeaturesView");
        }

        private void ProVersionLabel_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }

        private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            // Stored without a loaded check or pro check, then WindowManager is told so that open
            // windows can apply the new hover behaviour.
            Values.Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
            WindowManager.OnOpacityDisableWhenAboveChanged();
        }
    }
}
