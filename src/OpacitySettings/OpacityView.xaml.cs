/*
 * Binds the opacity settings page to the shared settings object returned by Settings.hff().
 * OnLoaded copies stored values into the slider, toggle switches and hotkey editors, and the event
 * handlers write user changes back and ask WindowManager or the app host to apply them. The slider
 * works on a 0–1 scale while the stored level is a byte from 0 to 255, so values are divided or
 * multiplied by 255 at each boundary. The isLoaded flag is set last in OnLoaded and cleared on
 * unload, so change events raised by that initial copying do not write back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using AppHost;
using Views;
using HotKeys;
using NativeHandles;
using WindowManagement;
using Unclassified.TxLib;
using WindowTop;
using WindowTop.DataUnits;
using WindowTop.UI.Settings.Controls.HotKeyControl;
using AppContext = AppHost.AppContext;
using Strings = Unclassified.TxLib.Tx;


namespace OpacitySettings
{
    public partial class OpacityView : Page
    {
        /// <summary>
        /// True only between the end of OnLoaded and the next Unloaded; handlers that check it
        /// ignore events fired while the controls are being filled.
        /// </summary>
        private bool isLoaded;
        private Brush defaultHotKeyForeground;
        private Window parentWindow;

        public OpacityView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the marker keeps its layout space when emWn() returns
        /// true.
        /// </summary>
        public Visibility ProVersionMarkerVisibility
        => AppContext.dmQ().emWn() ? Visibility.Hidden : Visibility.Visible;


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Setting Value raises ValueChanged, which returns early because isLoaded is still
            // false, so the preview is refreshed explicitly on the next line.
            DefaultOpacityLevelSlider.Value   = Settings.hff().Features.OpacityMode.OpacityLevel / 255.0;
            UpdateOpacityPreview();
            HotKeyOpacityEditControl.HotKey   = Settings.hff().HotKeys.ActiveWinSetOpacity;
            HotKeyClickThroughEditControl.HotKey = Settings.hff().HotKeys.ActiveWinSetClickThrough;
            ShowInToolbarCheckbox.IsOn        = Settings.hff().ToolBar.MenuButtons.Contains(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Opacity);
            OpacityOnMouseAwayCheckbox.IsOn   = Settings.hff().Features.OpacityMode.DisableWhenMouseAbove;
            parentWindow                      = Window.GetWindow(this);

            // Captured only once, so a red brush left from a rejected hotkey is never taken as the
            // default on a later load.
            if (defaultHotKeyForeground == null)
                defaultHotKeyForeground = HotKeyOpacityEditControl.Foreground;

            isLoaded = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
        }


        // Default opacity

        private void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!isLoaded) return;
            UpdateOpacityPreview();
            // The preview is updated before this check, so when Ly(true) returns false the label
            // and image still follow the slider but nothing is stored or applied.
            if (!AppContext.cm4().Ly(true)) return;
            // The cast truncates: a slider value of 0.5 gives 127.5 and stores 127.
            Settings.hff().Features.OpacityMode.OpacityLevel = (byte)(DefaultOpacityLevelSlider.Value * 255.0);
            WindowManager.ApplyOpacityLevels();
        }
        private void UpdateOpacityPreview()
        {
            // Math.Round uses banker's rounding by default, so a slider value of 0.125 shows as
            // 12%, not 13%.
            DefaultOpacityLevelSliderText.Text = string.Format("{0}%", (int)Math.Round(DefaultOpacityLevelSlider.Value * 100.0));
            NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
        }

        /// <summary>
        /// Make Notes Window fully visible if OpacityOnMouseAway option enabled
        /// </summary>
        private void NotesWindowObject_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (!OpacityOnMouseAwayCheckbox.IsOn) return;

            NotesWindowObject.Opacity = 1;
        }

        /// <summary>
        /// Make semitransparent Notes Window if OpacityOnMouseAway option enabled
        /// </summary>
        private void NotesWindowObject_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!OpacityOnMouseAwayCheckbox.IsOn) return;

            // Restores the current slider position rather than the stored level, so a move that
            // was not stored is still reflected.
            NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
        }


        // Hotkeys

        private void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            HotKey hotKey = HotKeyOpacityEditControl.HotKey;
            // On rejection the previously stored hotkey stays in the settings; only the editor
            // turns red and a message is shown.
            if (HotKeyManager.IsUniqueHotKey(HotKeyManager.HotKeyAction.Opacity, hotKey))
            {
                HotKeyOpacityEditControl.Foreground      = defaultHotKeyForeground;
                Settings.hff().HotKeys.ActiveWinSetOpacity = hotKey;
            }
            else
            {
                HotKeyOpacityEditControl.Foreground      = Brushes.Red;
                AppContext.KmA().kAP(Strings.T("HotKey is not available"));
            }
        }

        private void ClearOpacityHotKey_OnClick(object sender, RoutedEventArgs e)
        {
            // Resetting the brush clears any red state left by a rejected hotkey.
            HotKeyOpacityEditControl.HotKey     = null;
            HotKeyOpacityEditControl.Foreground = defaultHotKeyForeground;
            Settings.hff().HotKeys.ActiveWinSetOpacity = null;
        }

        private void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            HotKey hotKey = HotKeyClickThroughEditControl.HotKey;
            if (HotKeyManager.IsUniqueHotKey(HotKeyManager.HotKeyAction.ClickThrough, hotKey))
            {
                HotKeyClickThroughEditControl.Foreground      = defaultHotKeyForeground;
                Settings.hff().HotKeys.ActiveWinSetClickThrough = hotKey;
            }
            else
            {
                HotKeyClickThroughEditControl.Foreground      = Brushes.Red;
                AppContext.KmA().kAP(Strings.T("HotKey is not available"));
            }
        }

        private void ClearClickThroughHotKey_OnClick(object sender, RoutedEventArgs e)
        {
            HotKeyClickThroughEditControl.HotKey     = null;
            HotKeyClickThroughEditControl.Foreground = defaultHotKeyForeground;
            Settings.hff().HotKeys.ActiveWinSetClickThrough = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            // Also suppresses the Toggled event raised when OnLoaded assigns IsOn.
            if (!isLoaded) return;

            if (ShowInToolbarCheckbox.IsOn)
                Settings.hff().ToolBar.Wfo(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Opacity);
            else
                Settings.hff().ToolBar.jfs(WindowTop.Settings.MenuCatalog.ToolbarMenuButtons.Opacity);

            // The null-conditional skips this call when ems() returns null; the toolbar setting
            // has already been changed either way.
            AppContext.ems()?.Nm3E(new NativeHandleInfo(22), false);
        }

        private void ToolbarSettings_OnClick(object sender, RoutedEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.ToolBarView);
        }

        private void FeaturesLink_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.FeaturesView);
        }

        private void ProVersionMarker_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.ProVersionView);
        }

        /// <summary>
        /// Store whether windows become fully visible while the mouse is above them
        /// </summary>
        private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            // This handler has no isLoaded check, so it also runs when OnLoaded assigns IsOn,
            // storing the value just read and reapplying the hover settings.
            Settings.hff().Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
            WindowManager.ApplyOpacityHoverSettings();
        }
    }
}
