/*
 * Lets the user edit the global hot-key assignments on a settings page. Each edit control is
 * loaded from the shared HotKeys settings, and accepted changes are written back to them. Every
 * change goes through OnHotKeyChangedEvent, which keeps a map from each combination's string form
 * to the controls showing it, paints every control that shares a combination red, and refuses to
 * save the setting for a control that clashes. While the page exists and its settings window is
 * active, hot-keys stay unloaded through HotKeyManager; they are reloaded when the window is
 * deactivated or closes, or when the page unloads. The Loaded handler must run before Unloaded,
 * since Unloaded detaches from the window that Loaded stored.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NLog;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Settings.Controls.HotKeyControl;

namespace WindowTop.UI.Settings.Views
{
    public partial class HotKeysView : Page
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Brush for a control whose combination is not shared. It is taken from the set-top
        /// control's initial foreground and reused for all sixteen edit controls, so it must be
        /// read before any check can paint that control red.
        /// </summary>
        private readonly Brush defaultHotKeyForeground;
        /// <summary>
        /// Maps HotKey.ToString() to the controls currently holding that combination; a list longer
        /// than one means a clash. Stale entries are pruned only on the next check, so a key can
        /// remain with an empty list.
        /// </summary>
        private readonly Dictionary<string, List<HotKeyEditControl>> usedHotKeys = new Dictionary<string, List<HotKeyEditControl>>();
        /// <summary>
        /// Set in the Loaded handler and null until then; Unloaded dereferences it to detach the
        /// window handlers.
        /// </summary>
        private SettingsWindow settingsWindow;
        /// <summary>
        /// Reads Values.HotKeys on every access, so each assignment below writes straight into the
        /// shared settings object.
        /// </summary>
        private static HotKeysType HotKeys => Values.HotKeys;

        /// <summary>
        ///     Is true when this HotKeys window is active.
        /// </summary>
        public static bool IsHotKeysWindowActive { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="HotKeysView"/> class.
        /// </summary>
        public HotKeysView()
        {
            this.InitializeComponent();

            // Set hotkeys.
            this.defaultHotKeyForeground = this.HotKeySetTopEditControl.Foreground;
            // Each control starts with its stored value, which may be null when the action has no
            // combination assigned.
            this.HotKeySetTopEditControl.HotKey = HotKeys.ActiveWinSetTop;
            this.HotKeyDisableAllSetTopEditControl.HotKey = HotKeys.AllWinsDisableSetTop;
            this.HotKeyOpacityEditControl.HotKey = HotKeys.ActiveWinSetOpacity;
            this.HotKeyToggleAnchorsHideEditControl.HotKey = HotKeys.ToggleAnchorsHide;
            this.HotKeyClickThroughEditControl.HotKey = HotKeys.ActiveWinSetClickThrough;
            this.HotKeyClickThroughAllEditControl.HotKey = HotKeys.AllTransWinsSetClickThrough;
            this.HotKeyDisableAllClickThroughEditControl.HotKey = HotKeys.AllWinsDisableClickThrough;
            this.HotKeyShrinkEditControl.HotKey = HotKeys.ActiveWinShrink;
            this.HotKeyShrinkAllEditControl.HotKey = HotKeys.AllWinsShrink;
            this.HotKeyShrinkInteractEditControl.HotKey = HotKeys.ActiveShrinkMouseInteract;
            this.HotKeyMinimizeAllShrinkEditControl.HotKey = HotKeys.AllWinsMinimizeShrinkWins;
            this.HotKeyDisableAllShrinkEditControl.HotKey = HotKeys.AllWinsDisableShrink;
            this.HotKeyGlassEditControl.HotKey = HotKeys.ActiveWinSetGlass;
            this.HotKeySetDarkEditControl.HotKey = HotKeys.ActiveWinSetDark;
            this.HotKeyAllWinsMinimizeEditControl.HotKey = HotKeys.AllWinsMinimize;
            this.EnableDisableToolbarEditControl.HotKey = HotKeys.EnableDisableToolbar;

            // Add events.
            this.OnHotKeyChangedEvent(this.HotKeySetTopEditControl);
            // These calls, together with the one just above, register every control in
            // usedHotKeys, so clashes already present in the stored settings show red as soon as
            // the page opens. Their results are ignored because nothing is saved at this point.
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllSetTopEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyOpacityEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyToggleAnchorsHideEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyClickThroughEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyClickThroughAllEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllClickThroughEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyShrinkEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyShrinkAllEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyShrinkInteractEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyMinimizeAllShrinkEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllShrinkEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyGlassEditControl);
            this.OnHotKeyChangedEvent(this.HotKeySetDarkEditControl);
            this.OnHotKeyChangedEvent(this.HotKeyAllWinsMinimizeEditControl);
            this.OnHotKeyChangedEvent(this.EnableDisableToolbarEditControl);

            // Unload hot-keys
            HotKeyManager.UnloadHotKeys();
            // The flag is set together with the unload above. It is cleared by Unloaded,
            // Deactivated and Closing, each of which also reloads hot-keys.
            IsHotKeysWindowActive = true;
        }

        private void HotKeysView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The hosting window is not reachable from the constructor, so it is looked up here.
            // The three subscriptions made here are undone in Unloaded.
            this.settingsWindow = SettingsWindow.GetFromDependencyObject(this);
            this.settingsWindow.Activated += OnSettingsWindowActivated;
            this.settingsWindow.Deactivated += OnSettingsWindowDeactivated;
            this.settingsWindow.Closing += OnSettingsWindowClosing;
        }

        private void HotKeysView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Leaving the page restores hot-keys. It also detaches from the window, so later
            // activation changes no longer flip the static flag for a page that is gone.
            IsHotKeysWindowActive = false;
            HotKeyManager.LoadHotKeys(true);
            this.settingsWindow.Activated -= OnSettingsWindowActivated;
            this.settingsWindow.Deactivated -= OnSettingsWindowDeactivated;
            this.settingsWindow.Closing -= OnSettingsWindowClosing;
        }

        /// <summary>
        /// Closing the settings window reloads hot-keys even if Unloaded has not run yet. The
        /// window handlers are static, so they touch only the static flag and the manager, not this
        /// page's fields.
        /// </summary>
        private static void OnSettingsWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            IsHotKeysWindowActive = false;
            HotKeyManager.LoadHotKeys(true);
        }

        /// <summary>
        /// When focus leaves the settings window, hot-keys are loaded again so they work elsewhere
        /// while the page stays open.
        /// </summary>
        private static void OnSettingsWindowDeactivated(object sender, EventArgs e)
        {
            IsHotKeysWindowActive = false;
            HotKeyManager.LoadHotKeys(true);
        }

        /// <summary>
        /// Mirror of the Deactivated handler: regaining focus clears hot-keys again and marks the
        /// page active.
        /// </summary>
        private static void OnSettingsWindowActivated(object sender, EventArgs e)
        {
            IsHotKeysWindowActive = true;
            HotKeyManager.UnloadHotKeys();
        }

        /// <summary>
        /// Re-checks clash state after a control's HotKey changed. It returns false only when that
        /// control now shares its combination with another control, and true otherwise, including
        /// when its HotKey is null. Pruning runs before registering, so a control that moved to a
        /// new combination no longer counts against its old one. Example: set-top and glass holding
        /// the same combination give a two-item list, both turn red, and the glass check returns
        /// false. After glass changes to another combination, pruning drops it from the old list,
        /// which keeps one item, so set-top returns to the default brush.
        /// </summary>
        private bool OnHotKeyChangedEvent(HotKeyEditControl hotKeyEditControl)
        {
            // Unload hot-keys.
            HotKeyManager.UnloadHotKeys();

            // Remove hot-keys that aren't used anymore.
            foreach (KeyValuePair<string, List<HotKeyEditControl>> items in this.usedHotKeys)
            {
                if (items.Value != null)
                {
                    // The index advances only when the item is kept, because RemoveAt shifts the
                    // next item into position x.
                    for (var x = 0; x < items.Value.Count;)
                    {
                        // For a control whose HotKey is now null, the ?. access yields null, which
                        // never equals the key, so cleared controls are removed as well.
                        if (!items.Key.Equals(items.Value[x].HotKey?.ToString()))
                        {
                            items.Value.RemoveAt(x);
                        }
                        else
                        {
                            x++;
                        }
                    }
                }
            }

            if (hotKeyEditControl.HotKey != null)
            {
                // Dictionary.Add throws on an existing key, hence the ContainsKey test first. Two
                // combinations count as the same only if their ToString results are equal.
                if (!this.usedHotKeys.ContainsKey(hotKeyEditControl.HotKey.ToString()))
                {
                    this.usedHotKeys.Add(hotKeyEditControl.HotKey.ToString(), new List<HotKeyEditControl>());
                }

                // Add current hot-key to the dictionary.
                List<HotKeyEditControl> currentList = this.usedHotKeys[hotKeyEditControl.HotKey.ToString()];

                // Prevents listing one control twice when it is re-checked with an unchanged
                // combination, which would make its list look like a clash with itself.
                if (currentList.Contains(hotKeyEditControl) == false)
                {
                    currentList.Add(hotKeyEditControl);
                }
            }
            else
            {
                // A cleared control was pruned from every list, so the recolouring loop below
                // never reaches it; its brush is reset here instead.
                hotKeyEditControl.Foreground = this.defaultHotKeyForeground;
            }

            var returnResult = true;

            // Show used hot-key in red.
            foreach (KeyValuePair<string, List<HotKeyEditControl>> items in this.usedHotKeys)
            {
                // Every control in a shared list turns red, not only the one just changed, so both
                // sides of a clash are visible.
                if (items.Value.Count > 1)
                {
                    foreach (HotKeyEditControl editControl in items.Value)
                    {
                        Control control = editControl;
                        control.Foreground = Brushes.Red;

                        // This is a reference comparison, so only clashes involving the control
                        // passed in make the result false. Red controls elsewhere on the page do
                        // not block this save.
                        if (control == hotKeyEditControl)
                        {
                            returnResult = false;
                        }
                    }
                }
                else
                {
                    // Lists of zero or one control get the default brush. This turns a former
                    // partner back to normal once its clash is gone.
                    foreach (HotKeyEditControl editControl in items.Value)
                    {
                        editControl.Foreground = this.defaultHotKeyForeground;
                    }
                }
            }

            return returnResult;
        }

        private void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Anchors");

            // On a clash the setting keeps its previous value, while the control still shows the
            // new combination in red.
            if (this.OnHotKeyChangedEvent(this.HotKeyToggleAnchorsHideEditControl) == false)
            {
                return;
            }

            HotKeys.ToggleAnchorsHide = this.HotKeyToggleAnchorsHideEditControl.HotKey;
            // This handler and the set-top one reload hot-keys right after saving. The other
            // change handlers leave them as the check left them, unloaded.
            HotKeyManager.LoadHotKeys(true);
        }

        private void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Set-Top");

            if (this.OnHotKeyChangedEvent(this.HotKeySetTopEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveWinSetTop = this.HotKeySetTopEditControl.HotKey;
            HotKeyManager.LoadHotKeys(true);
        }

        private void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Opacity");

            if (this.OnHotKeyChangedEvent(this.HotKeyOpacityEditControl) == false)
            {
                return;
            }

            // Saved only after a clash-free check. No reload follows, so the new value is written
            // to the settings without registering it.
            HotKeys.ActiveWinSetOpacity = this.HotKeyOpacityEditControl.HotKey;
        }

        private void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Click-Through");

            if (this.OnHotKeyChangedEvent(this.HotKeyClickThroughEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveWinSetClickThrough = this.HotKeyClickThroughEditControl.HotKey;
        }

        private void HotKeyClickThroughAllEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Click-Through All");

            if (this.OnHotKeyChangedEvent(this.HotKeyClickThroughAllEditControl) == false)
            {
                return;
            }

            // Same pattern: log, check, then save only when the check returned true.
            HotKeys.AllTransWinsSetClickThrough = this.HotKeyClickThroughAllEditControl.HotKey;
        }

        private void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Shrink");

            if (this.OnHotKeyChangedEvent(this.HotKeyShrinkEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveWinShrink = this.HotKeyShrinkEditControl.HotKey;
        }

        private void HotKeyShrinkInteractEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Shrink enable/disable mouse interact");

            if (this.OnHotKeyChangedEvent(this.HotKeyShrinkInteractEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveShrinkMouseInteract = this.HotKeyShrinkInteractEditControl.HotKey;
        }

        private void HotKeyShrinkAllEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Shrink All");

            if (this.OnHotKeyChangedEvent(this.HotKeyShrinkAllEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsShrink = this.HotKeyShrinkAllEditControl.HotKey;
        }

        private void HotKeyGlassEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Glass");

            if (this.OnHotKeyChangedEvent(this.HotKeyGlassEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveWinSetGlass = this.HotKeyGlassEditControl.HotKey;
        }

        private void HotKeySetDarkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Set dark");

            if (this.OnHotKeyChangedEvent(this.HotKeySetDarkEditControl) == false)
            {
                return;
            }

            HotKeys.ActiveWinSetDark = this.HotKeySetDarkEditControl.HotKey;
        }

        private void HotKeyDisableAllClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Disable click-through for all windows");

            if (this.OnHotKeyChangedEvent(this.HotKeyDisableAllClickThroughEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsDisableClickThrough = this.HotKeyDisableAllClickThroughEditControl.HotKey;
        }

        private void HotKeyDisableAllSetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Enable set-top mode for all windows");

            if (this.OnHotKeyChangedEvent(this.HotKeyDisableAllSetTopEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsDisableSetTop = this.HotKeyDisableAllSetTopEditControl.HotKey;
        }

        private void HotKeyDisableAllShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Disable shrink mode for all windows");

            if (this.OnHotKeyChangedEvent(this.HotKeyDisableAllShrinkEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsDisableShrink = this.HotKeyDisableAllShrinkEditControl.HotKey;
        }

        private void HotKeyMinimizeAllShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Minimize all shrink windows");

            if (this.OnHotKeyChangedEvent(this.HotKeyMinimizeAllShrinkEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsMinimizeShrinkWins = this.HotKeyMinimizeAllShrinkEditControl.HotKey;
        }

        private void HotKeyAllWinsMinimizeEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Minimize all windows");

            if (this.OnHotKeyChangedEvent(this.HotKeyAllWinsMinimizeEditControl) == false)
            {
                return;
            }

            HotKeys.AllWinsMinimize = this.HotKeyAllWinsMinimizeEditControl.HotKey;
        }

        private void EnableDisableToolbarEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            log.Info("HotKey - Enable/disable toolbar");

            if (this.OnHotKeyChangedEvent(this.EnableDisableToolbarEditControl) == false)
            {
                return;
            }

            HotKeys.EnableDisableToolbar = this.EnableDisableToolbarEditControl.HotKey;
        }

        private void RemoveSetTopHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Set-Top HotKey");

            // The control is cleared first so the check removes it from its list and restores the
            // colour of any former partner. The result is ignored because a null combination never
            // clashes, and the stored setting is nulled afterwards.
            this.HotKeySetTopEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeySetTopEditControl);
            HotKeys.ActiveWinSetTop = null;
        }

        private void RemoveOpacityHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Opacity HotKey");

            this.HotKeyOpacityEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyOpacityEditControl);
            HotKeys.ActiveWinSetOpacity = null;
        }

        private void RemoveClickThroughKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Click-Through HotKey");

            this.HotKeyClickThroughEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyClickThroughEditControl);
            HotKeys.ActiveWinSetClickThrough = null;
        }

        private void RemoveClickThroughAllHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Click-Through for all opacity windows HotKey");

            this.HotKeyClickThroughAllEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyClickThroughAllEditControl);
            HotKeys.AllTransWinsSetClickThrough = null;
        }

        private void RemoveShrinkHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Shrink HotKey");

            this.HotKeyShrinkEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyShrinkEditControl);
            HotKeys.ActiveWinShrink = null;
        }

        private void RemoveHotKeyShrinkInteract_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Shrink mouse interact HotKey");

            this.HotKeyShrinkInteractEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyShrinkInteractEditControl);
            HotKeys.ActiveShrinkMouseInteract = null;
        }

        private void RemoveShrinkAllHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Shrink for all windows HotKey");

            this.HotKeyShrinkAllEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyShrinkAllEditControl);
            HotKeys.AllWinsShrink = null;
        }

        private void RemoveGlassHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Glass HotKey");

            this.HotKeyGlassEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyGlassEditControl);
            HotKeys.ActiveWinSetGlass = null;
        }

        private void RemoveSetDarkHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset Dark Mode HotKey");

            this.HotKeySetDarkEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeySetDarkEditControl);
            HotKeys.ActiveWinSetDark = null;
        }

        private void OnDisableAllClickThroughDelete_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset disable click through mode for all windows HotKey");

            // Clearing here also returns a former red partner to the default brush if it is left
            // alone on that combination.
            this.HotKeyDisableAllClickThroughEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllClickThroughEditControl);
            HotKeys.AllWinsDisableClickThrough = null;
        }

        private void RemoveUnTopAllHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset untop all windows HotKey");

            this.HotKeyDisableAllSetTopEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllSetTopEditControl);
            HotKeys.AllWinsDisableSetTop = null;
        }

        private void RemoveUnShrinkAllHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset unshrink all windows HotKey");

            this.HotKeyDisableAllShrinkEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyDisableAllShrinkEditControl);
            HotKeys.AllWinsDisableShrink = null;
        }

        private void RemoveMinimizeAllShrinkHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset minimize all shrink windows HotKey");

            this.HotKeyMinimizeAllShrinkEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyMinimizeAllShrinkEditControl);
            // The check runs before the setting is nulled; the reverse order would change nothing,
            // since the check reads only the controls.
            HotKeys.AllWinsMinimizeShrinkWins = null;
        }

        private void RemoveAllWinsMinimizeHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Unset minimize all windows hotkey");

            this.HotKeyAllWinsMinimizeEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyAllWinsMinimizeEditControl);
            HotKeys.AllWinsMinimize = null;
        }

        private void EnableDisableToolbarEditControlRemove_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Remove hotkey for enable/disable toolbar");

            this.EnableDisableToolbarEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.EnableDisableToolbarEditControl);
            // Same clear, re-check, then null order as the other remove buttons; hot-keys stay
            // unloaded after the check.
            HotKeys.EnableDisableToolbar = null;
        }

        private void RemoveToggleAnchorsHideHotKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Info("Remove hotkey for enable/disable anchors");

            this.HotKeyToggleAnchorsHideEditControl.HotKey = null;
            this.OnHotKeyChangedEvent(this.HotKeyToggleAnchorsHideEditControl);
            // Removing this combination frees it, so a control later set to the same combination
            // no longer counts as a clash with this one.
            HotKeys.ToggleAnchorsHide = null;
        }
    }
}
