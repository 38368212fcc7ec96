/*
 * Registers system-wide hot keys with Windows for a fixed set of window actions and routes each
 * keypress to a WindowManager call. Init creates a hidden window, hooks its message procedure and
 * then loads the keys, so Init must run before any other call that uses the window handle. Each
 * action's enum value doubles as its Win32 hot-key id. LoadHotKeys registers the bindings read
 * from Settings, UnloadHotKeys releases them by id, and the shared hotKeysLoaded flag makes both
 * calls no-ops when repeated. To apply changed bindings, call UnloadHotKeys and then LoadHotKeys.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using HWND = System.IntPtr;
using Key = System.Windows.Input.Key;

namespace WindowTop.Managers
{
    public class HotKeyManager
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set after a load attempt even if some keys failed to register, and cleared only by
        /// UnloadHotKeys.
        /// </summary>
        static bool hotKeysLoaded;
        static Window hotKeysWindow;
        /// <summary>
        /// Owner handle for every registration; Windows identifies each hot key by this handle plus
        /// the action id.
        /// </summary>
        static HWND hotKeysHwnd;

        /// <summary>
        /// Returns false when the key combination is already registered, for example by another
        /// program.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool RegisterHotKey(
            IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool UnregisterHotKey(
            IntPtr hWnd, int id);

        public static void Init()
        {
            log.Info("Init hotkeys manager");

            hotKeysWindow = new Window();
            // EnsureHandle creates the native window without ever showing it, which is all that is
            // needed to receive WM_HOTKEY.
            hotKeysHwnd = new WindowInteropHelper(hotKeysWindow).EnsureHandle();
            var hwndSource = HwndSource.FromHwnd(hotKeysHwnd);
            // FromHwnd gives null for a handle that has no HwndSource, hence the null-conditional;
            // without the hook no hot key would ever fire.
            hwndSource?.AddHook(HotKeyHookProc);

            log.Info("Loading hotkeys");
            LoadHotKeys();
        }

        static void LoadHotKey(HotKeyActionId actionId, HotKey hotKey, bool showError)
        {
            // A null binding means the action has no key, so nothing is registered and no error is
            // shown.
            if (hotKey == null)
            {
                return;
            }

            // Cast straight to Win32 modifier flags, so the HotKey modifier values must equal them
            // (Alt 1, Control 2, Shift 4).
            var modifiers = (uint)hotKey.Modifiers;
            // Converts the WPF Key into the Windows virtual-key code that RegisterHotKey expects.
            var vk = (uint)KeyInterop.VirtualKeyFromKey(hotKey.Key);
            var regSuccess = RegisterHotKey(hotKeysHwnd, (int)actionId, modifiers, vk);

            // A failed key is only reported, never retried; the remaining keys are still
            // registered by LoadHotKeys.
            if (!regSuccess)
            {
                if (showError)
                {
                    var msgstr = $"{Unclassified.TxLib.Tx.T("Failed to register hot-key")} {hotKey}. {Unclassified.TxLib.Tx.T("This hot-key may be in use by another program")}";
                    App.ToastManager.ShowError(msgstr);
                }
            }
        }

        /// <summary>
        /// Returns false when hotKey, compared by HotKey.Equals, is already bound in the saved
        /// Settings to a different action. The check against the key's own action is skipped, so
        /// saving an unchanged binding passes. Example: checking Ctrl+T for Shrink while SetTop is
        /// saved as Ctrl+T fails the first test and returns false. Only saved settings are
        /// compared, not other unsaved edits, so every new action needs its own check here.
        /// </summary>
        public static bool IsHotKeyAvailable(HotKeyActionId actionId, HotKey hotKey)
        {
            // A cleared hotkey takes no keys from another action
            if (hotKey == null)
            {
                return true;
            }
            if (actionId != HotKeyActionId.SetTop && hotKey.Equals(Settings.Values.HotKeys.ActiveWinSetTop))
            {
                return false;
            }
            if (actionId != HotKeyActionId.Opacity && hotKey.Equals(Settings.Values.HotKeys.ActiveWinSetOpacity))
            {
                return false;
            }
            if (actionId != HotKeyActionId.ToggleAnchors && hotKey.Equals(Settings.Values.HotKeys.ToggleAnchorsHide))
            {
                return false;
            }
            if (actionId != HotKeyActionId.ClickThrough && hotKey.Equals(Settings.Values.HotKeys.ActiveWinSetClickThrough))
            {
                return false;
            }
            if (actionId != HotKeyActionId.AllWinsClickThrough && hotKey.Equals(Settings.Values.HotKeys.AllTransWinsSetClickThrough))
            {
                return false;
            }
            if (actionId != HotKeyActionId.Shrink && hotKey.Equals(Settings.Values.HotKeys.ActiveWinShrink))
            {
                return false;
            }
            if (actionId != HotKeyActionId.ShrinkMouseInteract && hotKey.Equals(Settings.Values.HotKeys.ActiveShrinkMouseInteract))
            {
                return false;
            }
            if (actionId != HotKeyActionId.ShrinkAll && hotKey.Equals(Settings.Values.HotKeys.AllWinsShrink))
            {
                return false;
            }
            if (actionId != HotKeyActionId.Glass && hotKey.Equals(Settings.Values.HotKeys.ActiveWinSetGlass))
            {
                return false;
            }
            if (actionId != HotKeyActionId.SetDark && hotKey.Equals(Settings.Values.HotKeys.ActiveWinSetDark))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.AllWinsDisableClickThrough && hotKey.Equals(Settings.Values.HotKeys.AllWinsDisableClickThrough))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.AllWinsDisableSetTop && hotKey.Equals(Settings.Values.HotKeys.AllWinsDisableSetTop))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.AllWinsDisableShrink && hotKey.Equals(Settings.Values.HotKeys.AllWinsDisableShrink))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.AllShrinkWinsMinimize && hotKey.Equals(Settings.Values.HotKeys.AllWinsMinimizeShrinkWins))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.AllWinsMinimize && hotKey.Equals(Settings.Values.HotKeys.AllWinsMinimize))
            {
                return false;
            }

            // See if it's already used for other action
            if (actionId != HotKeyActionId.EnableDisableToolbar && hotKey.Equals(Settings.Values.HotKeys.EnableDisableToolbar))
            {
                return false;
            }

            return true;
        }

        public static void LoadHotKeys(bool showErrors = true)
        {
            // Returns before the flag is touched, so a later call made after game mode ends can
            // still load the keys.
            if (WindowManager.IsGameModeDetected)
            {
                log.Info("Loading hotkeys is blocked because game mode detected");
                return;
            }
            else if(hotKeysLoaded)
            {
                log.Info("No load needed");
                return;
            }

            log.Info("Loading hotkeys");
            // Each binding is read from Settings at the moment of this call; the action id passed
            // here must match the case in HotKeyHookProc.
            LoadHotKey(HotKeyActionId.SetTop, Settings.Values.HotKeys.ActiveWinSetTop, showErrors);
            LoadHotKey(HotKeyActionId.Opacity, Settings.Values.HotKeys.ActiveWinSetOpacity, showErrors);
            LoadHotKey(HotKeyActionId.ToggleAnchors, Settings.Values.HotKeys.ToggleAnchorsHide, showErrors);
            LoadHotKey(HotKeyActionId.ClickThrough, Settings.Values.HotKeys.ActiveWinSetClickThrough, showErrors);
            LoadHotKey(HotKeyActionId.AllWinsClickThrough, Settings.Values.HotKeys.AllTransWinsSetClickThrough, showErrors);
            LoadHotKey(HotKeyActionId.Shrink, Settings.Values.HotKeys.ActiveWinShrink, showErrors);
            LoadHotKey(HotKeyActionId.ShrinkMouseInteract, Settings.Values.HotKeys.ActiveShrinkMouseInteract, showErrors);
            LoadHotKey(HotKeyActionId.ShrinkAll, Settings.Values.HotKeys.AllWinsShrink, showErrors);
            LoadHotKey(HotKeyActionId.Glass, Settings.Values.HotKeys.ActiveWinSetGlass, showErrors);
            LoadHotKey(HotKeyActionId.SetDark, Settings.Values.HotKeys.ActiveWinSetDark, showErrors);

            LoadHotKey(HotKeyActionId.AllWinsDisableClickThrough, Settings.Values.HotKeys.AllWinsDisableClickThrough, showErrors);
            LoadHotKey(HotKeyActionId.AllWinsDisableSetTop, Settings.Values.HotKeys.AllWinsDisableSetTop, showErrors);
            LoadHotKey(HotKeyActionId.AllWinsDisableShrink, Settings.Values.HotKeys.AllWinsDisableShrink, showErrors);
            LoadHotKey(HotKeyActionId.AllShrinkWinsMinimize, Settings.Values.HotKeys.AllWinsMinimizeShrinkWins, showErrors);
            LoadHotKey(HotKeyActionId.AllWinsMinimize, Settings.Values.HotKeys.AllWinsMinimize, showErrors);
            LoadHotKey(HotKeyActionId.EnableDisableToolbar, Settings.Values.HotKeys.EnableDisableToolbar, showErrors);

            // The toolbar menu is refreshed through the UI-thread helper so it picks up the
            // current bindings.
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                WindowManager.ToolBarMenu.LoadHotKeys();
            });

            // Set even when some registrations failed, so UnloadHotKeys will still try to release
            // every id.
            hotKeysLoaded = true;
        }

        public static void UnloadHotKeys()
        {
            if (!hotKeysLoaded)
            {
                log.Info("No unload needed");
                return;
            }

            log.Info("Unloading hotkeys");
            // Unregisters by id alone, without knowing the keys, and ignores the results. All 16
            // ids registered in LoadHotKeys are covered here, and a new action must be added to
            // this list as well.
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.SetTop);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.ClickThrough);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllWinsClickThrough);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.Glass);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.Opacity);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.ToggleAnchors);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.SetDark);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.Shrink);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.ShrinkMouseInteract);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.ShrinkAll);

            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllWinsDisableClickThrough);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllWinsDisableSetTop);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllWinsDisableShrink);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllShrinkWinsMinimize);
            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.AllWinsMinimize);

            UnregisterHotKey(hotKeysHwnd, (int)HotKeyActionId.EnableDisableToolbar);

            // Cleared so that the next LoadHotKeys re-reads Settings and registers again.
            hotKeysLoaded = false;
        }

        /// <summary>
        /// Receives every message sent to the hidden window, not only hot-key messages.
        /// </summary>
        static IntPtr HotKeyHookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg != WM_HOTKEY)
            {
                // Other messages return zero with handled left unchanged, so normal processing
                // continues.
                return IntPtr.Zero;
            }

            // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey; an id outside the
            // enum matches no case and does nothing.
            var actionId = (HotKeyActionId)wParam.ToInt64();

            switch (actionId)
            {
                case HotKeyActionId.SetTop:
                    WindowManager.ActiveWinToggleSetTop();
                    break;

                case HotKeyActionId.ClickThrough:
                    WindowManager.ActiveWinToggleClickThrough();
                    break;

                case HotKeyActionId.AllWinsClickThrough:
                    WindowManager.AllWinsEnableClickThrough();
                    break;

                case HotKeyActionId.Glass:
                    WindowManager.ActiveWinToggleSetGlass();
                    break;

                case HotKeyActionId.Opacity:
                    WindowManager.ActiveWinToggleSetOpacity();
                    break;

                case HotKeyActionId.ToggleAnchors:
                    WindowManager.ToggleAnchorsHide();
                    break;

                case HotKeyActionId.SetDark:
                    WindowManager.ActiveWinToggleSetDark();
                    break;

                case HotKeyActionId.Shrink:
                    WindowManager.ActiveWinToggleShrink();
                    break;

                case HotKeyActionId.ShrinkMouseInteract:
                    WindowManager.ActiveShrinkToggleMouseInteract();
                    break;

                case HotKeyActionId.ShrinkAll:
                    WindowManager.AllNonMinimizedWinsShrink();
                    break;

                case HotKeyActionId.AllWinsDisableClickThrough:
                    WindowManager.AllWinsDisableClickThrough();
                    break;

                case HotKeyActionId.AllWinsDisableSetTop:
                    WindowManager.UnTopAllWindows();
                    break;

                case HotKeyActionId.AllWinsDisableShrink:
                    WindowManager.UnShrinkAllWindows();
                    break;

                case HotKeyActionId.AllShrinkWinsMinimize:
                    WindowManager.MinimizeAllShrunkWindows();
                    break;

                case HotKeyActionId.AllWinsMinimize:
                    WindowManager.MinimizeAllWindows();
                    break;

                case HotKeyActionId.EnableDisableToolbar:
                    WindowManager.EnableDisableToolbar();
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// These values are the ids given to RegisterHotKey, so they must stay unique. Adding an
        /// action means a new value plus a setting, a LoadHotKey call, an UnregisterHotKey call, an
        /// IsHotKeyAvailable check and a hook case.
        /// </summary>
        public enum HotKeyActionId
        {
            SetTop = 1,
            Opacity = 2,
            ToggleAnchors = 3,
            ClickThrough = 4,
            AllWinsClickThrough = 5,
            Shrink = 6,
            ShrinkAll = 7,
            ShrinkMouseInteract = 8,
            Glass = 9,
            SetDark = 10,
            AllWinsDisableClickThrough = 11,
            AllWinsDisableSetTop = 12,
            AllWinsDisableShrink = 13,
            AllShrinkWinsMinimize = 14,
            AllWinsMinimize = 15,
            EnableDisableToolbar = 16,
        }
    }
}
