/*
 * Connects the controls of the features settings page to the shared `Values.Features` settings.
 * The constructor first disables the premium controls when the product is not activated. It then
 * copies every stored setting into its control while `loaded` is still false, so the change
 * handlers those assignments trigger return at once. After construction, each handler writes its
 * control's new state back into `Values.Features`; where the change must take effect on open
 * windows, it also calls a `WindowManager` notification. `Loaded` and `Unloaded` hook the hosting
 * `SettingsWindow`, whose activation closes the anchors configuration window.
 */
using static WindowTop.Settings;
using WindowTop.UI.Settings.Views.Windows.FeaturesView;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using WindowTop.Managers;
using static WindowTop.Settings.FeaturesType;
using Application = System.Windows.Application;

namespace WindowTop.UI.Settings.Views;

/// <summary>
/// FeaturesView.xaml 的交互逻辑
/// </summary>
public partial class FeaturesView
{
    private static readonly Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Stays false for the whole constructor and becomes true only on its last line. Every change
    /// handler that checks it ignores events raised while the constructor fills in the controls, so
    /// loading the page never writes settings back or notifies `WindowManager`.
    /// </summary>
    private readonly bool loaded = false; // 是否加载完成

    /// <summary>
    /// 边缘停靠的配置窗口
    /// </summary>
    private AnchorsConfigurationsWindow _anchorsConfigurationsWindow = null;

    /// <summary>
    /// True between the anchors configuration window's `Closing` and `Closed` events.
    /// `CurrentInstanceOnActivated` checks it so it does not call `Close` on a window that is
    /// already closing, which WPF rejects with an exception.
    /// </summary>
    private bool anchorColorConfigWinClosing = false;

    /// <summary>
    /// Set in `FeaturesView_OnLoaded`; it stays null until the page has loaded, and
    /// `ProVersionLabel_OnMouseDown` relies on it being set.
    /// </summary>
    private SettingsWindow settingsWindow;

    #region Visibility

    /// <summary>
    /// Bound by the `PRO` label style in the XAML. `Hidden` rather than `Collapsed` keeps the
    /// label's space, so the toggles next to it stay in the same place once the product is
    /// activated.
    /// </summary>
    public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

    #endregion

