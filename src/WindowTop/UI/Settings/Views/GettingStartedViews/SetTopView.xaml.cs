/*
 * Stores the pin-on-top highlight settings (on/off, border colour, border width), the hotkey and
 * the toolbar button in the shared Values settings, and mirrors them in a border preview. The
 * constructor copies the stored settings into the controls. Each handler writes one setting back,
 * redraws the preview through UpdateSetTopPreviewImage, and tells WindowManager so that frames
 * already shown can follow. Colour and width edits turn highlighting on first, because those
 * settings have no visible effect while it is off.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WindowTop.DataUnits;
using WindowTop.Managers;
using static WindowTop.Settings;
using Color = System.Windows.Media.Color;
using Window = System.Windows.Window;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    /// <summary>
    /// Interaction logic for SetTopView.xaml
    /// </summary>
    public partial class SetTopView
    {
        /// <summary>
        /// Set only at the end of the constructor, so change events raised while the constructor
        /// fills the controls return early instead of writing the same values back and notifying
        /// WindowManager.
        /// </summary>
        private readonly bool loaded;
        private Window parentWindow;
        /// <summary>
        /// Holds the hotkey control's normal brush so that the red "unavailable" colour can be
        /// undone later.
        /// </summary>
        private Brush defaultHotKeyForeground = null;

        /// <summary>
        /// The marker is hidden once the app is activated and shown otherwise.
        /// </summary>
        public Visibility ProVersionMarkerVisibility =>
          App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

        public SetTopView()
        {
            InitializeComponent();
            HighLightTopMostWinCheckbox.IsOn = Values.Features.SetTop.HighLight;
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateDefaultSetTopBorderWidthSliderText();
            UpdateSetTopPreviewImage();
            ShowInToolbarCheckbox.IsOn =
              Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetTop);
            TopModeBorderColorPicker.SelectedColor =
              Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            HotKeySetTopEditControl.HotKey = Values.HotKeys.ActiveWinSetTop;
            // From here on, control change events are treated as user edits.
            loaded = true;
        }

        private void SetTopView_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);
            // Loaded can fire again when the page is shown again; capturing the brush only once
            // keeps a red warning brush from being taken as the default.
            if (defaultHotKeyForeground == null)
            {
                defaultHotKeyForeground = HotKeySetTopEditControl.Foreground;
            }
        }

        /// <summary>
        /// Reads everything from the stored settings rather than the controls, so it is correct
        /// whichever handler called it; highlighting off hides the preview border but keeps its
        /// layout space.
        /// </summary>
        private void UpdateSetTopPreviewImage()
        {
            BorderSimulator.Visibility =
              Values.Features.SetTop.HighLight ? Visibility.Visible : Visibility.Hidden;
            BorderSimulator.BorderBrush =
              new SolidColorBrush(Values.Features.SetTop.HighLightColor.AsWindowsMediaColor());
            BorderSimulator.BorderThickness =
              new Thickness(Values.Features.SetTop.BorderThickness);
        }

        private void HighLightTopMostWinCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this.loaded)
            {
                return;
            }
            Values.Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
            // Toast notifications on hotkey toggle are turned off while highlighting is on and
            // turned on while it is off.
            Values.Features.SetTop.ShowToggledHotKeyNotification = !HighLightTopMostWinCheckbox.IsOn;
            UpdateSetTopPreviewImage();
            WindowManager.OnHighLightOptionUpdated();
        }

        private void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            HotKey hotKey = HotKeySetTopEditControl.HotKey;
            // A conflicting hotkey is never stored, so the previous ActiveWinSetTop stays in
            // effect while the control shows the rejected keys in red.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.SetTop, hotKey))
            {
                HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinSetTop = hotKey;
            }
            else
            {
                HotKeySetTopEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Unclassified.TxLib.Tx.T("HotKey is not available"));
            }
        }

        /// <summary>
        /// Sets both the switch and the setting, so the setting is true even when the switch was
        /// already on but the two had drifted apart.
        /// </summary>
        private void EnableHighLightModeIfNeeded()
        {
            if (!HighLightTopMostWinCheckbox.IsOn)
            {
                HighLightTopMostWinCheckbox.IsOn = true;
                Values.Features.SetTop.HighLight = true;
            }
        }

        private void TopModeBorderColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
        {
            if (!this.loaded)
            {
                return;
            }
            EnableHighLightModeIfNeeded();
            Values.Features.SetTop.HighLightColor =
              new DataUnits.Color(TopModeBorderColorPicker.SelectedColor, true);
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void RemoveSetTopHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeySetTopEditControl.HotKey = null;
            HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
            Values.HotKeys.ActiveWinSetTop = null;
        }

        /// <summary>
        /// Adding or removing the SetTop entry in the toolbar's menu buttons is how the toggle
        /// shows or hides the button; the constructor reads the switch state from that list.
        /// </summary>
        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }
            if (ShowInToolbarCheckbox.IsOn)
            {
                Values.ToolBar.AddMenuButton(ToolBarType.ToolbarMenuButtons.SetTop);
            }
            else
            {
                Values.ToolBar.RemoveMenuButton(ToolBarType.ToolbarMenuButtons.SetTop);
            }
        }

        /// <summary>
        /// Opens the settings window on the toolbar page, named through nameof(ToolBarView).
        /// </summary>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(ToolBarView));
        }

        private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow(nameof(LicenseView));
        }

        private void ResetTopBorderColor_OnClick(object sender, RoutedEventArgs e)
        {
            EnableHighLightModeIfNeeded();
            // Replaces the colour with a fixed default and then pushes it into the picker so that
            // the picker and the preview agree.
            Values.Features.SetTop.HighLightColor = new DataUnits.Color(255, 0, 0, 255);
            TopModeBorderColorPicker.SelectedColor =
              Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void SetTopDefaultBorderWidthSlider_OnValueChanged(object sender,
          RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
            {
                return;
            }
            EnableHighLightModeIfNeeded();
            // Rounded to two decimals before storing, e.g. a slider value of 3.14159 is stored and
            // shown as 3.14.
            Values.Features.SetTop.BorderThickness =
              Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
            UpdateDefaultSetTopBorderWidthSliderText();
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void UpdateDefaultSetTopBorderWidthSliderText()
        {
            SetTopDefaultBorderWidthSliderText.Text =
              $"{Values.Features.SetTop.BorderThickness}";
        }

        private void ResetTopBorderWidth_OnClick(object sender, RoutedEventArgs e)
        {
            EnableHighLightModeIfNeeded();
            Values.Features.SetTop.BorderThickness = 2.0d;
            // Moving the slider to a different value raises its ValueChanged handler, which
            // stores, refreshes and notifies as well.
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateSetTopPreviewImage();
            UpdateDefaultSetTopBorderWidthSliderText();
        }
    }
}
