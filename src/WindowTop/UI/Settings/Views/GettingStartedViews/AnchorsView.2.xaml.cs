/*
 * Settings page for the anchor feature. The constructor copies the stored anchor settings and the
 * toggle-anchors hotkey into the controls, then sets loaded, so the handlers ignore any Toggled or
 * SelectionChanged events those assignments raise. After that, each handler writes the user's
 * change back to Values.Features.Anchor or Values.HotKeys, some only after
 * App.Instance.ConfigureProFeatureAllowed agrees. Where running windows must react, the handler
 * then calls a WindowManager method. Loaded and Unloaded attach and detach a handler on the
 * hosting window's Activated event, which closes a held AnchorsConfigurationsWindow when that
 * window regains focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ModernWpf.Controls;
using WindowTop.Managers;
using WindowTop.Settings;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Settings.Views.Windows.FeaturesView;
using TextBlock = System.Windows.Controls.TextBlock;
using WindowManager = WindowTop.Managers.WindowManager;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    public partial class AnchorsView
    {
        /// <summary>
        /// Computed on every read: Collapsed once App.ActivationManager reports activation, Visible
        /// otherwise.
        /// </summary>
        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                if (App.ActivationManager.IsActivated)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Readonly, so it can only be set in the constructor; it stays false until every control
        /// there has been filled, and every change handler returns early while it is false.
        /// </summary>
        private readonly bool loaded;
        /// <summary>
        /// Brush the hotkey editor had on its first Loaded, put back after a red "not available"
        /// state is cleared.
        /// </summary>
        private Brush defaultHotKeyForeground;
        /// <summary>
        /// Remembered so Unloaded can detach the Activated handler from the same window it was
        /// attached to.
        /// </summary>
        private Window parentWindow;

        public AnchorsView()
        {
            InitializeComponent();

            AnchorEnableByDefault.IsOn = Values.Features.Anchor.Enabled;

            AnchorShowHoverPreview.IsOn = Values.Features.Anchor.ShowPreviewOnMouseHover;

            UpdateAnchorHoverPreviewImage();

            // Values 1 to 10 select the matching item; any other value, including the 0 the
            // selection handler stores for Unlimited, selects Unlimited.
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

            HotKeyToggleAnchorsHideEditControl.HotKey = Values.HotKeys.ToggleAnchorsHide;

            AnchorsConfigurationsUserControlElement.CloseButton.Visibility = Visibility.Collapsed;
            
            AnchorAutoMove.IsOn = Values.Features.Anchor.EnableAutoMove;

            // There is no default case, so a value other than these three leaves no location item
            // selected.
            switch (Values.Features.Anchor.PreferredLocation)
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

            // Set last so that the assignments above are not written back to the settings or
            // passed on to WindowManager.
            loaded = true;
        }

        private void AnchorsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded captures the brush, because on a later load the editor may
            // still be red from a rejected hotkey.
            if (defaultHotKeyForeground == null)
            {
                defaultHotKeyForeground = HotKeyToggleAnchorsHideEditControl.Foreground;
            }

            parentWindow = Window.GetWindow(this);

            // Attached on every Loaded and removed on every Unloaded, so repeated load cycles
            // leave only one subscription.
            parentWindow.Activated += CurrentInstanceOnActivated;
        }

        private void AnchorsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded without an earlier Loaded leaves nothing to detach.
            if (parentWindow == null)
            {
                return;
            }

            parentWindow.Activated -= CurrentInstanceOnActivated;
        }

        private AnchorsConfigurationsWindow _anchorsConfigurationsWindow;
        private bool anchorColorConfigWinClosing;
        /// <summary>
        /// When the hosting window is activated, a held configurations window is closed and
        /// released, unless it is flagged as already closing.
        /// </summary>
        private void CurrentInstanceOnActivated(object sender, EventArgs e)
        {
            if (_anchorsConfigurationsWindow != null && !anchorColorConfigWinClosing)
            {
                _anchorsConfigurationsWindow?.Close();
                _anchorsConfigurationsWindow = null;
            }
        }

        /// <summary>
        /// Chooses one of two packed images from the switch's current state. The constructor calls
        /// it after IsOn has been set from the stored value, and the preview toggle calls it on
        /// every change.
        /// </summary>
        private void UpdateAnchorHoverPreviewImage()
        {
            string hoverPreviewImagePath = AnchorShowHoverPreview.IsOn
                ? "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_hover_preview.png"
                : "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_no_hover_preview.png";

            // Stretch.Fill scales the image to the element's full size without keeping its aspect
            // ratio.
            AnchorHoverPreview.Background = new ImageBrush
            {
                Stretch = Stretch.Fill,
                ImageSource = new BitmapImage(new Uri(hoverPreviewImagePath, UriKind.Absolute))
            };
        }

        private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e)
        {
            if (loaded == false)
            {
                return;
            }

            // If the pro check refuses, the switch is forced back off, and neither the stored
            // setting nor WindowManager is touched.
            if (App.Instance.ConfigureProFeatureAllowed(AnchorEnableByDefault.IsOn) == false)
            {
                AnchorEnableByDefault.IsOn = false;
                return;
            }

            Values.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
            
            // WindowManager is told the new state so existing windows gain or lose their anchors
            // right away.
            if (Values.Features.Anchor.Enabled)
            {
                WindowManager.OnAnchorFeatureEnabled();
            }
            else
            {
                WindowManager.OnAnchorFeatureDisabled();
            }
        }

        private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e)
        {
            if (loaded == false)
            {
                return;
            }

            // The image is updated before the pro check, so it follows the switch even when the
            // new value is not stored.
            UpdateAnchorHoverPreviewImage();

            if (App.Instance.ConfigureProFeatureAllowed(AnchorShowHoverPreview.IsOn) == false)
            {
                return;
            }

            Values.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
        }

        private void MaximumAnchorsAmountCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loaded == false)
            {
                return;
            }
            
            // Unlike the toggles, the check is always made with true, whatever count was chosen.
            if (App.Instance.ConfigureProFeatureAllowed(true) == false)
            {
                return;
            }

            // Holding the lock on WindowManager.Windows makes the count change wait for any other
            // code that holds the same lock. The first selected item wins and returns. Unlimited
            // is stored as 0, which the constructor maps back to Unlimited. If nothing is
            // selected, the stored count stays as it was.
            lock (WindowManager.Windows)
            {
                if (UnlimitedAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 0;
                    return;
                }

                if (OneAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 1;
                    return;
                }

                if (TwoAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 2;
                    return;
                }

                if (ThreeAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 3;
                    return;
                }

                if (FourAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 4;
                    return;
                }

                if (FiveAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 5;
                    return;
                }

                if (SixAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 6;
                    return;
                }

                if (SevenAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 7;
                    return;
                }

                if (EightAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 8;
                    return;
                }

                if (NineAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 9;
                    return;
                }

                if (TenAnchors.IsSelected)
                {
                    Values.Features.Anchor.AnchorMaxCount = 10;
                }
            }
        }

        private void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            DataUnits.HotKey hotKey = HotKeyToggleAnchorsHideEditControl.HotKey;

            // Availability is checked for the ToggleAnchors action before anything is stored. A
            // refused key turns the editor red and shows a toast, and the previously stored hotkey
            // stays in effect.
            if (Managers.HotKeyManager.IsHotKeyAvailable(Managers.HotKeyManager.HotKeyActionId.ToggleAnchors, hotKey))
            {
                // An accepted key clears any earlier red state, but it is stored only if the pro
                // check also passes.
                HotKeyToggleAnchorsHideEditControl.Foreground = defaultHotKeyForeground;

                if (App.Instance.ConfigureProFeatureAllowed(true))
                {
                    Values.HotKeys.ToggleAnchorsHide = hotKey;
                }
            }
            else
            {
                HotKeyToggleAnchorsHideEditControl.Foreground = Brushes.Red;
                App.ToastManager.ShowWarning(Unclassified.TxLib.Tx.T("HotKey is not available"));
            }
        }

        /// <summary>
        /// Clears both the editor and the stored hotkey without a pro check, and resets the editor
        /// colour in case it was red.
        /// </summary>
        private void RemoveToggleAnchorsHideHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeyToggleAnchorsHideEditControl.HotKey = null;
            HotKeyToggleAnchorsHideEditControl.Foreground = defaultHotKeyForeground;
            Values.HotKeys.ToggleAnchorsHide = null;
        }

        private void OtherConfigurations_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("FeaturesView");
        }

        private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }

        private void AnchorAutoMove_OnToggled(object sender, RoutedEventArgs e)
        {
            if (loaded == false)
            {
                return;
            }

            // Stored with no pro check. WindowManager is told only while anchors are enabled;
            // otherwise the new value applies the next time they are.
            Values.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;

            if (WindowManager.IsAnchorsEnabled == false)
            {
                return;
            }

            if (Values.Features.Anchor.EnableAutoMove)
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
            if (loaded == false)
            {
                return;
            }

            // If no item is selected, the stored location stays unchanged.
            if (AnchorNoneScreenItem.IsSelected)
            {
                Values.Features.Anchor.PreferredLocation = PreferredLocation.None;
            }
            else if (AnchorLeftScreenItem.IsSelected)
            {
                Values.Features.Anchor.PreferredLocation = PreferredLocation.Left;
            }
            else if (AnchorRightScreenItem.IsSelected)
            {
                Values.Features.Anchor.PreferredLocation = PreferredLocation.Right;
            }
            
            if (WindowManager.IsAnchorsEnabled == false)
            {
                return;
            }
            
            // Turning the feature off and back on, in that order, rebuilds the existing anchors so
            // they pick up the new preferred location.
            WindowManager.OnAnchorFeatureDisabled();
            WindowManager.OnAnchorFeatureEnabled();
        }
    }
}
