/*
 * Settings page for the anchor feature: it edits the anchor options in the global settings and
 * shows a live preview of five sample anchors on a canvas, where they can be dragged. The
 * constructor copies every setting into its control and sets loaded only at the end. After that,
 * each change handler writes one setting, tells WindowManager for some of them, and calls
 * DrawAnchorsPreview to rebuild every sample from the current settings. The emphasis method picks
 * which sub-section is visible and which count field the anchor-count combobox edits. The drag
 * handlers share clickPosition and currentClickedAnchor, and the hover handlers share the saved
 * opacity.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ColorPicker;
using Unclassified.TxLib;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Features.Anchor;
using Color = WindowTop.DataUnits.Color;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace WindowTop.UI.Settings.Views.Windows.FeaturesView;

///  <summary>
/// Interaction logic for AnchorsConfigurationsUserControl.xaml
/// </summary>
public partial class AnchorsConfigurationsUserControl : UserControl
{
    /// <summary>
    /// Opacity the hovered preview anchor had before it was forced to 1; restored on mouse leave
    /// and then set back to 1.
    /// </summary>
    private double currentAnchorOrgOpacity = 1;
    /// <summary>
    /// Stays false until the constructor's last statement, so every handler that checks it returns
    /// early while the constructor fills in the controls and writes nothing back to settings.
    /// </summary>
    private readonly bool loaded;
    /// <summary>
    /// Pointer position inside the pressed anchor, recorded on mouse down; subtracting it from the
    /// canvas pointer position keeps the grab point under the cursor while dragging.
    /// </summary>
    private Point? clickPosition;
    /// <summary>
    /// Anchor under a left-button press; cleared on button up, and moves are applied only to this
    /// anchor.
    /// </summary>
    private AnchorItemControl? currentClickedAnchor;
    private AnchorItemControl? currentHoverAnchor;
    /// <summary>
    /// Set once the four sample icons are read, so later preview redraws reuse them.
    /// </summary>
    private bool iconsLoaded;

    private Icon? gameIcon, folderIcon, pictureIcon, calculatorIcon;
    private const int anchorsTotalCount = 5;
    /// <summary>
    /// Reads the live settings object on every access, so assignments through it change the global
    /// settings directly.
    /// </summary>
    private static FeaturesType.AnchorFeatureType Anchor => WindowTop.Settings.Values.Features.Anchor;

    public AnchorsConfigurationsUserControl() 
    {
        InitializeComponent();
        // Emphasis selection must be set before DrawEmphasisSection, which decides what to show
        // from these IsSelected flags; any unknown method falls through to None.
        switch (Anchor.EmphasisMethod)
        {
            case FeaturesType.AnchorFeatureType.EmphasisMethodType.ByColor:
                ByColor.IsSelected = true;
                break;
            
            case FeaturesType.AnchorFeatureType.EmphasisMethodType.BySize:
                BySize.IsSelected = true;
                break;
            
            default:
            case FeaturesType.AnchorFeatureType.EmphasisMethodType.None:
                NoneEmphasis.IsSelected = true;
                break;
        }
        DrawEmphasisSection();
    
        RegularColorPicker.SelectedColor = Anchor.RegularColor.AsWindowsMediaColor();
        
        AnchorShowWindowIcon.IsOn = Anchor.ShowWindowIcon;
        AnchorShowOnlyWindowIcon.IsOn = Anchor.ShowOnlyWindowIcon;
        AnchorShowTitleForDuplicateIcons.IsOn = Anchor.ShowTitleForDuplicateIcons;
        AnchorDynamicOpacity.IsOn = Anchor.DynamicOpacity;
        AnchorMinimumOpacityLevelSlider.Value = Anchor.MinimumOpacity;
        UpdateAnchorMinimumOpacitySliderText();
        
        AnchorIconSizeSlider.Value = Anchor.IconSize;
        UpdateAnchorIconSizeSliderText();
        
        AnchorFontSizeSlider.Value = Anchor.TextFontSize;
        UpdateAnchorFontSizeSliderText();
        
        AnchorMaxWidthSlider.Value = Anchor.MaxWidth;
        UpdateAnchorMaxWidthSliderSliderText();
        
        AnchorMaxHeightSlider.Value = Anchor.MaxHighest;
        UpdateAnchorMaxHeightSliderText();
        
        // The minimum-opacity controls only matter with dynamic opacity, matching what
        // AnchorDynamicOpacity_OnToggled does later.
        if (!AnchorDynamicOpacity.IsOn)
        {
            AnchorMinimumOpacityLevelSlider.IsEnabled = AnchorMinimumOpacityLevelSliderText.IsEnabled = false;
        }
        
        GameAnchor.GridLeftSide.Width = 
            FolderAAnchor.GridLeftSide.Width = 
                FolderBAnchor.GridLeftSide.Width =
                    CalculatorAnchor.GridLeftSide.Width =
                        PictureAnchor.GridLeftSide.Width = new GridLength(0);
        DrawAnchorsPreview();
        
        // Queued at Loaded priority, so it runs after the constructor returns. bypassLimit skips
        // the right and bottom clamps, which read ActualWidth and ActualHeight, so the starting
        // coordinates are used as given apart from clamping negatives to zero.
        Dispatcher.InvokeAsync(() =>
        {
            SetAnchorPosition(GameAnchor, 60, 270, true);
            SetAnchorPosition(FolderAAnchor, 105, 130, true);
            SetAnchorPosition(FolderBAnchor, 225, 245, true);
            SetAnchorPosition(CalculatorAnchor, 10, 50, true);
            SetAnchorPosition(PictureAnchor, 300, 60, true);
        }, DispatcherPriority.Loaded);
        loaded = true;
    }

    /// <summary>
    /// Reads the four sample icons from application resources once; DrawAnchorsPreview calls this
    /// on every redraw, and the iconsLoaded flag makes the later calls return at once.
    /// </summary>
    private void LoadIconsIfNeeded()
    {
        if (iconsLoaded)
        {
            return;
        }

        gameIcon = new Icon(Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/game.ico"))?
            .Stream!);
        calculatorIcon = new Icon(Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/calculator.ico"))?
            .Stream!);
        pictureIcon = new Icon(Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/picture.ico"))?
            .Stream!);
        folderIcon = new Icon(Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/quick_settings/anchors_page/example_icons/folder.ico"))?
            .Stream!);
        iconsLoaded = true;
    }

    /// <summary>
    /// Rebuilds all five samples from the current settings. The third InitAnchor argument is each
    /// sample's rank (0 to 4), which drives emphasis and dynamic opacity. Both folder samples share
    /// folderIcon, so they form the duplicate-icon pair that the title setting below acts on.
    /// </summary>
    private void DrawAnchorsPreview()
    {
        LoadIconsIfNeeded();
        InitAnchor(CalculatorAnchor, "Calculator", 3, calculatorIcon);
        InitAnchor(PictureAnchor, "My Picture", 2, pictureIcon);
        InitAnchor(FolderAAnchor, "Folder A", 0, folderIcon);
        InitAnchor(FolderBAnchor, "Folder B - This is a log title.. Very long title.. A very long title!", 1, folderIcon);
        InitAnchor(GameAnchor, "A Game", 4, gameIcon);
        // With the duplicate-title setting on, both folder titles are shown and kept after the
        // mouse leaves; with it off, they are hidden again.
        if (Anchor.ShowTitleForDuplicateIcons)
        {
            FolderAAnchor.ShowTextAnywayAfterMouseLeave = true;
            FolderBAnchor.ShowTextAnywayAfterMouseLeave = true;
            FolderAAnchor.AnimateShowText();
            FolderBAnchor.AnimateShowText();
        }
        else
        {
            FolderAAnchor.ShowTextAnywayAfterMouseLeave = false;
            FolderBAnchor.ShowTextAnywayAfterMouseLeave = false;
            FolderAAnchor.AnimateHideText(false);
            FolderBAnchor.AnimateHideText(false);
        }
    }

    /// <summary>
    /// Selects the combobox item for a stored count. Any value outside 1 to 5, such as 0, 6 or a
    /// negative number, selects SixAnchors.
    /// </summary>
    private void DrawAnchorCount(int count)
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

    /// <summary>
    /// Color emphasis shows its own section and loads the count and highlight color stored under
    /// ColorEmphasis, not SizeEmphasis.
    /// </summary>
    private void DrawByColorEmphasis()
    {
        EmphasisScaleSection.Visibility = Visibility.Collapsed;
        EmphasisColorSection.Visibility = Visibility.Visible;
        DrawAnchorCount(Anchor.ColorEmphasis.AnchorsCount);
        HighLightColorPicker.SelectedColor = Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
    }

    /// <summary>
    /// Size emphasis loads its count and extra scale from SizeEmphasis, so switching methods shows
    /// the values saved for that method.
    /// </summary>
    private void DrawBySizeEmphasis()
    {
        EmphasisScaleSection.Visibility = Visibility.Visible;
        EmphasisColorSection.Visibility = Visibility.Collapsed;
        DrawAnchorCount(Anchor.SizeEmphasis.AnchorsCount);
        IconScaleSlider.Value = Anchor.SizeEmphasis.IconExtraScale;
        UpdateIconScaleSliderText();
    }

    /// <summary>
    /// For None the whole emphasis section is hidden and the sub-sections are left as they were;
    /// otherwise the matching sub-section is drawn before the outer section is made visible.
    /// </summary>
    private void DrawEmphasisSection()
    {
        if (NoneEmphasis.IsSelected)
        {
            EmphasisSection.Visibility = Visibility.Collapsed;
            return;
        }

        if (ByColor.IsSelected)
        {
            DrawByColorEmphasis();
        }else if (BySize.IsSelected)
        {
            DrawBySizeEmphasis();
        }
        EmphasisSection.Visibility = Visibility.Visible;
    }

    private void UpdateIconScaleSliderText()
    {
        // Shows the slider value rounded to two decimals, for example 1.256 becomes "1.26x".
        IconScaleSliderText.Text = $"{Math.Round(IconScaleSlider.Value, 2)}x";
    }
    /// <summary>
    /// Turns the selected item back into a number, with 6 as the fallback when none of the first
    /// five is selected. The count is stored under ColorEmphasis when color emphasis is selected
    /// and under SizeEmphasis in every other case.
    /// </summary>
    private void HighlightFirstAnchorsCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(!loaded)
        {
            return;
        }
        int newAnchorCount;
        if (OneAnchors.IsSelected)
        {
            newAnchorCount = 1;
        }else if (TwoAnchors.IsSelected)
        {
            newAnchorCount = 2;
        }else if (ThreeAnchors.IsSelected)
        {
            newAnchorCount = 3;
        }else if (FourAnchors.IsSelected)
        {
            newAnchorCount = 4;
        }else if (FiveAnchors.IsSelected)
        {
            newAnchorCount = 5;
        }else
        {
            newAnchorCount = 6;
        }
        
        if (ByColor.IsSelected)
        {
            Anchor.ColorEmphasis.AnchorsCount = newAnchorCount;
        }
        else
        {
            Anchor.SizeEmphasis.AnchorsCount = newAnchorCount;
        }
        
        DrawAnchorsPreview();
    }

    private void HighLightColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        // The color is stored first, then WindowManager.ProcessAnchors runs only while anchors are
        // enabled, and the preview is redrawn last.
        Anchor.ColorEmphasis.HighlightColor = new Color(HighLightColorPicker.SelectedColor,true);
        if (WindowManager.IsAnchorsEnabled)
        {
            WindowManager.ProcessAnchors();
        }
        DrawAnchorsPreview();
    }

    private void RegularColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        Anchor.RegularColor = new Color(RegularColorPicker.SelectedColor, true);
        DrawAnchorsPreview();
    }
    
    private void UpdateAnchorMinimumOpacitySliderText()
    {
        // Slider value is a 0 to 1 fraction shown as a whole percent, for example 0.347 becomes
        // "35%".
        AnchorMinimumOpacityLevelSliderText.Text = $"{(int)Math.Round(AnchorMinimumOpacityLevelSlider.Value * 100)}%";
    }

    private void AnchorDynamicOpacity_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        // The setting change and the disabled callback run while holding the lock on
        // WindowManager.Windows, so other code locking the same collection cannot run between
        // them.
        lock (WindowManager.Windows)
        {
            Anchor.DynamicOpacity = AnchorDynamicOpacity.IsOn;
            if (!AnchorDynamicOpacity.IsOn)
            {
                WindowManager.OnAnchorDynamicOpacityDisabled();
            }
        }
        
        // Same rule as in the constructor: the minimum-opacity controls are enabled only while
        // dynamic opacity is on.
        AnchorMinimumOpacityLevelSlider.IsEnabled = AnchorMinimumOpacityLevelSliderText.IsEnabled =
            AnchorDynamicOpacity.IsOn;
        DrawAnchorsPreview();
    }

    private void AnchorMinimumOpacityLevelSlider_OnValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        Anchor.MinimumOpacity = AnchorMinimumOpacityLevelSlider.Value;
        UpdateAnchorMinimumOpacitySliderText();
        DrawAnchorsPreview();
    }

    /// <summary>
    /// Restores the default regular color in settings, then copies it into the picker and redraws.
    /// </summary>
    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        Anchor.SetDefaultRegularColor();
        RegularColorPicker.SelectedColor = Anchor.RegularColor.AsWindowsMediaColor();
        DrawAnchorsPreview();
    }

    private void ResetHighlightColor_OnClick(object sender, RoutedEventArgs e)
    {
        Anchor.ColorEmphasis.SetDefaultHighlightColor();
        HighLightColorPicker.SelectedColor = Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
        DrawAnchorsPreview();
    }

    private void IconScaleSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        // Stored rounded to two decimals, the same rounding the label uses, so the saved value
        // matches the displayed one.
        Anchor.SizeEmphasis.IconExtraScale = Math.Round(IconScaleSlider.Value, 2);
        UpdateIconScaleSliderText();
        DrawAnchorsPreview();
        if (WindowManager.IsAnchorsEnabled)
        {
            WindowManager.ProcessAnchors();
        }
    }

    /// <summary>
    /// An async void handler: it awaits a confirmation dialog when color emphasis is chosen while
    /// show-only-icon is on. If the user declines, the selection moves to None and EmphasisMethod
    /// is not written here. If the user accepts, show-only-icon is turned off in both the toggle
    /// and the settings before color emphasis is stored.
    /// </summary>
    private async void EmphasisMethodCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        
        if (ByColor.IsSelected)
        {
            if (Anchor.ShowOnlyWindowIcon)
            {
                var dialog = new YesNoDialog
                {
                    Owner = Window.GetWindow(this),
                    Message =
                    {
                        Text = Tx.T("_USE_COLOR_EMPHASIS_ASK_DISABLE_SHOW_ONLY_ICON_")
                    }
                };
                await WpfHelpers.ShowPopupAsync(dialog);
                if (!dialog.YesClicked)
                {
                    NoneEmphasis.IsSelected = true;
                    return;
                }

                // Turning show-only-icon off changes anchor content, so WindowManager is told the
                // same way as in the icon toggles.
                AnchorShowOnlyWindowIcon.IsOn = Anchor.ShowOnlyWindowIcon = false;
                WindowManager.OnAnchorsSizeOrIconChanged();
            }
            Anchor.EmphasisMethod = FeaturesType.AnchorFeatureType.EmphasisMethodType.ByColor;
        }
        else if(BySize.IsSelected)
        {
            Anchor.EmphasisMethod = FeaturesType.AnchorFeatureType.EmphasisMethodType.BySize;
        }
        else
        {
            Anchor.EmphasisMethod = FeaturesType.AnchorFeatureType.EmphasisMethodType.None;
        }
        // Redraws the emphasis section for the new method, then the preview.
        DrawEmphasisSection();
        DrawAnchorsPreview();
    }

    private void ResetIconExtraScale_OnClick(object sender, RoutedEventArgs e)
    {
        Anchor.SizeEmphasis.SetDefaultIconExtraScale();
        IconScaleSlider.Value = Anchor.SizeEmphasis.IconExtraScale;
        UpdateIconScaleSliderText();
        DrawAnchorsPreview();
    }

    private void AnchorShowWindowIcon_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        Anchor.ShowWindowIcon = AnchorShowWindowIcon.IsOn;
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }

    private void AnchorShowOnlyIcon_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        Anchor.ShowOnlyWindowIcon = AnchorShowOnlyWindowIcon.IsOn;
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }

    private void AnchorShowTitleForDuplicateIcons_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        Anchor.ShowTitleForDuplicateIcons = AnchorShowTitleForDuplicateIcons.IsOn;
        WindowManager.OnAnchorTitleForDuplicatesChanged();
        DrawAnchorsPreview();
    }

    /// <summary>
    /// Starts a drag: records which anchor was pressed and where inside it, and raises its z-index
    /// so it draws above the other samples while moving.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not AnchorItemControl anchor)
        {
            return;
        }
        
        currentClickedAnchor = anchor;
        clickPosition = e.GetPosition(anchor);
        Panel.SetZIndex(anchor, 1); 
    }

    private void Canvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Cleared before the type check, so a release over any sender ends the current drag.
        currentClickedAnchor = null;
        if (sender is not AnchorItemControl anchor)
        {
            return;
        }
        Panel.SetZIndex(anchor, 0); 
    }

    /// <summary>
    /// Moves the anchor only while the left button is held, a press position exists, and the sender
    /// is the anchor that was pressed. This stops a drag from moving another anchor that the
    /// pointer passes over.
    /// </summary>
    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if(!clickPosition.HasValue)
        {
            return;
        }

        if(currentClickedAnchor is null)
        {
            return;
        }

        if (sender is not AnchorItemControl anchor)
        {
            return;
        }

        if(currentClickedAnchor != anchor)
        {
            return;
        }

        // New top-left is the canvas pointer position minus the grab offset. For example, pointer
        // (200, 90) with grab offset (15, 10) moves the anchor to (185, 80) before clamping.
        Point mousePosition = e.GetPosition(CanvasContainer);
        double distanceDx = ( mousePosition.X - clickPosition.Value.X );
        double distanceDy = ( mousePosition.Y - clickPosition.Value.Y );
        SetAnchorPosition(anchor, distanceDx, distanceDy);
        // After the move, EnsureLtrText or EnsureRtlText is applied according to
        // TextShouldBeLeftToRight.
        if (anchor.TextShouldBeLeftToRight)
        {
            anchor.EnsureLtrText();
        }
        else
        {
            anchor.EnsureRtlText();
        }
    }

    /// <summary>
    /// Places an anchor through a TranslateTransform rather than Canvas coordinates. Negative
    /// values always clamp to 0. Unless bypassLimit is set, x is limited so the icon container plus
    /// a 20-unit margin stays inside the canvas width, and y so the whole anchor stays inside its
    /// height.
    /// </summary>
    private void SetAnchorPosition(AnchorItemControl anchorItem, double x, double y, bool bypassLimit = false)
    {
        if (x < 0)
        {
            x = 0;
        }

        if (y < 0)
        {
            y = 0;
        }

        // Only the icon container's width is checked horizontally. For example, canvas width 400,
        // icon width 40 and x 380 give 380 + 40 + 20 = 440 > 400, so x becomes 340.
        if (!bypassLimit &&
            x + anchorItem.IconContainer.ActualWidth + 20 >
            CanvasContainer.ActualWidth)
        {
            x = CanvasContainer.ActualWidth - anchorItem.IconContainer.ActualWidth - 20;
        }

        if (!bypassLimit && y + anchorItem.ActualHeight > CanvasContainer.ActualHeight)
        {
            y = CanvasContainer.ActualHeight - anchorItem.ActualHeight;
        }

        anchorItem.RenderTransform = new TranslateTransform(x, y);
    }
    /// <summary>
    /// Configures one sample for preview. The icon and title are set before ProcessEmphasis
    /// receives the rank, and opacity is set last so it reflects the current dynamic-opacity
    /// settings.
    /// </summary>
    private static void InitAnchor(AnchorItemControl anchorItem, string title, int anchorCount, Icon? icon = null)
    {
        anchorItem.IsPreviewMode = true;
        anchorItem.ImageIcon = icon;
        anchorItem.LoadSizeAndIconConfiguration();
        anchorItem.UpdateText(title);
        anchorItem.ProcessEmphasis(anchorCount, true);
        if (Anchor.DynamicOpacity)
        {
            // Opacity falls linearly from 1 at rank 0 toward MinimumOpacity as the rank grows. For
            // example, with MinimumOpacity 0.3, rank 3 gives (2 / 5) × 0.7 + 0.3 = 0.58, and rank
            // 0 gives 1.
            double opacity = ((5 - anchorCount)/5.0) * (1-Anchor.MinimumOpacity) + Anchor.MinimumOpacity;
            // Caps the result at 1, for instance when MinimumOpacity itself exceeds 1.
            if (opacity > 1)
            {
                opacity = 1;
            }
            anchorItem.Opacity = opacity;
        }
        else
        {
            anchorItem.Opacity = 1;
        }
    }

    private void AnchorIconSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        // The slider value is truncated to an int before storing; WindowManager is notified, then
        // the preview is redrawn.
        Anchor.IconSize = (int)(AnchorIconSizeSlider.Value);
        UpdateAnchorIconSizeSliderText();
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }

    private void UpdateAnchorIconSizeSliderText()
    {
        AnchorDefaultIconSizeSliderSliderDpText.Text = $"{(int)AnchorIconSizeSlider.Value}dp";
        // Percentage is the slider value over 30, rounded. For example, 45 shows "45dp" and
        // "150%".
        int percentageValue = (int)Math.Round((AnchorIconSizeSlider.Value / 30.0) * 100);
        AnchorDefaultIconSizeSliderPercentageText.Text = $"{percentageValue}%";
    }
    
    private void AnchorFontSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        // Same store, notify and redraw order as the icon size slider, with the value truncated to
        // an int.
        Anchor.TextFontSize = (int)(AnchorFontSizeSlider.Value);
        UpdateAnchorFontSizeSliderText();
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }

    private void UpdateAnchorFontSizeSliderText()
    {
        AnchorDefaultFontSizeSliderSliderDpText.Text = $"{(int)AnchorFontSizeSlider.Value}dp";
        // Percentage is the value over 17, rounded. For example, 17 shows "100%" and 20 shows
        // "118%".
        int percentageValue = (int)Math.Round((AnchorFontSizeSlider.Value / 17.0) * 100);
        AnchorDefaultFontSizeSliderPercentageText.Text = $"{percentageValue}%";
    }
    
    private void AnchorMaxWidthSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        // Same store, notify and redraw order as the other size sliders, with the value truncated
        // to an int.
        Anchor.MaxWidth = (int)(AnchorMaxWidthSlider.Value);
        UpdateAnchorMaxWidthSliderSliderText();
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }
    
    private void UpdateAnchorMaxWidthSliderSliderText()
    {
        AnchorMaxWidthSliderSliderDpText.Text = $"{(int)AnchorMaxWidthSlider.Value}dp";
        // Percentage is the value over 157, rounded. For example, 200 gives 127.39, shown as
        // "127%".
        int percentageValue = (int)Math.Round((AnchorMaxWidthSlider.Value / 157.0) * 100);
        AnchorMaxWidthSliderPercentageText.Text = $"{percentageValue}%";
    }
    
    private void AnchorMaxHeightSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loaded)
        {
            return;
        }
        // Stored in MaxHighest, the field this page uses for maximum height.
        Anchor.MaxHighest = (int)(AnchorMaxHeightSlider.Value);
        UpdateAnchorMaxHeightSliderText();
        WindowManager.OnAnchorsSizeOrIconChanged();
        DrawAnchorsPreview();
    }
    private void UpdateAnchorMaxHeightSliderText()
    {
        AnchorMaxHeightSliderSliderDpText.Text = $"{(int)AnchorMaxHeightSlider.Value}dp";
        // Percentage is the value over 58, rounded. For example, 29 shows "50%".
        int percentageValue = (int)Math.Round((AnchorMaxHeightSlider.Value / 58.0) * 100);
        AnchorMaxHeightSliderPercentageText.Text = $"{percentageValue}%";
    }

    /// <summary>
    /// Forces the hovered sample to full opacity and saves its previous value in
    /// currentAnchorOrgOpacity; a sender that is not an AnchorItemControl is ignored.
    /// </summary>
    private void Canvas_OnMouseEnter(object sender, MouseEventArgs e)
    {
        currentHoverAnchor = sender as AnchorItemControl;
        if (currentHoverAnchor is null)
        {
            return;
        }
        currentAnchorOrgOpacity = currentHoverAnchor.Opacity;
        currentHoverAnchor.Opacity = 1;
    }

    /// <summary>
    /// Restores the opacity saved on enter, then resets the saved value to 1 and clears the hover
    /// reference.
    /// </summary>
    private void Canvas_OnMouseLeave(object sender, MouseEventArgs e)
    {
        currentHoverAnchor = sender as AnchorItemControl;
        if (currentHoverAnchor is null)
        {
            return;
        }
        currentHoverAnchor.Opacity = currentAnchorOrgOpacity;
        currentAnchorOrgOpacity = 1;
        currentHoverAnchor = null;
    }
}
