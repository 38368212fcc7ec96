/*
 * Loads the current anchor settings into the page's controls in the constructor, then writes each
 * user change back to WindowTop.Settings.Values. Where the change affects live anchors, it also
 * tells WindowManager to re-apply them. The loaded flag, set as the constructor's last step, makes
 * every change handler ignore events raised while the constructor selects items. Most changes
 * first pass App.Instance.ConfigureProFeatureAllowed, and when it refuses, the stored value is
 * left as it was. On Loaded the page subscribes to its host window's Activated event, which can
 * close the configuration window, and it unsubscribes on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using ModernWpf.Controls;
using Unclassified.TxLib;
using WindowTop.DataUnits;
using WindowTop.Managers;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Settings.Controls.HotKeyControl;
using WindowTop.UI.Settings.Views.Windows.FeaturesView;


namespace WindowTop.UI.Settings.Views.GettingStartedViews;

/// <summary>
/// Interaction logic for AnchorsView.xaml
/// </summary>
public partial class AnchorsView
{
    /// <summary>
    /// Before this is set, the handlers return at once, so the constructor's initial selections
    /// neither write settings nor run the pro-feature check.
    /// </summary>
    private readonly bool loaded;
    /// <summary>
    /// Foreground Brush of the hotkey edit controls that indicates the hotkey has no conflict
    /// </summary>
    private Brush defaultHotKeyForeground;
    /// <summary>
    /// Kept so that Unloaded can detach the same Activated handler from the same window that Loaded
    /// attached it to.
    /// </summary>
    private Window parentWindow;
    /// <summary>
    /// Recomputed on each read; the PRO labels bound to it are visible only while
    /// App.ActivationManager reports the app as not activated.
    /// </summary>
    public Visibility ProVersionMarkerVisibility => !App.ActivationManager.IsActivated ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Closed and reset to null by CurrentInstanceOnActivated when the host window is activated.
    /// </summary>
    private AnchorsConfigurationsWindow _anchorsConfigurationsWindow;

    public AnchorsView()
    {
        InitializeComponent();
        // Controls are filled from settings here, while loaded is still false, so their Toggled
        // and SelectionChanged handlers ignore these assignments.
        AnchorEnableByDefault.IsOn = WindowTop.Settings.Values.Features.Anchor.Enabled;
        AnchorShowHoverPreview.IsOn = WindowTop.Settings.Values.Features.Anchor.ShowPreviewOnMouseHover;
        // Runs after the toggle is set, so the preview picture matches the stored value.
        UpdateAnchorHoverPreviewImage();
        // A stored count of 1 to 10 selects the matching item; 0 or any other value shows
        // Unlimited. Example: 7 selects SevenAnchors, and 12 selects UnlimitedAnchors.
        switch (WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount)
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


        HotKeyToggleAnchorsHideEditControl.HotKey = WindowTop.Settings.Values.HotKeys.ToggleAnchorsHide;
        //hide close window button of the UserControl
        AnchorsConfigurationsUserControlElement.CloseButton.Visibility = Visibility.Collapsed;

        AnchorAutoMove.IsOn = WindowTop.Settings.Values.Features.Anchor.EnableAutoMove;
        // A stored value other than these three leaves the list with no selection.
        switch (WindowTop.Settings.Values.Features.Anchor.PreferredLocation)
        {
            case PreferredLocation.None:
                AnchorNoneScreenItem.IsSelected = true;
                break;
            case PreferredLocation.Left:
                AnchorLeftScreenItem.IsSelected = true;
                break;
            case PreferredLocation.Right:
                AnchorRightScreenItem.IsSelected = true;
                break;
        }

        // Only OpenMenu, MinimizeWindow and CloseWindow have items; any other stored value leaves
        // nothing selected.
        switch (WindowTop.Settings.Values.Features.Anchor.RightClickOperation)
        {
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.OpenMenu:
                AnchorRightClickOpenMenuItem.IsSelected = true;
                break;
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow:
                AnchorRightClickMinimizeWinItem.IsSelected = true;
                break;
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow:
                AnchorRightClickCloseWinItem.IsSelected = true;
                break;
        }

        // This list offers None instead of OpenMenu; other stored values leave nothing selected.
        switch (WindowTop.Settings.Values.Features.Anchor.MiddleClickOperation)
        {
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.None:
                AnchorMiddleClickNoneItem.IsSelected = true;
                break;
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow:
                AnchorMiddleClickMinimizeWinItem.IsSelected = true;
                break;
            case WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow:
                AnchorMiddleClickCloseWinItem.IsSelected = true;
                break;
        }

        loaded = true;
    }

    private void AnchorsView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Captured only on the first Loaded, before any conflict has turned the text red, so later
        // resets restore the original brush.
        if (defaultHotKeyForeground == null) defaultHotKeyForeground = HotKeyToggleAnchorsHideEditControl.Foreground;
        parentWindow = Window.GetWindow(this);
        // Loaded can fire again after Unloaded, and the handler detached there is attached again
        // here.
        parentWindow.Activated += CurrentInstanceOnActivated;
    }

    private void AnchorsView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Guards an Unloaded that arrives without a prior Loaded having found a window.
        if (parentWindow == null) return;
        parentWindow.Activated -= CurrentInstanceOnActivated;
    }

    /// <summary>
    /// Runs each time the host window is activated: an open configuration window is closed and
    /// forgotten unless anchorColorConfigWinClosing is true.
    /// </summary>
    private void CurrentInstanceOnActivated(object sender, EventArgs e)
    {
        if (_anchorsConfigurationsWindow != null && !anchorColorConfigWinClosing)
        {
            _anchorsConfigurationsWindow?.Close();
            _anchorsConfigurationsWindow = null;
        }
    }

    private void UpdateAnchorHoverPreviewImage()
    {
        // The picture follows the toggle's on-screen state, not the saved setting, so it changes
        // even when the pro check then refuses to save.
        var uriSource = AnchorShowHoverPreview.IsOn
            ? "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_hover_preview.png"
            : "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_no_hover_preview.png";
        AnchorHoverPreview.Background = new ImageBrush
        {
            Stretch = Stretch.Uniform, ImageSource = new BitmapImage(new Uri(uriSource))
        };
    }

    private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded) return;
        // The check receives the requested state; on refusal the switch is forced back off and
        // nothing is saved or sent to WindowManager.
        if (!App.Instance.ConfigureProFeatureAllowed(AnchorEnableByDefault.IsOn))
        {
            AnchorEnableByDefault.IsOn = false;
            return;
        }

        WindowTop.Settings.Values.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
        // Anchors follow the switch at once: on calls OnAnchorFeatureEnabled(false), and off calls
        // OnAnchorFeatureDisabled.
        if (WindowTop.Settings.Values.Features.Anchor.Enabled)
        {
            WindowManager.OnAnchorFeatureEnabled(false);
        }
        else
        {
            WindowManager.OnAnchorFeatureDisabled();
        }
    }

    private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded) return;
        UpdateAnchorHoverPreviewImage();
        // Unlike the enable switch, a refusal here leaves the toggle as the user set it while the
        // stored value stays unchanged.
        if (!App.Instance.ConfigureProFeatureAllowed(AnchorShowHoverPreview.IsOn)) return;
        WindowTop.Settings.Values.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
    }

    private void MaximumAnchorsAmountCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        // True is passed whatever was chosen, so every change goes through the check; on refusal
        // the new selection stays visible but the stored count is unchanged.
        if (!App.Instance.ConfigureProFeatureAllowed(true))
            return;
        // The count is written while holding the lock on WindowManager.Windows, so code locking
        // the same collection sees it change only between its own locked sections.
        lock (WindowManager.Windows)
        {
            if (UnlimitedAnchors.IsSelected)
            {
                // 0 stands for Unlimited, which matches the constructor's default case when
                // reading it back.
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 0;
                return;
            }

            if (OneAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 1;
            else if (TwoAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 2;
            else if (ThreeAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 3;
            else if (FourAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 4;
            else if (FiveAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 5;
            else if (SixAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 6;
            else if (SevenAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 7;
            else if (EightAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 8;
            else if (NineAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 9;
            else if (TenAnchors.IsSelected)
                WindowTop.Settings.Values.Features.Anchor.AnchorMaxCount = 10;
        }
    }

    /// <summary>
    /// The new key is checked against the other hotkeys for the ToggleAnchors action. A conflict
    /// turns the text red and shows a warning toast without saving. An available key restores the
    /// normal colour and is saved only if the pro check allows it.
    /// </summary>
    private void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, EventArgs e)
    {
        //single control does not need parameters for the sender
        var hotKey = HotKeyToggleAnchorsHideEditControl.HotKey;
        //check the hotkey availability
        if (HotKeyManager.IsHotKeyAvailable(HotKeyManager.HotKeyActionId.ToggleAnchors, hotKey))
        {
            HotKeyToggleAnchorsHideEditControl.Foreground = defaultHotKeyForeground;
            if (App.Instance.ConfigureProFeatureAllowed(true))
                WindowTop.Settings.Values.HotKeys.ToggleAnchorsHide = hotKey;
        }
        else
        {
            // The red brush stays until a later available key or the remove button restores
            // defaultHotKeyForeground.
            HotKeyToggleAnchorsHideEditControl.Foreground = new SolidColorBrush(Colors.Red);
            App.ToastManager.ShowWarning(Tx.T("HotKey is not available"));
        }
    }

    private void RemoveToggleAnchorsHideHotKeyButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Clearing skips both the pro check and the availability check, so the control, its colour
        // and the stored hotkey are always reset to none.
        HotKeyToggleAnchorsHideEditControl.HotKey = null;
        HotKeyToggleAnchorsHideEditControl.Foreground = defaultHotKeyForeground;
        WindowTop.Settings.Values.HotKeys.ToggleAnchorsHide = null;
    }

    private void OtherConfigurations_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Opens the settings window on the page with this name.
        App.Instance.OpenSettingsWindow("FeaturesView");
    }

    private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // All three PRO labels share this handler and lead to the license page.
        App.Instance.OpenSettingsWindow("LicenseView");
    }

    /// <summary>
    /// Read by CurrentInstanceOnActivated; while it is true, activating the host window leaves the
    /// configuration window open.
    /// </summary>
    private bool anchorColorConfigWinClosing;

    private void AnchorAutoMove_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!loaded) return;
        if (!App.Instance.ConfigureProFeatureAllowed(true))
            return;
        // The setting is stored even while anchors are off, but WindowManager is notified only
        // when IsAnchorsEnabled is true.
        WindowTop.Settings.Values.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;
        if (!WindowManager.IsAnchorsEnabled) return;
        if (WindowTop.Settings.Values.Features.Anchor.EnableAutoMove)
        {
            WindowManager.OnAnchorAutoMoveEnabled();
        }
        else
        {
            WindowManager.OnAnchorAutoMoveDisabled();
        }
    }

    private void AnchorPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        if (!App.Instance.ConfigureProFeatureAllowed(true))
            return;
        if (AnchorNoneScreenItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.PreferredLocation = PreferredLocation.None;
        }
        else if (AnchorLeftScreenItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.PreferredLocation = PreferredLocation.Left;
        }
        else if (AnchorRightScreenItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.PreferredLocation = PreferredLocation.Right;
        }

        // To apply a new location to anchors already on screen, the feature is turned off and then
        // on again; this is skipped while anchors are disabled.
        if (!WindowManager.IsAnchorsEnabled) return;
        WindowManager.OnAnchorFeatureDisabled();
        WindowManager.OnAnchorFeatureEnabled(false);
    }

    private void AnchorRightClick_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        if (!App.Instance.ConfigureProFeatureAllowed(true))
            return;
        // Click operations are only stored; unlike location and auto-move, no WindowManager call
        // follows.
        if (AnchorRightClickOpenMenuItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.RightClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.OpenMenu;
        }
        else if (AnchorRightClickMinimizeWinItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.RightClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
        }
        else if (AnchorRightClickCloseWinItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.RightClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
        }
    }

    private void AnchorMiddleClick_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        if (!App.Instance.ConfigureProFeatureAllowed(true))
            return;
        // Same flow as the right-click list, with None in place of OpenMenu.
        if (AnchorMiddleClickNoneItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.MiddleClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.None;
        }
        else if (AnchorMiddleClickMinimizeWinItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.MiddleClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
        }
        else if (AnchorMiddleClickCloseWinItem.IsSelected)
        {
            WindowTop.Settings.Values.Features.Anchor.MiddleClickOperation = WindowTop.Settings.FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
        }
    }
}
