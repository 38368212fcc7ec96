/*
 * Edits the settings for windows kept on top: highlighting on or off, border colour and width, the
 * SetTop hotkey and its toolbar button. Each handler writes to Values.Features.SetTop or related
 * settings and refreshes a gray sample rectangle through UpdateSetTopPreviewImage. Handlers that
 * change the highlight or border also call WindowManager so live border windows follow. Changing
 * the colour or width first switches highlighting on via EnableHighLightModeIfNeeded. The loaded
 * flag, set at the end of the constructor, keeps handlers from saving while the controls are being
 * filled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModernWpf.Controls;
using Unclassified.TxLib;
using WindowTop.DataUnits;
using WindowTop.Managers;
using WindowTop.Settings;
using Color = WindowTop.DataUnits.Color;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    /// <summary>
    /// Interaction logic for SetTopView.xaml
    /// </summary>
    public partial class SetTopView : System.Windows.Controls.Page
    {
        /// <summary>
        /// Guards handlers during construction: setting the slider value and the toggle states
        /// there raises change events that must not write back or notify WindowManager.
        /// </summary>
        private readonly bool loaded = false;
        private Window parentWindow;
        private Brush defaultHotKeyForeground;

        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        public SetTopView()
        {
            InitializeComponent();
            
            HighLightTopMostWinCheckbox.IsOn = Values.Features.SetTop.HighLight;
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateDefaultSetTopBorderWidthSliderText();
            UpdateSetTopPreviewImage();
            
            ShowInToolbarCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetTop);
            TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            
            HotKeySetTopEditControl.HotKey = Values.HotKeys.ActiveWinSetTop;
            
            loaded = true;
        }
        
        private void SetTopView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);
            // The ??= keeps the first captured brush, so a later Loaded while the field is red
            // does not record red as the default.
            defaultHotKeyForeground ??= HotKeySetTopEditControl.Foreground;
        }

        /// <summary>
        /// Rebuilds the sample border from the stored settings, not from the controls, so it shows
        /// exactly what was saved; it is collapsed while highlighting is off.
        /// </summary>
        private void UpdateSetTopPreviewImage()
        {
            BorderSimulator.Visibility = Values.Features.SetTop.HighLight ? Visibility.Visible : Visibility.Collapsed;
            BorderSimulator.BorderBrush = new SolidColorBrush(Values.Features.SetTop.HighLightColor.AsWindowsMediaColor());
            BorderSimulator.BorderThickness = new Thickness(Values.Features.SetTop.BorderThickness);
        }
        
        private void HighLightTopMostWinCheckbox_OnToggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            Values.Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
            // The notification flag is always the inverse of HighLight: turning the border off
            // turns hotkey toggle notifications on, and the reverse.
            Values.Features.SetTop.ShowToggledHotKeyNotification = !HighLightTopMostWinCheckbox.IsOn;
            UpdateSetTopPreviewImage();
            WindowManager.OnHighLightOptionUpdated();
        }

        private void HotKeySetTopEditControl_OnHotKeyChanged(object? sender, System.EventArgs e)
        {
            var hotKey = HotKeySetTopEditControl.HotKey;
            // Only a key that HotKeyManager reports free for the SetTop action is saved; otherwise
            // the stored key stays and the field turns red.
            if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.SetTop, hotKey))
            {
                HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
                Values.HotKeys.ActiveWinSetTop = hotKey;
                return;
            }

            HotKeySetTopEditControl.Foreground = Brushes.Red;
            App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
        }

        /// <summary>
        /// Acts only when highlighting is off; setting IsOn raises the Toggled handler, which also
        /// saves the notification flag, refreshes the preview and notifies WindowManager.
        /// </summary>
        private void EnableHighLightModeIfNeeded()
        {
            if (!HighLightTopMostWinCheckbox.IsOn)
            {
                HighLightTopMostWinCheckbox.IsOn = true;
                Values.Features.SetTop.HighLight = true;
            }
        }
        
        private void TopModeBorderColorPicker_OnColorChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            EnableHighLightModeIfNeeded();
            Values.Features.SetTop.HighLightColor = new Color(TopModeBorderColorPicker.SelectedColor, true);
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void RemoveSetTopHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeySetTopEditControl.HotKey = null;
            HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
            Values.HotKeys.ActiveWinSetTop = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, System.Windows.RoutedEventArgs e)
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

        private void ButtonBase_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ToolBarView");
        }
        
        private void ProVersionLabel_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }

        private void ResetTopBorderColor_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            EnableHighLightModeIfNeeded();
            // Restores a fixed default colour, then pushes it to the picker so the control matches
            // the stored value.
            Values.Features.SetTop.HighLightColor = new Color(255, 0, 0, 255);
            TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void SetTopDefaultBorderWidthSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
            {
                return;
            }

            EnableHighLightModeIfNeeded();
            // Rounds to two decimals before saving, e.g. a slider value of 3.14159 is stored as
            // 3.14; the XAML limits the slider to 1 through 10.
            Values.Features.SetTop.BorderThickness = Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
            UpdateDefaultSetTopBorderWidthSliderText();
            UpdateSetTopPreviewImage();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void UpdateDefaultSetTopBorderWidthSliderText()
        {
            // Shows the stored, already rounded thickness rather than the raw slider value.
            SetTopDefaultBorderWidthSliderText.Text = $"{Values.Features.SetTop.BorderThickness}";
        }

        private void ResetTopBorderWidth_OnClick(object sender, RoutedEventArgs e)
        {
            EnableHighLightModeIfNeeded();
            // Assigning the slider Value raises ValueChanged when it differs from 2, and that
            // handler refreshes the text and preview and calls
            // WindowManager.OnSetTopBorderSettingsChanged; when the slider already reads 2, no
            // event fires and the stored value was already 2.
            Values.Features.SetTop.BorderThickness = 2;
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateSetTopPreviewImage();
            UpdateDefaultSetTopBorderWidthSliderText();
        }
    }
}
