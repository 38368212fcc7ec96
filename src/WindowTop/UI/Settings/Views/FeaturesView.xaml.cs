/*
 * Code-behind for a WPF settings page that connects feature toggles, sliders and combo boxes to
 * the shared Values.Features settings. The constructor first disables pro-only controls when the
 * app is not activated, then copies each stored setting into its control, and only at the end sets
 * loaded. Most change handlers return early until loaded is set, so the constructor's own
 * assignments are not written back or announced. After that, each handler writes the control's
 * value into Values.Features and, for some settings, calls a WindowManager notification so that
 * affected windows apply the change. Loaded and Unloaded subscribe to the hosting settings
 * window's Activated event, which is used to close the anchors configuration window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModernWpf.Controls;
using NLog;
using WindowTop.Command.Utils;
using WindowTop.Managers;
using WindowTop.Settings;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Features.ShrinkBox;
using WindowTop.UI.Settings.Views.Windows.FeaturesView;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for FeaturesView.xaml
    /// </summary>
    public partial class FeaturesView
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Readonly flag that is set only as the constructor's last step. Control events raised
        /// while the constructor assigns initial values see false, and the handlers skip them.
        /// </summary>
        private readonly bool loaded;
        /// <summary>
        /// The open anchors configuration window, or null. The click handler refuses to open a
        /// second one while this is set, and the window's Closed handler clears it.
        /// </summary>
        private AnchorsConfigurationsWindow _anchorsConfigurationsWindow;
        /// <summary>
        /// True from the configuration window's Closing event until its Closed event. During that
        /// span the Activated handler leaves the window alone instead of closing it a second time.
        /// </summary>
        private bool anchorColorConfigWinClosing;
        /// <summary>
        /// The settings window that hosts this view. It is assigned in the Loaded handler, so it is
        /// null until the view has loaded.
        /// </summary>
        private SettingsWindow settingsWindow;

        /// <summary>
        /// Hidden rather than Collapsed when activated, so the pro marker keeps its layout space.
        /// The activation state is read on every get.
        /// </summary>
        public Visibility ProVersionMarkerVisibility =>
            App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

        /// <summary>
        /// Order matters. InitializeComponent creates the named controls, pro gating runs before
        /// any values are loaded, and loaded is set last so that no handler acts on initialization.
        /// </summary>
        public FeaturesView()
        {
            InitializeComponent();

            //Update pro features ui
            if (!App.ActivationManager.IsActivated)
            {
                // Pro-only controls are disabled when the app is not activated. Nothing later in
                // the constructor sets IsEnabled back to true, so this gating survives the
                // dependency checks below.
                EnableLivePreviewCheckbox.IsEnabled = false;
                ShowPreviewOnMouseHover.IsEnabled = false;
                DarkModeAvoidInvertingImagesColors.IsEnabled = false;

                ShrinkMouseHoverPreviewSizeLabel.IsEnabled = false;
                ShrinkHoverPreviewSizeSlider.IsEnabled = false;
                ShrinkHoverPreviewSizeSliderPercentageText.IsEnabled = false;

                ShrinkDefaultSize.IsEnabled = false;
                ShrinkDefaultSizeSlider.IsEnabled = false;
                ShrinkEnableAutoPositionCheckbox.IsEnabled = false;
                ShrinkDefaultSizeSliderPercentageText.IsEnabled = false;
                ShrinkDefaultSizeSliderSliderDpText.IsEnabled = false;

                ShrinkBoxSizeForPreviewLabel.IsEnabled = false;
                ShrinkBoxSizeForPreviewSlider.IsEnabled = false;
                ShrinkBoxSizeForPreviewSliderPercentageText.IsEnabled = false;
                ShrinkBoxSizeForPreviewSliderDpText.IsEnabled = false;

                EnableTitleBarCheckbox.IsEnabled = false;

                AlwaysShowTitleBarCheckbox.IsEnabled = false;
                EnableSmartDragCheckbox.IsEnabled = false;
                KeepResizeRatioCheckbox.IsEnabled = false;

                AutoDisableWhenWindowDark.IsEnabled = false;
                GlassModeFilterImages.IsEnabled = false;
                EnableMouseInteractCheckbox.IsEnabled = false;

                DefaultOpacityLevelSlider.IsEnabled = false;
                DefaultOpacityLevelSliderText.IsEnabled = false;

                AnchorEnableByDefault.IsEnabled = false;
                MaximumAnchorsAmountCombobox.IsEnabled = false;
                AnchorPreferredLocationCombobox.IsEnabled = false;
                AnchorShowHoverPreview.IsEnabled = false;
                AnchorAutoMove.IsEnabled = false;
                AnchorsVisibleConfigurationsButton.IsEnabled = false;
            }

            //Set top mode
            HighLightTopMostWinCheckbox.IsOn = Values.Features.SetTop.HighLight;

            SetTopShowNotificationCheckbox.IsOn = Values.Features.SetTop.ShowToggledHotKeyNotification;
            // The stored highlight color is converted to a WPF media color, which is the type the
            // picker uses.
            TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();

            // The slider is set first, and then the label is refreshed. The label reads the stored
            // thickness, not the slider.
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateDefaultSetTopBorderWidthSliderText();

            //Shrink mode
            EnableSmartDragCheckbox.IsOn = Values.Features.Shrink.EnableSmartDrag;

            ShrinkDefaultSizeSlider.Value = Values.Features.Shrink.ShrinkDefaultSize;
            UpdateShrinkDefaultSizeSliderText();

            EnableLivePreviewCheckbox.IsOn = Values.Features.Shrink.EnableLivePreview;

            ShowPreviewOnMouseHover.IsOn = Values.Features.Shrink.ShowPreviewOnMouseHover;
            // The IsEnabled check leaves the pro gating in charge when the app is not activated.
            // When activated and hover preview is off, the two preview size sliders start disabled
            // because they only apply with hover preview.
            if (ShowPreviewOnMouseHover.IsEnabled && !ShowPreviewOnMouseHover.IsOn)
            {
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
            AlwaysShowTitleBarCheckbox.IsOn =
                Values.Features.Shrink.AlwaysShowTitleBar;
            EnableTitleBarCheckbox.IsOn = Values.Features.Shrink.ShowTitlebar;
            // Always showing the title bar only makes sense when the title bar is shown. The
            // toggle starts disabled when the title bar is off, although its stored value is still
            // loaded.
            if (!EnableTitleBarCheckbox.IsOn)
                AlwaysShowTitleBarCheckbox.IsEnabled = false;

            //Dark mode
            DarkModeAvoidInvertingImagesColors.IsOn = Values.Features.DarkMode.FilterImages;
            AutoDisableWhenWindowDark.IsOn = Values.Features.DarkMode.AutoDisable;
            DarkModeUseGpuAcceleration.IsOn = Values.Features.DarkMode.EnableGpuAcceleration;

            //Opacity mode
            DefaultOpacityLevelSlider.Value = (double)Values.Features.OpacityMode.OpacityLevel / 255D;
            UpdateDefaultOpacityLevelText();
            OpacityOnMouseAwayCheckbox.IsOn = Values.Features.OpacityMode.DisableWhenMouseAbove;
            OpacityShowHotKeyNotification.IsOn = Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification;

            //Glass mode
            GlassModeFilterImages.IsOn = Values.Features.GlassMode.FilterImages;
            GlassModeUseGpuAcceleration.IsOn = Values.Features.GlassMode.EnableGpuAcceleration;

            //Anchor mode
            AnchorEnableByDefault.IsOn = Values.Features.Anchor.Enabled;
            // Counts 1 to 10 map to their own items. Any other value, including 0, which the
            // selection handler stores for the Unlimited item, selects UnlimitedAnchors.
            switch (Values.Features.Anchor.AnchorMaxCount)
            {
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

            // Left and Right select their items. PreferredLocation.None or any other value selects
            // the None item.
            switch (Values.Features.Anchor.PreferredLocation)
            {
                case PreferredLocation.Left:
                    AnchorLeftScreenItem.IsSelected = true;
                    break;
                case PreferredLocation.Right:
                    AnchorRightScreenItem.IsSelected = true;
                    break;
                default:
                    AnchorNoneScreenItem.IsSelected = true;
                    break;
            }

            AnchorShowHoverPreview.IsOn = Values.Features.Anchor.ShowPreviewOnMouseHover;
            AnchorAutoMove.IsOn = Values.Features.Anchor.EnableAutoMove;

            //Ready
            loaded = true;
        }

        private void FeaturesView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The hosting window is looked up here rather than in the constructor, because the
            // view is attached to a window only once it has loaded.
            settingsWindow = SettingsWindow.GetFromDependencyObject(this);
            settingsWindow.Activated += CurrentInstanceOnActivated;
        }

        private void FeaturesView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded can run when Loaded never assigned the window. In that case there is
            // nothing to unsubscribe.
            if (settingsWindow == null)
                return;
            settingsWindow.Activated -= CurrentInstanceOnActivated;
        }

        /// <summary>
        /// When the settings window becomes active again, an open anchors configuration window is
        /// closed. The exception is while that window is already in its Closing phase, which the
        /// anchorColorConfigWinClosing flag tracks.
        /// </summary>
        private void CurrentInstanceOnActivated(object sender, EventArgs e)
        {
            if (_anchorsConfigurationsWindow != null && !anchorColorConfigWinClosing)
            {
                _anchorsConfigurationsWindow?.Close();
                _anchorsConfigurationsWindow = null;
            }
        }

        #region Set Top Mode

        private void HighLightTopMostWinCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            // The setting is stored before WindowManager is notified, so the notification sees the
            // new value.
            Values.Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
            WindowManager.OnHighLightOptionUpdated();
        }

        private void ResetTopBorderColor_OnClick(object sender, RoutedEventArgs e)
        {
            // Resets to a fixed default color, then pushes it into the picker so the picker
            // matches the stored value.
            Values.Features.SetTop.HighLightColor = new DataUnits.Color(255, 0, 0, 255);
            TopModeBorderColorPicker.SelectedColor = Values.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void TopModeBorderColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.SetTop.HighLightColor =
                new DataUnits.Color(TopModeBorderColorPicker.SelectedColor, true);
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void SetTopShowNotificationCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.SetTop.ShowToggledHotKeyNotification = SetTopShowNotificationCheckbox.IsOn;
        }

        private void UpdateDefaultSetTopBorderWidthSliderText()
        {
            // Shows the stored, rounded thickness rather than the raw slider value. For example, a
            // slider value of 2.3456 is displayed as 2.35.
            SetTopDefaultBorderWidthSliderText.Text = $"{Values.Features.SetTop.BorderThickness}";
        }

        private void SetTopDefaultBorderWidthSlider_OnValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
                return;
            // The value is rounded to two decimals before storing, which keeps the stored value
            // and the label short.
            Values.Features.SetTop.BorderThickness = Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
            UpdateDefaultSetTopBorderWidthSliderText();
            WindowManager.OnSetTopBorderSettingsChanged();
        }

        private void ResetTopBorderWidth_OnClick(object sender, RoutedEventArgs e)
        {
            // This handler does not notify WindowManager itself. The notification comes from the
            // slider's ValueChanged handler, which WPF raises only when the slider value actually
            // changes.
            Values.Features.SetTop.BorderThickness = 2D;
            SetTopDefaultBorderWidthSlider.Value = Values.Features.SetTop.BorderThickness;
            UpdateDefaultSetTopBorderWidthSliderText();
        }

        #endregion

        #region Shrink Mode

        private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void AlwaysShowTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.AlwaysShowTitleBar = AlwaysShowTitleBarCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            // The always-show toggle is enabled only while the title bar is enabled. Its stored
            // setting is left unchanged.
            AlwaysShowTitleBarCheckbox.IsEnabled = EnableTitleBarCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void EnableAutoPositionCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.AutoPosition = ShrinkEnableAutoPositionCheckbox.IsOn;
            WindowManager.OnShrinkAutoPositionChanged();
        }

        private void ShowPreviewOnMouseHover_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;

            Values.Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHover.IsOn;
            // The chained assignment enables or disables both preview size sliders together with
            // the hover preview toggle.
            ShrinkHoverPreviewSizeSlider.IsEnabled = ShrinkBoxSizeForPreviewSlider.IsEnabled =
                ShowPreviewOnMouseHover.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void KeepResizeRatioCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.KeepResizeRatio = KeepResizeRatioCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void MouseInteractMode_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            WindowManager.OnShrinkSettingsChanged(false);
        }

        private void EnableSmartDragCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Shrink.EnableSmartDrag = EnableSmartDragCheckbox.IsOn;

            // The tip is shown only when smart drag is being turned on and the
            // ShowMouseInteractTipDialog setting is true.
            if (Values.Features.Shrink.EnableSmartDrag && Values.Features.Shrink.ShowMouseInteractTipDialog)
                ShrinkPipTipDialog.ShowTip();

            WindowManager.OnShrinkSettingsChanged(true);
        }

        private void UpdateShrinkHoverPreviewSizeSliderText()
        {
            // The dp label truncates the value, while the percentage is rounded against a 520
            // reference. For example, 260 gives "260dp" and "50%".
            ShrinkHoverPreviewSizeSliderDpText.Text = $"{(int)ShrinkHoverPreviewSizeSlider.Value}dp";
            var percentage = (int)Math.Round(ShrinkHoverPreviewSizeSlider.Value / 520 * 100);
            ShrinkHoverPreviewSizeSliderPercentageText.Text = $"{percentage}%";
        }

        private void ShrinkHoverPreviewSizeSlider_OnValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
                return;
            UpdateShrinkHoverPreviewSizeSliderText();
            // The label is refreshed first, and the value is then stored truncated to an int.
            Values.Features.Shrink.ShrinkHoverPreviewSize = (int)ShrinkHoverPreviewSizeSlider.Value;
        }

        private void DarkModeAvoidInvertingImagesColors_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.DarkMode.FilterImages = DarkModeAvoidInvertingImagesColors.IsOn;
        }

        private void ShrinkBoxSizeForPreviewSlider_OnValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
                return;
            UpdateShrinkBoxSizeForPreviewSliderText();
            // Stored truncated to an int, in the same way as the other size sliders.
            Values.Features.Shrink.MaximumSizeForHoverPreview = (int)ShrinkBoxSizeForPreviewSlider.Value;
        }

        private void UpdateShrinkBoxSizeForPreviewSliderText()
        {
            ShrinkBoxSizeForPreviewSliderDpText.Text = $"{(int)ShrinkBoxSizeForPreviewSlider.Value}dp";
            // The percentage is relative to 120. For example, a value of 90 shows "90dp" and
            // "75%".
            var percentage = (int)Math.Round(ShrinkBoxSizeForPreviewSlider.Value / 120 * 100);
            ShrinkBoxSizeForPreviewSliderPercentageText.Text = $"{percentage}%";
        }

        #endregion

        #region Dark Mode

        private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
        }

        private void DarkModeUseGpuAcceleration_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.DarkMode.EnableGpuAcceleration = DarkModeUseGpuAcceleration.IsOn;
        }

        #endregion

        #region Glass Mode

        private void GlassModeFilterImages_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.GlassMode.FilterImages = GlassModeFilterImages.IsOn;
        }

        private void GlassModeUseGpuAcceleration_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.GlassMode.EnableGpuAcceleration = GlassModeUseGpuAcceleration.IsOn;
        }

        private void ShrinkDefaultSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
                return;
            UpdateShrinkDefaultSizeSliderText();
            // The label is updated before the truncated int value is stored.
            Values.Features.Shrink.ShrinkDefaultSize = (int)ShrinkDefaultSizeSlider.Value;
        }

        private void UpdateShrinkDefaultSizeSliderText()
        {
            ShrinkDefaultSizeSliderSliderDpText.Text = $"{(int)ShrinkDefaultSizeSlider.Value}dp";
            // The percentage is relative to 105. For example, a value of 84 shows "84dp" and
            // "80%".
            var percentage = (int)Math.Round(ShrinkDefaultSizeSlider.Value / 105 * 100);
            ShrinkDefaultSizeSliderPercentageText.Text = $"{percentage}%";
        }

        #endregion

        #region Opacity mode

        private void UpdateDefaultOpacityLevelText()
        {
            // The slider's 0 to 1 value is shown as a rounded percentage. For example, 0.8 shows
            // "80%".
            DefaultOpacityLevelSliderText.Text =
                $"{(int)Math.Round(DefaultOpacityLevelSlider.Value * 100)}%";
        }

        private void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!loaded)
                return;
            // The byte cast truncates. A slider value of 0.5 gives 127.5, which is stored as 127,
            // and on the next load 127 / 255 ≈ 0.498 still displays "50%".
            Values.Features.OpacityMode.OpacityLevel = (byte)(DefaultOpacityLevelSlider.Value * 255D);
            UpdateDefaultOpacityLevelText();
            WindowManager.OnDefaultOpacityChanged();
        }

        private void OpacityShowHotKeyNotification_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification =
                OpacityShowHotKeyNotification.IsOn;
        }

        #endregion

        #region Anchor Mode

        private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            // The feature is switched on or off in WindowManager immediately, not only stored as a
            // default.
            Values.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
            if (Values.Features.Anchor.Enabled)
                WindowManager.OnAnchorFeatureEnabled();
            else
                WindowManager.OnAnchorFeatureDisabled();
        }

        private void MaximumAnchorsAmountCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded)
                return;
            // The count is written while holding the lock on WindowManager.Windows, so the write
            // is serialized with other code that locks the same collection. The Unlimited item
            // stores 0. If no item is selected, the stored count is left unchanged.
            lock (WindowManager.Windows)
            {
                if (UnlimitedAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 0;
                else if (OneAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 1;
                else if (TwoAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 2;
                else if (ThreeAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 3;
                else if (FourAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 4;
                else if (FiveAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 5;
                else if (SixAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 6;
                else if (SevenAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 7;
                else if (EightAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 8;
                else if (NineAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 9;
                else if (TenAnchors.IsSelected)
                    Values.Features.Anchor.AnchorMaxCount = 10;
            }
        }

        private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
        }

        /// <summary>
        /// Switches the settings window to the license page. This uses settingsWindow, which is
        /// assigned when the view loads.
        /// </summary>
        private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            settingsWindow.SelectPageItem("LicenseView");
        }

        private void AnchorAutoMove_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
                return;
            Values.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;
            // The setting is always stored, but WindowManager is told about the auto-move change
            // only while anchors are currently enabled.
            if (WindowManager.IsAnchorsEnabled)
                if (Values.Features.Anchor.EnableAutoMove)
                    WindowManager.OnAnchorAutoMoveEnabled();
                else
                    WindowManager.OnAnchorAutoMoveDisabled();
        }

        private void AnchorPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded)
                return;
            // If none of the three items is selected, the stored location is left as it was.
            if (AnchorNoneScreenItem.IsSelected)
                Values.Features.Anchor.PreferredLocation = PreferredLocation.None;
            else if (AnchorLeftScreenItem.IsSelected)
                Values.Features.Anchor.PreferredLocation = PreferredLocation.Left;
            else if (AnchorRightScreenItem.IsSelected)
                Values.Features.Anchor.PreferredLocation = PreferredLocation.Right;

            if (!WindowManager.IsAnchorsEnabled)
                return;
            // Disabling and then re-enabling the anchor feature makes WindowManager rebuild the
            // anchors using the new preferred location. This happens only when anchors are already
            // enabled.
            WindowManager.OnAnchorFeatureDisabled();
            WindowManager.OnAnchorFeatureEnabled();
        }

        private void AnchorsColorsConfigurationsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only one configuration window at a time. A second click while one is open does
            // nothing.
            if (_anchorsConfigurationsWindow != null)
                return;

            // The hosting window is set as Owner, so the configuration window is tied to the
            // settings window.
            _anchorsConfigurationsWindow = new AnchorsConfigurationsWindow
            {
                Owner = Window.GetWindow(this)
            };
            // Marks the closing phase so the Activated handler, which can run while the window
            // closes, does not call Close again.
            _anchorsConfigurationsWindow.Closing += (o, args) => { anchorColorConfigWinClosing = true; };
            // Clears the reference and the flag once the window has closed, which lets the button
            // open a new window.
            _anchorsConfigurationsWindow.Closed += (o, args) =>
            {
                _anchorsConfigurationsWindow = null;
                anchorColorConfigWinClosing = false;
            };
            _anchorsConfigurationsWindow.Show();
        }
        #endregion

        private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            // Unlike most other handlers, this one has no loaded check. It stores the value and
            // notifies WindowManager on every Toggled event it receives.
            Values.Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
            WindowManager.OnOpacityDisableWhenAboveChanged();
        }
    }
}