    public FeaturesView() {
        InitializeComponent();
        // 60000 ms keeps the algorithm tooltip open for one minute instead of the short default.
        ToolTipService.SetShowDuration(AutomoveAlgorithmStackpanel, 60000);
        if(!App.ActivationManager.IsActivated) {
            // One chained assignment sets every listed premium control to disabled. Later code
            // that enables controls, such as the title-bar and hover-preview handlers, cannot be
            // reached through these disabled toggles.
            EnableLivePreviewCheckbox.IsEnabled =
                ShowPreviewOnMouseHover.IsEnabled =
                    DarkModeAvoidInvertingImagesColors.IsEnabled =
                        ShrinkMouseHoverPreviewSizeLabel.IsEnabled =
                            ShrinkHoverPreviewSizeSlider.IsEnabled =
                                ShrinkHoverPreviewSizeSliderPercentageText.IsEnabled =
                                ShrinkDefaultSize.IsEnabled =
                                ShrinkDefaultSizeSlider.IsEnabled =
                                ShrinkEnableAutoPositionCheckbox.IsEnabled =
                                ShrinkDefaultSizeSliderPercentageText.IsEnabled =
                                ShrinkDefaultSizeSliderSliderDpText.IsEnabled =
                                ShrinkBoxSizeForPreviewLabel.IsEnabled =
                                ShrinkBoxSizeForPreviewSlider.IsEnabled =
                                ShrinkBoxSizeForPreviewSliderPercentageText.IsEnabled =
                                ShrinkBoxSizeForPreviewSliderDpText.IsEnabled =
                                EnableTitleBarCheckbox.IsEnabled =
                                AlwaysShowTitleBarCheckbox.IsEnabled =
                                EnableSmartDragCheckbox.IsEnabled =
                                KeepResizeRatioCheckbox.IsEnabled =
                                AutoDisableWhenWindowDark.IsEnabled =
                                GlassModeFilterImages.IsEnabled =
                                EnableMouseInteractCheckbox.IsEnabled =
                                DefaultOpacityLevelSlider.IsEnabled =
                                DefaultOpacityLevelSliderText.IsEnabled =
                                AnchorEnableByDefault.IsEnabled =
                                MaximumAnchorsAmountCombobox.IsEnabled =
                                AnchorPreferredLocationCombobox.IsEnabled =
                                AnchorAutoMoveAlgorithmCombobox.IsEnabled =
                                AnchorShowHoverPreview.IsEnabled =
                                AnchorAutoMove.IsEnabled =
                                AnchorsVisibleConfigurationsButton.IsEnabled =
                                    AnchorRightClickCombo.IsEnabled =
                                        AnchorMiddleClickCombo.IsEnabled = false;
        }

        #region SetTop

        // The setting assignments from here to the end of the constructor raise Toggled,
        // ValueChanged or SelectionChanged events; the handlers ignore them because `loaded` is
        // still false.
        HighLightTopMostWinCheckbox.IsOn = Values.Features.SetTop.HighLight;
        SetTopShowNotificationCheckbox.IsOn = Values.Features.SetTop.ShowToggledHotKeyNotification;

        #region 置顶窗口高亮颜色

        TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();

        #endregion

        #region 置顶窗口高亮边框宽度

        SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;

        // The text shows the stored `BorderThickness`, not the slider value, so a stored value
        // outside the slider's range is still shown as it is.
        UpdateDefaultSetTopBorderWidthSliderText();

        #endregion

        #endregion

        #region Shrink

        EnableSmartDragCheckbox.IsOn = Values.Features.Shrink.EnableSmartDrag;

        #region 默认窗口大小

        ShrinkDefaultSizeSlider.Value = Values.Features.Shrink.ShrinkDefaultSize;

        UpdateShrinkDefaultSizeSliderText();

        #endregion

        EnableLivePreviewCheckbox.IsOn = Values.Features.Shrink.EnableLivePreview;

        ShowPreviewOnMouseHover.IsOn = Values.Features.Shrink.ShowPreviewOnMouseHover;
        // This check only matters when the product is activated, because otherwise the toggle and
        // both sliders are already disabled. With hover preview off, the two preview-size sliders
        // are disabled to match what `ShowPreviewOnMouseHover_OnToggled` does later.
        if(ShowPreviewOnMouseHover.IsEnabled && !ShowPreviewOnMouseHover.IsOn) {
            ShrinkHoverPreviewSizeSlider.IsEnabled = false;
            ShrinkBoxSizeForPreviewSlider.IsEnabled = false;
        }

        ShrinkEnableAutoPositionCheckbox.IsOn = Values.Features.Shrink.AutoPosition;

        ShrinkHoverPreviewSizeSlider.Value = Values.Features.Shrink.ShrinkHoverPreviewSize;
        UpdateShrinkHoverPreviewSizeSliderText();

        ShrinkBoxSizeForPreviewSlider.Value = Values.Features.Shrink.MaximumSizeForHoverPreview;
        UpdateShrinkBoxSizeForPreviewSliderText();

        KeepResizeRatioCheckbox.IsOn = Values.Features.Shrink.KeepResizeRatio;

        EnableMouseInteractCheckbox.IsOn = Values.Features.Shrink.EnableMouseInteract;

        AlwaysShowTitleBarCheckbox.IsOn = Values.Features.Shrink.AlwaysShowTitleBar;

        EnableTitleBarCheckbox.IsOn = Values.Features.Shrink.ShowTitlebar;
        // With the title bar hidden, the always-show option has no effect, so its toggle is
        // disabled; `EnableTitleBarCheckbox_OnToggled` keeps the same pairing.
        if(EnableTitleBarCheckbox.IsOn == false)
            AlwaysShowTitleBarCheckbox.IsEnabled = false;

        #endregion

        #region DarkMode

        DarkModeAvoidInvertingImagesColors.IsOn = Values.Features.DarkMode.FilterImages;

        AutoDisableWhenWindowDark.IsOn = Values.Features.DarkMode.AutoDisable;

        DarkModeUseGpuAcceleration.IsOn = Values.Features.DarkMode.EnableGpuAcceleration;

        #endregion

        #region OpacityMode

        // The stored opacity is a byte from 0 to 255, and the slider works from 0 to 1. For
        // example, 204 / 255 = 0.8, which shows as 80%.
        DefaultOpacityLevelSlider.Value = (double)Values.Features.OpacityMode.OpacityLevel / Byte.MaxValue;
        UpdateDefaultOpacityLevelText();

        OpacityOnMouseAwayCheckbox.IsOn = Values.Features.OpacityMode.DisableWhenMouseAbove;

        OpacityShowHotKeyNotification.IsOn = Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification;

        #endregion

        #region 玻璃模式

        GlassModeFilterImages.IsOn = Values.Features.GlassMode.FilterImages;

        GlassModeUseGpuAcceleration.IsOn = Values.Features.GlassMode.EnableGpuAcceleration;

        #endregion

        #region 锚定

        AnchorEnableByDefault.IsOn = Values.Features.Anchor.Enabled;

        // Values 1 to 10 select the matching item. Every other value selects Unlimited, including
        // the 0 that `MaximumAnchorsAmountCombobox_OnSelectionChanged` stores for it.
        int anchorCount = Values.Features.Anchor.AnchorMaxCount;
        switch(anchorCount) {
            case 1:
                MaximumAnchorsAmountCombobox.SelectedItem = OneAnchors;
                break;
            case 2:
                MaximumAnchorsAmountCombobox.SelectedItem = TwoAnchors;
                break;
            case 3:
                MaximumAnchorsAmountCombobox.SelectedItem = ThreeAnchors;
                break;
            case 4:
                MaximumAnchorsAmountCombobox.SelectedItem = FourAnchors;
                break;
            case 5:
                MaximumAnchorsAmountCombobox.SelectedItem = FiveAnchors;
                break;
            case 6:
                MaximumAnchorsAmountCombobox.SelectedItem = SixAnchors;
                break;
            case 7:
                MaximumAnchorsAmountCombobox.SelectedItem = SevenAnchors;
                break;
            case 8:
                MaximumAnchorsAmountCombobox.SelectedItem = EightAnchors;
                break;
            case 9:
                MaximumAnchorsAmountCombobox.SelectedItem = NineAnchors;
                break;
            case 10:
                MaximumAnchorsAmountCombobox.SelectedItem = TenAnchors;
                break;
            default:
                MaximumAnchorsAmountCombobox.SelectedItem = UnlimitedAnchors;
                break;
        }

        // Adds the label of the algorithm that Auto resolves to onto the Auto item's label, for
        // example "Auto (UI Automation)". Any other value leaves the label unchanged.
        var anchorDefaultMoveAlgorithm = WindowManager.DefaultAutoMoveAlgorithmType;
        switch(anchorDefaultMoveAlgorithm) {
            case AnchorFeatureType.AutoMoveAlgorithmType.IUIABased:
                AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveIUIABasedItem.Content})";
                break;
            case AnchorFeatureType.AutoMoveAlgorithmType.CaptureBased:
                AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveCaptureBasedItem.Content})";
                break;
        }

        // When screen capture is not supported, the capture-based item is disabled so the user
        // cannot pick it from the list.
        if(!Managers.AutoMoveManager.GraphicsCaptureImpl.AutoMoveManagerGCImpl.IsSupportedOnSystem)
            AnchorAutoMoveCaptureBasedItem.IsEnabled = false;

        var autoMoveAlgorithmType = Values.Features.Anchor.AutoMoveAlgorithm;
        switch(autoMoveAlgorithmType) {
            case AnchorFeatureType.AutoMoveAlgorithmType.Auto:
                AnchorAutoMoveAutoItem.IsSelected = true;
                break;
            case AnchorFeatureType.AutoMoveAlgorithmType.IUIABased:
                AnchorAutoMoveIUIABasedItem.IsSelected = true;
                break;
            case AnchorFeatureType.AutoMoveAlgorithmType.CaptureBased:
                AnchorAutoMoveCaptureBasedItem.IsSelected = true;
                break;
        }

        var preferredLocation = Values.Features.Anchor.PreferredLocation;
        switch(preferredLocation) {
            // Any location other than Left or Right selects None.
            case Features.AutoMove.PreferredLocation.Left:
                AnchorLeftScreenItem.IsSelected = true;
                break;
            case Features.AutoMove.PreferredLocation.Right:
                AnchorRightScreenItem.IsSelected = true;
                break;
            default:
                AnchorNoneScreenItem.IsSelected = true;
                break;
        }

        var anchorRightClickOperationType = Values.Features.Anchor.RightClickOperation;
        // This switch has no default branch, so a stored value that matches none of these cases
        // leaves the combo box with no selection. The middle-click switch below works the same
        // way.
        switch(anchorRightClickOperationType) {
            case AnchorFeatureType.ClickOperationType.OpenMenu:
                AnchorRightClickOpenMenuItem.IsSelected = true;
                break;
            case AnchorFeatureType.ClickOperationType.MinimizeWindow:
                AnchorRightClickMinimizeWinItem.IsSelected = true;
                break;
            case AnchorFeatureType.ClickOperationType.CloseWindow:
                AnchorRightClickCloseWinItem.IsSelected = true;
                break;
        }

        var anchorMiddleClickOperationType = Values.Features.Anchor.MiddleClickOperation;
        switch(anchorMiddleClickOperationType) {
            case AnchorFeatureType.ClickOperationType.None:
                AnchorMiddleClickNoneItem.IsSelected = true;
                break;
            case AnchorFeatureType.ClickOperationType.MinimizeWindow:
                AnchorMiddleClickMinimizeWinItem.IsSelected = true;
                break;
            case AnchorFeatureType.ClickOperationType.CloseWindow:
                AnchorMiddleClickCloseWinItem.IsSelected = true;
                break;
        }

        AnchorShowHoverPreview.IsOn = Values.Features.Anchor.ShowPreviewOnMouseHover;

        AnchorAutoMove.IsOn = Values.Features.Anchor.EnableAutoMove;
        #endregion

        // Assigning a readonly field is allowed here because this is still the constructor. From
        // this point on, the handlers write changes through to the settings.
        loaded = true;
    }

    /// <summary>
    /// Finds the `SettingsWindow` that hosts this page and listens for its activation. `Unloaded`
    /// removes the same handler, so each load is matched by one unsubscribe.
    /// </summary>
    private void FeaturesView_OnLoaded(object sender, RoutedEventArgs e) {
        settingsWindow = SettingsWindow.GetFromDependencyObject(this);
        settingsWindow.Activated += CurrentInstanceOnActivated;
    }

    private void FeaturesView_OnUnloaded(object sender, RoutedEventArgs e) {
        // Returns early when the page unloads without having found a host window, since there is
        // no handler to remove.
        if(settingsWindow == null)
            return;
        settingsWindow.Activated -= CurrentInstanceOnActivated;
    }

    /// <summary>
    /// When the settings window becomes active again, the anchors configuration window is closed.
    /// Closing that owned window can itself reactivate the settings window while its `Closing`
    /// handler is running; the flag skips that case, and the window's own `Closed` handler clears
    /// the reference.
    /// </summary>
    private void CurrentInstanceOnActivated(Object sender, EventArgs e) {
        if(_anchorsConfigurationsWindow != null && !anchorColorConfigWinClosing) {
            _anchorsConfigurationsWindow?.Close();
            _anchorsConfigurationsWindow = null;
        }
    }

    #region SetTop

    private void HighLightTopMostWinCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
        WindowManager.OnHighLightOptionUpdated();
    }

    private void ResetTopBorderColor_OnClick(object sender, RoutedEventArgs e) {
        // Restores the fixed default color. Setting the picker afterwards raises `ColorChanged`,
        // whose handler stores the same color and notifies again.
        Values.Features.SetTop.HighLightColor = new DataUnits.Color(255, 0, 0, 255);
        TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
        WindowManager.OnSetTopBorderSettingsChanged();
    }

    private void TopModeBorderColorPicker_OnColorChanged(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        // The stored color is built from the picker's current color and refreshes the borders of
        // windows kept on top.
        Values.Features.SetTop.HighLightColor = new DataUnits.Color(TopModeBorderColorPicker.SelectedColor, true);
        WindowManager.OnSetTopBorderSettingsChanged();
    }

    private void SetTopShowNotificationCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.SetTop.ShowToggledHotKeyNotification = SetTopShowNotificationCheckbox.IsOn;
    }

    private void UpdateDefaultSetTopBorderWidthSliderText() {
        SetTopDefaultBorderWidthSliderText.Text =
            $"{Values.Features.SetTop.BorderThickness}";
    }

    private void SetTopDefaultBorderWidthSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if(!loaded) return;
        // The thickness is rounded to two decimals before it is stored and shown, for example
        // 3.14159 becomes 3.14. It is then applied to the borders of windows kept on top.
        Values.Features.SetTop.BorderThickness = Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
        UpdateDefaultSetTopBorderWidthSliderText();
        WindowManager.OnSetTopBorderSettingsChanged();
    }

    private void ResetTopBorderWidth_OnClick(object sender, RoutedEventArgs e) {
        Values.Features.SetTop.BorderThickness = 2;
        // Setting the slider raises `ValueChanged` when the value actually changes. That handler
        // stores the value and calls `OnSetTopBorderSettingsChanged`. If the slider is already at
        // 2, neither happens.
        SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
        UpdateDefaultSetTopBorderWidthSliderText();
    }

    #endregion

    #region Shrink

    private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
        // Passes true, as the title-bar, always-show and smart-drag handlers do. The
        // hover-preview, resize-ratio and mouse-interaction handlers pass false.
        WindowManager.OnShrinkSettingsChanged(true);
    }

    private void AlwaysShowTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.AlwaysShowTitleBar = AlwaysShowTitleBarCheckbox.IsOn;
        WindowManager.OnShrinkSettingsChanged(true);
    }

    private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
        // Keeps the always-show toggle usable only while the title bar is shown, matching the rule
        // applied in the constructor.
        AlwaysShowTitleBarCheckbox.IsEnabled = EnableTitleBarCheckbox.IsOn;
        WindowManager.OnShrinkSettingsChanged(true);
    }

    private void EnableAutoPositionCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.AutoPosition = ShrinkEnableAutoPositionCheckbox.IsOn;
        WindowManager.OnShrinkAutoPositionChanged();
    }

    private void ShowPreviewOnMouseHover_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHover.IsOn;
        // Both preview-size sliders follow the hover-preview toggle.
        ShrinkHoverPreviewSizeSlider.IsEnabled = ShrinkBoxSizeForPreviewSlider.IsEnabled = ShowPreviewOnMouseHover.IsOn;
        WindowManager.OnShrinkSettingsChanged(false);
    }

    private void KeepResizeRatioCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.KeepResizeRatio = KeepResizeRatioCheckbox.IsOn;
        WindowManager.OnShrinkSettingsChanged(false);
    }

    private void MouseInteractMode_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
        WindowManager.OnShrinkSettingsChanged(false);
    }

    private void EnableSmartDragCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Shrink.EnableSmartDrag = EnableSmartDragCheckbox.IsOn;
        // The tip is shown only when smart drag is being turned on and
        // `ShowMouseInteractTipDialog` is set.
        if(Values.Features.Shrink.EnableSmartDrag && Values.Features.Shrink.ShowMouseInteractTipDialog) {
            UI.Features.ShrinkBox.ShrinkPipTipDialog.ShowTip();
        }
        WindowManager.OnShrinkSettingsChanged(true);
    }

    /// <summary>
    /// The dp text shows the slider value truncated to an integer. The percentage is measured
    /// against 520, so the slider's range of 100 to 1040 shows as 19% to 200%; for example, 780
    /// shows as 150%.
    /// </summary>
    private void UpdateShrinkHoverPreviewSizeSliderText() {
        ShrinkHoverPreviewSizeSliderDpText.Text =
            $"{(Int32)ShrinkHoverPreviewSizeSlider.Value}dp";
        int percentage = (int)Math.Round(ShrinkHoverPreviewSizeSlider.Value / 520 * 100);
        ShrinkHoverPreviewSizeSliderPercentageText.Text =
            $"{percentage}%";
    }

    private void ShrinkHoverPreviewSizeSlider_OnValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e) {
        if(!loaded) return;
        // The label is updated before the truncated value is stored. No `WindowManager`
        // notification is sent, so other code reads the new size from the settings when it next
        // needs it.
        UpdateShrinkHoverPreviewSizeSliderText();
        Values.Features.Shrink.ShrinkHoverPreviewSize = (int)ShrinkHoverPreviewSizeSlider.Value;
    }

    #endregion

    #region DarkMode

    private void DarkModeAvoidInvertingImagesColors_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.DarkMode.FilterImages = DarkModeAvoidInvertingImagesColors.IsOn;
    }

    #endregion

    #region Shrink

    private void ShrinkBoxSizeForPreviewSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if(!loaded) return;
        UpdateShrinkBoxSizeForPreviewSliderText();
        Values.Features.Shrink.MaximumSizeForHoverPreview = (int)ShrinkBoxSizeForPreviewSlider.Value;
    }

    /// <summary>
    /// The percentage is measured against 120, so the slider's range of 40 to 240 shows as 33% to
    /// 200%; for example, 40 / 120 × 100 = 33.3, which rounds to 33.
    /// </summary>
    private void UpdateShrinkBoxSizeForPreviewSliderText() {
        ShrinkBoxSizeForPreviewSliderDpText.Text =
            $"{(Int32)ShrinkBoxSizeForPreviewSlider.Value}dp";
        int percentage = (int)Math.Round(ShrinkBoxSizeForPreviewSlider.Value / 120 * 100);
        ShrinkBoxSizeForPreviewSliderPercentageText.Text =
            $"{percentage}%";
    }

    #endregion

    #region DarkMode

    private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
    }

    private void DarkModeUseGpuAcceleration_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.DarkMode.EnableGpuAcceleration = DarkModeUseGpuAcceleration.IsOn;
    }

    #endregion

    #region 玻璃模式

    private void GlassModeFilterImages_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.GlassMode.FilterImages = GlassModeFilterImages.IsOn;
    }

    private void GlassModeUseGpuAcceleration_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.GlassMode.EnableGpuAcceleration = GlassModeUseGpuAcceleration.IsOn;
    }

    #endregion

    #region Shrink

    private void ShrinkDefaultSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if(!loaded) return;
        UpdateShrinkDefaultSizeSliderText();
        Values.Features.Shrink.ShrinkDefaultSize = (int)ShrinkDefaultSizeSlider.Value;
    }

    /// <summary>
    /// The percentage is measured against 105, so the slider's range of 40 to 400 shows as 38% to
    /// 381%; for example, 210 shows as 200%.
    /// </summary>
    private void UpdateShrinkDefaultSizeSliderText() {
        ShrinkDefaultSizeSliderSliderDpText.Text =
            $"{(Int32)ShrinkDefaultSizeSlider.Value}dp";
        int percentage = (int)Math.Round(ShrinkDefaultSizeSlider.Value / 105.0 * 100);
        ShrinkDefaultSizeSliderPercentageText.Text =
            $"{percentage}%";
    }

    #endregion

    #region OpacityMode

    private void UpdateDefaultOpacityLevelText() {
        // The slider's range of 0.1 to 1 shows as 10% to 100%.
        DefaultOpacityLevelSliderText.Text =
            $"{(int)Math.Round(DefaultOpacityLevelSlider.Value * 100)}%";
    }

    private void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if(!loaded) return;
        // The cast truncates. For example, 0.5 × 255 = 127.5 is stored as 127; reading it back
        // gives 127 / 255 ≈ 0.498, which still shows as 50%.
        Values.Features.OpacityMode.OpacityLevel = (Byte)(DefaultOpacityLevelSlider.Value * Byte.MaxValue);
        UpdateDefaultOpacityLevelText();
        WindowManager.OnDefaultOpacityChanged();
    }

    private void OpacityShowHotKeyNotification_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification = OpacityShowHotKeyNotification.IsOn;
    }

    #endregion

    #region 锚点

    #region General

    /// <summary>
    /// Turning anchors on or off takes effect at once through `WindowManager`. Enabling passes
    /// false, as `AnchorPreferredLocationCombobox_OnSelectionChanged` also does.
    /// </summary>
    private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
        if(Values.Features.Anchor.Enabled) {
            WindowManager.OnAnchorFeatureEnabled(false);
        }
        else {
            WindowManager.OnAnchorFeatureDisabled();
        }
    }

    private void MaximumAnchorsAmountCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(!loaded) return;
        // The new maximum is written while holding the lock on `WindowManager.Windows`, so it
        // cannot change in the middle of other code that holds the same lock. Unlimited is stored
        // as 0. If no item is selected, the stored count is left unchanged.
        lock(WindowManager.Windows)
        {
            if(UnlimitedAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 0;
            else if(OneAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 1;
            else if(TwoAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 2;
            else if(ThreeAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 3;
            else if(FourAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 4;
            else if(FiveAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 5;
            else if(SixAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 6;
            else if(SevenAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 7;
            else if(EightAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 8;
            else if(NineAnchors.IsSelected)
                Values.Features.Anchor.AnchorMaxCount = 9;
            else if(TenAnchors.IsSelected) Values.Features.Anchor.AnchorMaxCount = 10;
        }
    }

    private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
    }
    #endregion

    #region Visibility

    /// <summary>
    /// Moves the settings window to its license page. It uses the host window found in
    /// `FeaturesView_OnLoaded`.
    /// </summary>
    private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e) {
        settingsWindow.SelectPageItem("LicenseView");
    }

    #endregion

    #region AutoMove

    /// <summary>
    /// The setting is always stored, but the auto-move feature is started or stopped only while
    /// anchors are currently enabled. When anchors are off, the stored value is used the next time
    /// they are turned on.
    /// </summary>
    private void AnchorAutoMove_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;
        if(!WindowManager.IsAnchorsEnabled)
            return;
        if(Values.Features.Anchor.EnableAutoMove)
            WindowManager.OnAnchorAutoMoveEnabled();
        else
            WindowManager.OnAnchorAutoMoveDisabled();
    }

    private void AnchorPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(!loaded) return;
        if(AnchorNoneScreenItem.IsSelected)
            Values.Features.Anchor.PreferredLocation = Features.AutoMove.PreferredLocation.None;
        else if(AnchorLeftScreenItem.IsSelected)
            Values.Features.Anchor.PreferredLocation = Features.AutoMove.PreferredLocation.Left;
        else if(AnchorRightScreenItem.IsSelected)
            Values.Features.Anchor.PreferredLocation = Features.AutoMove.PreferredLocation.Right;

        // A new preferred location is applied by disabling the anchor feature and then enabling it
        // again, and only while anchors are active. The disable call must come first.
        if(!WindowManager.IsAnchorsEnabled)
            return;
        WindowManager.OnAnchorFeatureDisabled();
        WindowManager.OnAnchorFeatureEnabled(false);
    }

    private void AnchorAutoMoveAlgorithmCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(!loaded)
            return;
        if(AnchorAutoMoveAutoItem.IsSelected)
            Values.Features.Anchor.AutoMoveAlgorithm = AnchorFeatureType.AutoMoveAlgorithmType.Auto;
        else if(AnchorAutoMoveIUIABasedItem.IsSelected)
            Values.Features.Anchor.AutoMoveAlgorithm = AnchorFeatureType.AutoMoveAlgorithmType.IUIABased;
        else if(AnchorAutoMoveCaptureBasedItem.IsSelected)
            Values.Features.Anchor.AutoMoveAlgorithm = AnchorFeatureType.AutoMoveAlgorithmType.CaptureBased;
        // Unlike the location and auto-move handlers, this notifies `WindowManager` whether
        // anchors are enabled or not.
        WindowManager.OnAutoMoveAlgorithmChanged();
    }

    #endregion

    #region 锚点边框颜色

    /// <summary>
    /// Only one configuration window can be open at a time; a second click does nothing while the
    /// first is open. Setting `Owner` ties it to the settings window.
    /// </summary>
    private void AnchorsColorsConfigurationsButton_OnClick(object sender, RoutedEventArgs e) {
        if(_anchorsConfigurationsWindow != null)
            return;

        _anchorsConfigurationsWindow = new AnchorsConfigurationsWindow() { Owner = Window.GetWindow(this) };
        _anchorsConfigurationsWindow.Closing += ((o, args) => {
            anchorColorConfigWinClosing = true;
        });
        // Clearing the reference here lets the button open a new window next time, and it resets
        // the closing flag for the next window.
        _anchorsConfigurationsWindow.Closed += ((o, args) => {
            _anchorsConfigurationsWindow = null;
            anchorColorConfigWinClosing = false;
        });
        _anchorsConfigurationsWindow.Show();
    }

    #endregion

    #endregion

    #region OpacityMode

    private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e) {
        if(!loaded) return;
        Values.Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
        WindowManager.OnOpacityDisableWhenAboveChanged();
    }

    #endregion

    /// <summary>
    /// Only the setting is updated, with no `WindowManager` notification. If no item is selected,
    /// the stored operation keeps its previous value; the middle-click handler below behaves the
    /// same way.
    /// </summary>
    private void AnchorRightClick_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(!loaded) return;
        if(AnchorRightClickOpenMenuItem.IsSelected)
            Values.Features.Anchor.RightClickOperation = AnchorFeatureType.ClickOperationType.OpenMenu;
        else if(AnchorRightClickMinimizeWinItem.IsSelected)
            Values.Features.Anchor.RightClickOperation = AnchorFeatureType.ClickOperationType.MinimizeWindow;
        else if(AnchorRightClickCloseWinItem.IsSelected)
            Values.Features.Anchor.RightClickOperation = AnchorFeatureType.ClickOperationType.CloseWindow;
    }

    private void AnchorMiddleClick_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(!loaded) return;
        if(AnchorMiddleClickNoneItem.IsSelected)
            Values.Features.Anchor.MiddleClickOperation = AnchorFeatureType.ClickOperationType.None;
        else if(AnchorMiddleClickMinimizeWinItem.IsSelected)
            Values.Features.Anchor.MiddleClickOperation = AnchorFeatureType.ClickOperationType.MinimizeWindow;
        else if(AnchorMiddleClickCloseWinItem.IsSelected)
            Values.Features.Anchor.MiddleClickOperation = AnchorFeatureType.ClickOperationType.CloseWindow;
    }
}
