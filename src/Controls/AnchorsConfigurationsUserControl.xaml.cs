/*
 * Backs a settings page whose controls read and write the anchor options reached through
 * Settings.hff().Features.Anchor, and keeps a canvas of five sample anchors in step with them. The
 * constructor copies every stored value into its control while _isInitialized is still false, so
 * the change events those assignments raise return early instead of writing back. After that, each
 * handler stores the new value, refreshes the real anchors through WindowManager where it calls
 * it, and calls UpdateLivePreview to rebuild the samples. The samples can also be dragged and
 * hovered; that state lives in the drag and hover fields and is not written to the settings.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ColorPicker.Models;
using ColorPicker;
using ClickBehavior = WindowTop.Settings.AnchorSettings.ClickBehavior;
using Color = System.Windows.Media.Color;
using WindowTop;
using WindowTop.DataUnits;
using WindowTop.Anchor;
using WindowManagement;
using Dialogs2;
using DpiScaling;
using Unclassified.TxLib;

namespace Controls
{
    public partial class AnchorsConfigurationView : UserControl
    {
        /// <summary>
        /// Set to true only as the constructor's last step. Every change handler except the reset
        /// buttons returns while it is false, which keeps control setup from writing values back
        /// into the settings.
        /// </summary>
        private readonly bool _isInitialized;
        /// <summary>
        /// Point inside the dragged anchor where the left button went down. It stays null until the
        /// first press and is not cleared on release; _draggedAnchor is what ends a drag.
        /// </summary>
        private Point? _dragStartOffset;
        private AnchorItemControl _draggedAnchor, _hoveredAnchor;
        private bool _iconsLoaded;
        private System.Drawing.Icon _gameIcon, _folderIcon, _pictureIcon, _calculatorIcon;
        /// <summary>
        /// Opacity the hovered sample had before MouseEnter raised it to 1. MouseLeave restores it
        /// and resets this to 1.
        /// </summary>
        private double _opacityBeforeHover = 1;

        public AnchorsConfigurationView()
        {
            InitializeComponent();

            // Enum values other than ByColor and BySize fall to the default branch and show as
            // None.
            var method = Settings.hff().Features.Anchor.EmphasisMethod;
            switch (method)
            {
                case ClickBehavior.EmphasisMethodType.ByColor:
                    ByColor.IsSelected = true;
                    break;
                case ClickBehavior.EmphasisMethodType.BySize:
                    BySize.IsSelected = true;
                    break;
                default:
                    NoneEmphasis.IsSelected = true;
                    break;
            }
            // Shows the matching sub-section and selects its anchor count. The SelectionChanged
            // events this raises return early because _isInitialized is still false.
            UpdateEmphasisSection(); // Update the user interface.

            RegularColorPicker.SelectedColor = Settings.hff().Features.Anchor.RegularColor.AsWindowsMediaColor();

            AnchorShowWindowIcon.IsOn = Settings.hff().Features.Anchor.ShowWindowIcon;
            AnchorShowOnlyWindowIcon.IsOn = Settings.hff().Features.Anchor.ShowOnlyWindowIcon;
            AnchorShowTitleForDuplicateIcons.IsOn = Settings.hff().Features.Anchor.ShowTitleForDuplicateIcons;
            AnchorDynamicOpacity.IsOn = Settings.hff().Features.Anchor.DynamicOpacity;

            AnchorMinimumOpacityLevelSlider.Value = Settings.hff().Features.Anchor.MinimumOpacity;
            UpdateMinimumOpacityText();

            AnchorIconSizeSlider.Value = Settings.hff().Features.Anchor.IconSize;
            UpdateIconSizeTexts();

            AnchorFontSizeSlider.Value = Settings.hff().Features.Anchor.TextFontSize;
            UpdateFontSizeTexts();

            AnchorMaxWidthSlider.Value = Settings.hff().Features.Anchor.MaxWidth;
            UpdateMaxWidthTexts();

            AnchorMaxHeightSlider.Value = Settings.hff().Features.Anchor.MaxHighest;
            UpdateMaxHeightTexts();

            // The minimum-opacity slider only has an effect with dynamic opacity on, so it starts
            // disabled when that setting is off.
            if (!AnchorDynamicOpacity.IsOn)
            {
                AnchorMinimumOpacityLevelSlider.IsEnabled = AnchorMinimumOpacityLevelSliderText.IsEnabled = false;
            }

            // Collapses the left grid column of every sample anchor to zero width before the first
            // preview build.
            GameAnchor.GridLeftSide.Width = FolderAAnchor.GridLeftSide.Width = FolderBAnchor.GridLeftSide.Width = CalculatorAnchor.GridLeftSide.Width = PictureAnchor.GridLeftSide.Width = new GridLength(0);
            UpdateLivePreview();

            // Queued at ApplicationIdle, so the starting positions are applied only after the
            // constructor returns and the dispatcher has finished its pending higher-priority
            // work.
            this.Dispatcher.InvokeAsync(UpdateAnchorsPositions, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            _isInitialized = true;

        }

        /// <summary>
        /// UpdateLivePreview runs after almost every change, so the _iconsLoaded flag makes the
        /// four pack-resource icons load only on the first call and be reused afterwards.
        /// </summary>
        private void LoadExampleIcons()
        {
            if (_iconsLoaded) return;

            _gameIcon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/game.ico")).Stream);
            _calculatorIcon = new (Application.GetResourceStream(new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/calculator.ico")).Stream);
            _pictureIcon = new (Application.GetResourceStream(new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/picture.ico")).Stream);
            _folderIcon = new (Application.GetResourceStream(new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/folder.ico")).Stream);

            _iconsLoaded = true;

        }


        #region Live-Preview

        /// <summary>
        /// Emphasis indexes 0 to 4 go to FolderA, FolderB, Picture, Calculator and Game, so the two
        /// folders come first whenever one or more anchors are emphasised. Every call rebuilds all
        /// five samples from the current settings.
        /// </summary>
        private void UpdateLivePreview()
        {
            LoadExampleIcons();

            ConstructAnchor(CalculatorAnchor, "Calculator", 3, _calculatorIcon);
            ConstructAnchor(PictureAnchor, "My Picture", 2, _pictureIcon);
            ConstructAnchor(FolderAAnchor, "Folder A", 0, _folderIcon);
            ConstructAnchor(FolderBAnchor, "Folder B - This is a log title.. Very long title.. A very long title!", 1, _folderIcon);
            ConstructAnchor(GameAnchor, "A Game", 4, _gameIcon);

            // FolderA and FolderB are given the same _folderIcon. With the duplicate-title option
            // on they are shown hovered, so their titles appear in the preview. With it off, the
            // hover state is cleared.
            if (Settings.hff().Features.Anchor.ShowTitleForDuplicateIcons)
            {
                FolderAAnchor.SetHovered(true);
                FolderBAnchor.SetHovered(true);
                FolderAAnchor.BeginHoverAnimation();
                FolderBAnchor.BeginHoverAnimation();
            }
            else
            {
                FolderAAnchor.SetHovered(false);
                FolderBAnchor.SetHovered(false);
                FolderAAnchor.EndHoverAnimation(false);
                FolderBAnchor.EndHoverAnimation(false);
            }
        }

        /// <summary>
        /// Counts 1 to 5 select their own item. Any other value, such as 0 or 9, selects the
        /// six-anchor item.
        /// </summary>
        private void SelectAnchorsCount(int count)
        {
            switch (count)
            {
                case 1:
                    OneAnchors.IsSelected = true;
                    break;
                case 2:
                    TwoAnchors.IsSelected = true;
                    break;
                case 3:
                    ThreeAnchors.IsSelected = true;
                    break;
                case 4:
                    FourAnchors.IsSelected = true;
                    break;
                case 5:
                    FiveAnchors.IsSelected = true;
                    break;
                default:
                    SixAnchors.IsSelected = true;
                    break;
            }
        }

        private void ShowColorEmphasisSection()
        {
            EmphasisScaleSection.Visibility = Visibility.Collapsed;
            EmphasisColorSection.Visibility = Visibility.Visible;

            // Each emphasis method keeps its own AnchorsCount, so switching methods reloads the
            // count combobox from the chosen one.
            SelectAnchorsCount(Settings.hff().Features.Anchor.ColorEmphasis.AnchorsCount);
            HighLightColorPicker.SelectedColor = Settings.hff().Features.Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
        }

        private void ShowSizeEmphasisSection()
        {
            EmphasisScaleSection.Visibility = Visibility.Visible;
            EmphasisColorSection.Visibility = Visibility.Collapsed;
            SelectAnchorsCount(Settings.hff().Features.Anchor.SizeEmphasis.AnchorsCount);

            IconScaleSlider.Value = Settings.hff().Features.Anchor.SizeEmphasis.IconExtraScale;
            UpdateIconScaleText();
        }

        /// <summary>
        /// With None selected, the whole section is collapsed and the sub-sections are left
        /// untouched. If no item is selected at all, the section is shown without updating either
        /// sub-section.
        /// </summary>
        private void UpdateEmphasisSection()
        {
            if (NoneEmphasis.IsSelected)
            {
                EmphasisSection.Visibility = Visibility.Collapsed;
                return;
            }

            if (ByColor.IsSelected)
            {
                ShowColorEmphasisSection();
            }
            else if (BySize.IsSelected)
            {
                ShowSizeEmphasisSection();
            }

            EmphasisSection.Visibility = Visibility.Visible;
        }

        private void UpdateIconScaleText()
        {
            // Rounds to two decimals, so a slider value of 1.2345 reads "1.23x".
            IconScaleSliderText.Text = Math.Round(IconScaleSlider.Value, 2) + "x";
        }

        #endregion

        #region Events

        private void HighlightFirstAnchorsComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
                return;

            // Maps the selected item to a count from 1 to 6. The six-anchor item, or no selection
            // at all, gives 6.
            int count;
            if (OneAnchors.IsSelected)
                count = 1;
            else if (TwoAnchors.IsSelected)
                count = 2;
            else if (ThreeAnchors.IsSelected)
                count = 3;
            else if (FourAnchors.IsSelected)
                count = 4;
            else if (FiveAnchors.IsSelected)
                count = 5;
            else
                count = 6;

            // The count goes to ColorEmphasis only when ByColor is selected. In every other case,
            // None included, it goes to SizeEmphasis.
            if (ByColor.IsSelected)
                Settings.hff().Features.Anchor.ColorEmphasis.AnchorsCount = count;
            else
                Settings.hff().Features.Anchor.SizeEmphasis.AnchorsCount = count;

            UpdateLivePreview();
        }

        private void HighLightColorPickerColorChanged(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            // Real anchors are repositioned only when WindowManager reports anchors enabled. The
            // preview is rebuilt either way.
            Settings.hff().Features.Anchor.ColorEmphasis.HighlightColor = new(HighLightColorPicker.SelectedColor, true);
            if (WindowManager.IsAnchorEnabled())
                WindowManager.UpdateAnchorPositions();

            UpdateLivePreview();
        }

        private void RegularColorPickerColorChanged(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.RegularColor = new(RegularColorPicker.SelectedColor, true);

            UpdateLivePreview();
        }

        private void UpdateMinimumOpacityText()
        {
            // The slider runs from 0 to 1 and is shown as a whole percent; for example 0.35 reads
            // "35%".
            AnchorMinimumOpacityLevelSliderText.Text = $"{Math.Round(AnchorMinimumOpacityLevelSlider.Value * 100)}%";
        }

        private void AnchorDynamicOpacityToggled(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            // The setting write and the opacity reset happen together under the lock on the object
            // from AppHost.AppContext.cm4(), so other code taking the same lock does not run
            // between them.
            lock (AppHost.AppContext.cm4())
            {
                Settings.hff().Features.Anchor.DynamicOpacity = AnchorDynamicOpacity.IsOn;

                if (!AnchorDynamicOpacity.IsOn)
                {
                    WindowManager.ResetOpacityForAll();
                }
            }

            // Enables or disables the minimum-opacity slider and its label to match the toggle.
            AnchorMinimumOpacityLevelSlider.IsEnabled = AnchorMinimumOpacityLevelSliderText.IsEnabled = AnchorDynamicOpacity.IsOn;

            UpdateLivePreview();
        }

        private void AnchorMinimumOpacityLevelSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.MinimumOpacity = AnchorMinimumOpacityLevelSlider.Value;
            UpdateMinimumOpacityText();
            UpdateLivePreview();
        }

        private void ResetRegularColorButtonClick(object sender, RoutedEventArgs e)
        {
            // After W17 is called, the picker is reloaded from RegularColor. These reset handlers
            // have no _isInitialized check, so setting SelectedColor can raise ColorChanged, which
            // stores the picker's color again.
            Settings.hff().Features.Anchor.W17();
            RegularColorPicker.SelectedColor = Settings.hff().Features.Anchor.RegularColor.AsWindowsMediaColor();
            UpdateLivePreview();
        }

        private void ResetHighlightColorButtonClick(object sender, RoutedEventArgs e)
        {
            Settings.hff().Features.Anchor.ColorEmphasis.n1y();
            HighLightColorPicker.SelectedColor = Settings.hff().Features.Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
            UpdateLivePreview();
        }

        private void IconScaleSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            // Stores the value rounded to two decimals, so the stored value and the label always
            // agree.
            Settings.hff().Features.Anchor.SizeEmphasis.IconExtraScale = Math.Round(IconScaleSlider.Value, 2);
            UpdateIconScaleText();
            UpdateLivePreview();

            if (WindowManager.IsAnchorEnabled())
                WindowManager.UpdateAnchorPositions();

        }

        /// <summary>
        /// Async because it may wait for a dialog. ByColor cannot stay selected together with
        /// ShowOnlyWindowIcon: the user must either allow that option to be turned off or the
        /// method falls back to None.
        /// </summary>
        private async void EmphasisMethodComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
                return;
            
            YesNoDialog dialog = null;
            if (ByColor.IsSelected && Settings.hff().Features.Anchor.ShowOnlyWindowIcon)
            {
                dialog = new()
                {
                    Owner = Window.GetWindow(this),
                    Message =
                    {
                        Text = Tx.T("_USE_COLOR_EMPHASIS_ASK_DISABLE_SHOW_ONLY_ICON_")
                    }
                };

                await DpiScaler.ShowPopupAsync(dialog);
                if (!dialog.GetYesChosen())
                {
                    // Selecting None raises SelectionChanged again. That nested pass finds ByColor
                    // unselected and stores None, so this pass returns without saving anything.
                    NoneEmphasis.IsSelected = true;
                    return;
                }

                // The setting is assigned first and its value is then copied to the toggle. The
                // Toggled event this raises writes the same false again.
                AnchorShowOnlyWindowIcon.IsOn = Settings.hff().Features.Anchor.ShowOnlyWindowIcon = false;
                WindowManager.RefreshAnchorPositions();
            }

            if (ByColor.IsSelected)
            {
                Settings.hff().Features.Anchor.EmphasisMethod = ClickBehavior.EmphasisMethodType.ByColor;
            } else if (BySize.IsSelected)
            {
                Settings.hff().Features.Anchor.EmphasisMethod = ClickBehavior.EmphasisMethodType.BySize;
            } else
            {
                Settings.hff().Features.Anchor.EmphasisMethod = ClickBehavior.EmphasisMethodType.None;
            }
            
            UpdateEmphasisSection();
            UpdateLivePreview();
        }

        private void ResetIconScaleButtonClick(object sender, RoutedEventArgs e)
        {
            Settings.hff().Features.Anchor.SizeEmphasis.B1v();
            IconScaleSlider.Value = Settings.hff().Features.Anchor.SizeEmphasis.IconExtraScale;
            UpdateIconScaleText();
            UpdateLivePreview();
        }
        
        private void AnchorShowWindowIconToggled(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.ShowWindowIcon = AnchorShowWindowIcon.IsOn;
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }

        private void AnchorShowOnlyWindowIconToggled(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.ShowOnlyWindowIcon = AnchorShowOnlyWindowIcon.IsOn;
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }

        private void AnchorShowTitleForDuplicateIconsToggled(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.ShowTitleForDuplicateIcons = AnchorShowTitleForDuplicateIcons.IsOn;
            // Only the duplicate-icon titles of real anchors are refreshed here, not their
            // positions.
            WindowManager.UpdateDuplicateIconTitles();
            UpdateLivePreview();
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AnchorItemControl anchor = sender as AnchorItemControl;
            if (anchor == null)
                return;

            _draggedAnchor = anchor;
            _dragStartOffset = e.GetPosition(anchor);
            // Raises the grabbed sample above the others, which keep the default z-index of 0,
            // until the button is released.
            Panel.SetZIndex(anchor, 1);
        }
        private void Canvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Cleared before the sender check, so releasing over anything ends the drag.
            _draggedAnchor = null;

            AnchorItemControl anchor = sender as AnchorItemControl;
            if (anchor == null)
                return;

            Panel.SetZIndex(anchor, 0);
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragStartOffset == null || _draggedAnchor == null)
                return;

            AnchorItemControl anchor = sender as AnchorItemControl;
            if (anchor == null)
                return;

            // Ignores move events from any sample other than the one being dragged, for example
            // when the pointer passes over another anchor.
            if (_draggedAnchor != anchor)
                return;

            var newPosition = e.GetPosition(CanvasContainer);
            // Subtracts the grab offset so the grabbed point stays under the pointer. Grabbed at
            // (10,5) with the pointer at canvas (200,100), the anchor moves to (190,95).
            double x = newPosition.X - _dragStartOffset.Value.X;
            double y = newPosition.Y - _dragStartOffset.Value.Y;

            MoveAnchor(anchor, x, y);

            // Puts the title on the side given by IsScaledFromLeft each time the sample moves.
            if (anchor.IsScaledFromLeft())
                anchor.MoveTextToRight();
            else
                anchor.MoveTextToLeft();

        }

        /// <summary>
        /// Places the anchor by replacing its RenderTransform, so x and y are absolute canvas
        /// offsets, not deltas. Negative values are raised to 0. Unless ignoreBounds is set, x is
        /// limited so the icon plus 20 units fits in the canvas width; on the 400-wide canvas with
        /// a 30-wide icon, x = 380 becomes 350. y is limited by the anchor's full height.
        /// </summary>
        private void MoveAnchor(AnchorItemControl anchor, double x, double y, bool ignoreBounds = false)
        {
            if (x < 0)
                x = 0;

            if (y < 0)
                y = 0;

            if (!ignoreBounds)
            {
                if (x + anchor.IconContainer.ActualWidth + 20 > CanvasContainer.ActualWidth)
                {
                    x = CanvasContainer.ActualWidth - anchor.IconContainer.ActualWidth - 20;
                }

                if (y + anchor.ActualHeight > CanvasContainer.ActualHeight)
                {
                   y = CanvasContainer.ActualHeight - anchor.ActualHeight;
                }
            }
            
            anchor.RenderTransform = new TranslateTransform(x, y);

        }

        /// <summary>
        /// Static, so everything it needs comes from its arguments and the shared settings. The
        /// emphasis index ranks the sample: 0 is first and gets the most emphasis and opacity.
        /// </summary>
        private static void ConstructAnchor(AnchorItemControl anchor, string title, int emphasisIndex, System.Drawing.Icon icon = null)
        {
            anchor.IsSelected = true;
            anchor.SetWindowIcon(icon);
            anchor.UpdateAnchorLayout();
            anchor.SetAnchorText(title);
            anchor.UpdateEmphasis(emphasisIndex, true);

            if (Settings.hff().Features.Anchor.DynamicOpacity)
            {
                // The opacity falls in even steps from 1 at index 0 to the minimum at index 5.
                // With a minimum of 0.3, index 4 gives 0.2 × 0.7 + 0.3 = 0.44. The cap at 1 only
                // matters for a negative index or a minimum above 1.
                double opacity = ((5 - emphasisIndex) / 5.0) * (1 - Settings.hff().Features.Anchor.MinimumOpacity) + Settings.hff().Features.Anchor.MinimumOpacity;
                if (opacity > 1)
                    opacity = 1;
                anchor.Opacity = opacity;
            }
            else
            {
               anchor.Opacity = 1;
            }
        }

        private void AnchorIconSizeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            // The slider snaps to whole steps, so the int cast does not lose a fraction.
            Settings.hff().Features.Anchor.IconSize = (int)AnchorIconSizeSlider.Value;
            UpdateIconSizeTexts();
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }

        private void UpdateIconSizeTexts()
        {
            AnchorDefaultIconSizeSliderSliderDpText.Text = $"{(int)AnchorIconSizeSlider.Value}dp";
            // The percentage is relative to 30dp, so 30dp reads 100% and 45dp reads 150%.
            int percentage = (int)Math.Round(AnchorIconSizeSlider.Value / 30 * 100);
            AnchorDefaultIconSizeSliderPercentageText.Text = $"{percentage}%";
        }
        
        private void AnchorFontSizeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.TextFontSize = (int)AnchorFontSizeSlider.Value;
            UpdateFontSizeTexts();
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }

        private void UpdateFontSizeTexts()
        {
            AnchorDefaultFontSizeSliderSliderDpText.Text = $"{(int)AnchorFontSizeSlider.Value}dp";
            // The percentage is relative to 17dp, so 34dp reads 200%.
            int percentage = (int)Math.Round(AnchorFontSizeSlider.Value / 17 * 100);
            AnchorDefaultFontSizeSliderPercentageText.Text = $"{percentage}%";
        }

        private void AnchorMaxWidthSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            Settings.hff().Features.Anchor.MaxWidth = (int)AnchorMaxWidthSlider.Value;
            UpdateMaxWidthTexts();
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }

        private void UpdateMaxWidthTexts()
        {
            AnchorMaxWidthSliderSliderDpText.Text = $"{(int)AnchorMaxWidthSlider.Value}dp";
            // The percentage is relative to 157dp, so 400dp reads 400/157 × 100 ≈ 254.8, rounded
            // to 255%.
            int percentage = (int)Math.Round(AnchorMaxWidthSlider.Value / 157 * 100);
            AnchorMaxWidthSliderPercentageText.Text = $"{percentage}%";
        }

        private void AnchorMaxHeightSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized)
                return;

            // The height slider is stored in the setting named MaxHighest.
            Settings.hff().Features.Anchor.MaxHighest = (int)AnchorMaxHeightSlider.Value;
            UpdateMaxHeightTexts();
            WindowManager.RefreshAnchorPositions();
            UpdateLivePreview();
        }
        
        private void UpdateMaxHeightTexts()
        {
            AnchorMaxHeightSliderSliderDpText.Text = $"{(int)AnchorMaxHeightSlider.Value}dp";
            // The percentage is relative to 58dp, so 120dp reads 206.9, rounded to 207%.
            int percentage = (int)Math.Round(AnchorMaxHeightSlider.Value / 58 * 100);
            AnchorMaxHeightSliderPercentageText.Text = $"{percentage}%";
        }


        private void Canvas_OnMouseLeave(object sender, MouseEventArgs e)
        {
            _hoveredAnchor = sender as AnchorItemControl;
            if (_hoveredAnchor == null)
                return;

            // Restores the opacity saved on MouseEnter and resets the saved value to 1 for the
            // next hover.
            _hoveredAnchor.Opacity = _opacityBeforeHover;
            _opacityBeforeHover = 1;
            _hoveredAnchor = null;
        }

        private void Canvas_OnMouseEnter(object sender, MouseEventArgs e)
        {
            _hoveredAnchor = sender as AnchorItemControl;
            if (_hoveredAnchor == null)
                return;

            // Saves the current opacity so MouseLeave can restore it, then shows the hovered
            // sample fully opaque.
            _opacityBeforeHover = _hoveredAnchor.Opacity;
            _hoveredAnchor.Opacity = 1;
        }

        #endregion

        /// <summary>
        /// Sets fixed starting spots for the five samples. ignoreBounds skips the right and bottom
        /// limits, so these coordinates are used as given apart from the clamp at zero.
        /// </summary>
        private void UpdateAnchorsPositions()
        {
            MoveAnchor(GameAnchor, 60, 270, true);
            MoveAnchor(FolderAAnchor, 105, 130, true);
            MoveAnchor(FolderBAnchor, 225, 245, true);
            MoveAnchor(CalculatorAnchor, 10, 50, true);
            MoveAnchor(PictureAnchor, 300, 60, true);
        }
    }
}
