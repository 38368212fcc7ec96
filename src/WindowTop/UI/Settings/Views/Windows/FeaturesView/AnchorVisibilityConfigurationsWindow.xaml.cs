/*
 * Edits the anchor settings held in the shared WindowTop.Settings.Values.Features.Anchor object
 * through a WPF window. The constructor copies each stored value into its control and calls
 * SetLoaded on the event executor only after every control is filled. The change handlers wrap
 * their writes in eventExecutor.Execute and copy the control's current value back into the
 * settings. The reset buttons restore a default in the settings first and then show it in the
 * matching picker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using Color = System.Windows.Media.Color;

namespace WindowTop.UI.Settings.Views.Windows.FeaturesView;

public partial class AnchorVisibilityConfigurationsWindow
{
    private readonly WpfEventExecutor eventExecutor = new();
    /// <summary>
    /// Reads the global settings on every access, so the window keeps no copy of its own.
    /// </summary>
    private static FeaturesType.AnchorFeatureType Anchor => WindowTop.Settings.Values.Features.Anchor;

    public AnchorVisibilityConfigurationsWindow()
    {
        InitializeComponent();
        HighLightColorPicker.SelectedColor = Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
        UseHighlightColorToggle.IsOn = Anchor.EmphasisMethod == FeaturesType.AnchorFeatureType.EmphasisMethodType.ByColor;
        // Stored counts outside 2 to 6, such as 0 or 7, fall to the default branch and select the
        // one-anchor item. This mirrors the fallback of 1 in the selection handler.
        switch (Anchor.ColorEmphasis.AnchorsCount)
        {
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
            case 6:
                SixAnchors.IsSelected = true;
                break;
            default:
                OneAnchors.IsSelected = true;
                break;
        }
        RegularColorPicker.SelectedColor = Anchor.RegularColor.AsWindowsMediaColor();
        AnchorDynamicOpacity.IsOn = Anchor.DynamicOpacity;
        AnchorMinimumOpacityLevelSlider.Value = Anchor.MinimumOpacity;
        UpdateAnchorMinimumOpacitySliderText();
        // The slider and its label start disabled when dynamic opacity is off, matching the state
        // the toggle handler sets.
        if (!AnchorDynamicOpacity.IsOn)
            AnchorMinimumOpacityLevelSlider.IsEnabled = AnchorMinimumOpacityLevelSliderText.IsEnabled = false;
        eventExecutor.SetLoaded();
    }

    private void UseHighlightColorToggle_OnToggled(object sender, RoutedEventArgs e)
    {
        eventExecutor.Execute(() => { Anchor.EmphasisMethod = UseHighlightColorToggle.IsOn ? FeaturesType.AnchorFeatureType.EmphasisMethodType.ByColor : FeaturesType.AnchorFeatureType.EmphasisMethodType.None; });
    }

    private void HighlightFirstAnchorsCombobox_OnSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        eventExecutor.Execute(() =>
        {
            // The first selected item in this order decides the count, and with none of the five
            // selected the count is 1.
            Anchor.ColorEmphasis.AnchorsCount = TwoAnchors.IsSelected ? 2 :
                ThreeAnchors.IsSelected ? 3 :
                FourAnchors.IsSelected ? 4 :
                FiveAnchors.IsSelected ? 5 :
                SixAnchors.IsSelected ? 6 :
                1;
        });
    }

    private void HighLightColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
    {
        eventExecutor.Execute(() =>
        {
            Anchor.ColorEmphasis.HighlightColor =
                new DataUnits.Color(HighLightColorPicker.SelectedColor, true);
        });
    }

    private void RegularColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
    {
        eventExecutor.Execute(() =>
        {
            Anchor.RegularColor = new DataUnits.Color(RegularColorPicker.SelectedColor, true);
        });
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void UpdateAnchorMinimumOpacitySliderText()
    {
        // Shows the slider value as a whole percentage, e.g. 0.35 gives 35 and the text "35%".
        AnchorMinimumOpacityLevelSliderText.Text =
            $"{(int)Math.Round(AnchorMinimumOpacityLevelSlider.Value * 100)}%";
    }

    private void AnchorDynamicOpacity_OnToggled(object sender, RoutedEventArgs e)
    {
        eventExecutor.Execute(() =>
        {
            var windowLocation = WindowManager.Windows;
            bool valueEnabled;
            // Holds the lock on WindowManager.Windows while the setting changes and the disable
            // notice runs, so other code locking the same object cannot run alongside.
            lock (windowLocation)
            {
                Anchor.DynamicOpacity = AnchorDynamicOpacity.IsOn;
                // The window manager is notified only when dynamic opacity is turned off, not when
                // it is turned on.
                if (!AnchorDynamicOpacity.IsOn) WindowManager.OnAnchorDynamicOpacityDisabled();
            }

            AnchorMinimumOpacityLevelSlider.IsEnabled =
                AnchorMinimumOpacityLevelSliderText.IsEnabled = valueEnabled = AnchorDynamicOpacity.IsOn;
        });
    }

    private void AnchorMinimumOpacityLevelSlider_OnValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        eventExecutor.Execute(() =>
        {
            // Stores the raw slider value, then refreshes the percentage label to match.
            Anchor.MinimumOpacity = AnchorMinimumOpacityLevelSlider.Value;
            UpdateAnchorMinimumOpacitySliderText();
        });
    }

    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The default is written to the settings first, then read back into the picker so the
        // picker shows the stored value.
        Anchor.SetDefaultRegularColor();
        RegularColorPicker.SelectedColor = Anchor.RegularColor.AsWindowsMediaColor();
    }

    private void ResetHighlightColor_OnClick(object sender, RoutedEventArgs e)
    {
        // Restores the default highlight color in the settings, then loads it back into the
        // highlight picker.
        Anchor.ColorEmphasis.SetDefaultHighlightColor();
        HighLightColorPicker.SelectedColor = Anchor.ColorEmphasis.HighlightColor.AsWindowsMediaColor();
    }
}
