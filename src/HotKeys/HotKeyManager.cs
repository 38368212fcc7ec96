/*
 * Registers user-configured global hot keys against a hidden WPF window and turns the resulting
 * window messages into WindowManager actions. Initialize creates the window, hooks WndProc into
 * its message loop and then calls LoadHotKeys, so it must run before any load or unload.
 * LoadHotKeys and UnloadHotKeys share the hotKeysLoaded flag, which turns repeated calls into
 * no-ops; registering a changed set of keys therefore needs UnloadHotKeys first. Each HotKeyAction
 * value is used directly as the native hot-key id, which ties registration, unregistration and
 * dispatch together.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Logging;
using UiThread;
using WindowManagement;
using Unclassified.TxLib;
using WindowTop;
using WindowTop.DataUnits;

namespace HotKeys
{
	/// <summary>
	/// Responsible for managing global hotkeys
	/// Actions logic could be found in <see cref="WindowManager"/>
	/// </summary>
	public class HotKeyManager
	{
		/// <summary>
		/// The numeric values are passed as the id to RegisterHotKey and UnregisterHotKey and come
		/// back in wParam. Every member therefore needs a distinct value, and renumbering one
		/// changes all three paths together.
		/// </summary>
		public enum HotKeyAction
		{
			SetTopmostState = 1,

			Opacity = 2,

			ToggleHide = 3,

			EnableClickThrough = 4,

			EnableDisableAllClickThrough = 5,

			Shrink = 6,

			ShrinkAll = 7,

			EnableDisableActiveMouseInteraction = 8,

			Glass = 9,

			EnableDisableActiveDarkMode = 10,

			DisableAllClickThrough = 11,

			DisableAllSetTopmost = 12,

			DisableAllShrink = 13,

			MinimizeRestoreAllShrink = 14,

			MinimizeRestoreAllWindows = 15,

			DisableEnableToolbar = 16
		}

		private static readonly Logger2 Log = new Logger2("G4TFO");

		/// <summary>
		/// This is true between a completed LoadHotKeys and the next UnloadHotKeys. It is set even
		/// when some registrations failed, so a later LoadHotKeys returns early without retrying
		/// them.
		/// </summary>
		private static bool hotKeysLoaded;

		/// <summary>
		/// The window is never shown. It is kept in a static field so the object behind the handle
		/// stays referenced for the life of the process.
		/// </summary>
		private static Window hotKeyWindow;

		/// <summary>
		/// All hot keys are registered on this handle, so their messages arrive through the hook
		/// installed on it.
		/// </summary>
		private static IntPtr hotKeyWindowHandle;

		[DllImport("user32.dll")]
		private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint key);

		[DllImport("user32.dll")]
		private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

		public static void Initialize()
		{
			Log.Info("Init hotkeys manager");
			hotKeyWindow = new Window();
			// EnsureHandle creates the native window without showing it, which gives an HWND that
			// RegisterHotKey can target.
			hotKeyWindowHandle = new WindowInteropHelper(hotKeyWindow).EnsureHandle();
			// The hook has to be in place before LoadHotKeys registers keys, or presses would
			// reach the window with nothing to dispatch them. The ?. skips the hook if no
			// HwndSource is found for the handle.
			HwndSource.FromHwnd(hotKeyWindowHandle)?.AddHook(WndProc);
			Log.Info("Loading hotkeys");
			LoadHotKeys();
		}

		/// <summary>
		/// A null hotKey means the action has no binding, and it is skipped without any native
		/// call.
		/// </summary>
		private static void RegisterHotKeyAction(HotKeyAction id, HotKey hotKey, bool throwExceptionOnError)
		{
			if (hotKey != null)
			{
				// WPF Key values differ from Win32 virtual-key codes, so the key is converted
				// first. The modifiers are cast straight to the native flag word.
				uint key = (uint)KeyInterop.VirtualKeyFromKey(hotKey.Key);
				// A failed registration reaches KmA().JAd only when throwExceptionOnError is true.
				// Otherwise it is ignored, and LoadHotKeys goes on with the next action.
				if (!RegisterHotKey(hotKeyWindowHandle, (int)id, (uint)hotKey.Modifiers, key) && throwExceptionOnError)
				{
					AppHost.AppContext.KmA().JAd(string.Format("{0} {1}. {2}", Tx.T("Failed to register hot-key"), hotKey, Tx.T("This hot-key may be in use by another program")));
				}
			}
		}

		/// <summary>
		/// Returns false when hotKey equals the binding stored for any action other than id. The
		/// binding of id itself is skipped, so re-saving an action's current key passes. For
		/// example, id Opacity with hotKey equal to ActiveWinSetTop fails at the first check, while
		/// id SetTopmostState with the same key passes it. hotKey must not be null, since Equals is
		/// called on it.
		/// </summary>
		public static bool IsUniqueHotKey(HotKeyAction id, HotKey hotKey)
		{
			if (id != HotKeyAction.SetTopmostState && hotKey.Equals(Settings.hff().HotKeys.ActiveWinSetTop))
			{
				return false;
			}
			if (id != HotKeyAction.Opacity && hotKey.Equals(Settings.hff().HotKeys.ActiveWinSetOpacity))
			{
				return false;
			}
			if (id != HotKeyAction.ToggleHide && hotKey.Equals(Settings.hff().HotKeys.ToggleAnchorsHide))
			{
				return false;
			}
			if (id != HotKeyAction.EnableClickThrough && hotKey.Equals(Settings.hff().HotKeys.ActiveWinSetClickThrough))
			{
				return false;
			}
			if (id != HotKeyAction.EnableDisableAllClickThrough && hotKey.Equals(Settings.hff().HotKeys.AllTransWinsSetClickThrough))
			{
				return false;
			}
			if (id != HotKeyAction.Shrink && hotKey.Equals(Settings.hff().HotKeys.ActiveWinShrink))
			{
				return false;
			}
			if (id != HotKeyAction.EnableDisableActiveMouseInteraction && hotKey.Equals(Settings.hff().HotKeys.ActiveShrinkMouseInteract))
			{
				return false;
			}
			if (id != HotKeyAction.ShrinkAll && hotKey.Equals(Settings.hff().HotKeys.AllWinsShrink))
			{
				return false;
			}
			if (id != HotKeyAction.Glass && hotKey.Equals(Settings.hff().HotKeys.ActiveWinSetGlass))
			{
				return false;
			}
			if (id != HotKeyAction.EnableDisableActiveDarkMode && hotKey.Equals(Settings.hff().HotKeys.ActiveWinSetDark))
			{
				return false;
			}
			if (id != HotKeyAction.DisableAllClickThrough && hotKey.Equals(Settings.hff().HotKeys.AllWinsDisableClickThrough))
			{
				return false;
			}
			if (id != HotKeyAction.DisableAllSetTopmost && hotKey.Equals(Settings.hff().HotKeys.AllWinsDisableSetTop))
			{
				return false;
			}
			if (id != HotKeyAction.DisableAllShrink && hotKey.Equals(Settings.hff().HotKeys.AllWinsDisableShrink))
			{
				return false;
			}
			if (id != HotKeyAction.MinimizeRestoreAllShrink && hotKey.Equals(Settings.hff().HotKeys.AllWinsMinimizeShrinkWins))
			{
				return false;
			}
			if (id != HotKeyAction.MinimizeRestoreAllWindows && hotKey.Equals(Settings.hff().HotKeys.AllWinsMinimize))
			{
				return false;
			}
			if (id != HotKeyAction.DisableEnableToolbar && hotKey.Equals(Settings.hff().HotKeys.EnableDisableToolbar))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The guards run in order: the bm6 instance, then game mode, then the loaded flag, and any
		/// of them returns before anything is registered. After that all sixteen bindings are
		/// registered one by one with the same error mode.
		/// </summary>
		public static void LoadHotKeys(bool throwExceptionOnError = true)
		{
			if (AppHost.AppContext.bm6())
			{
				Log.Info("Avoid loading hotkeys in admin helper instance");
				return;
			}
			if (WindowManager.IsGameModeActive())
			{
				Log.Info("Loading hotkeys is blocked because game mode detected");
				return;
			}
			if (hotKeysLoaded)
			{
				Log.Info("No load needed");
				return;
			}
			Log.Info("Loading hotkeys");
			RegisterHotKeyAction(HotKeyAction.SetTopmostState, Settings.hff().HotKeys.ActiveWinSetTop, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.Opacity, Settings.hff().HotKeys.ActiveWinSetOpacity, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.ToggleHide, Settings.hff().HotKeys.ToggleAnchorsHide, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.EnableClickThrough, Settings.hff().HotKeys.ActiveWinSetClickThrough, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.EnableDisableAllClickThrough, Settings.hff().HotKeys.AllTransWinsSetClickThrough, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.Shrink, Settings.hff().HotKeys.ActiveWinShrink, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.EnableDisableActiveMouseInteraction, Settings.hff().HotKeys.ActiveShrinkMouseInteract, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.ShrinkAll, Settings.hff().HotKeys.AllWinsShrink, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.Glass, Settings.hff().HotKeys.ActiveWinSetGlass, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.EnableDisableActiveDarkMode, Settings.hff().HotKeys.ActiveWinSetDark, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.DisableAllClickThrough, Settings.hff().HotKeys.AllWinsDisableClickThrough, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.DisableAllSetTopmost, Settings.hff().HotKeys.AllWinsDisableSetTop, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.DisableAllShrink, Settings.hff().HotKeys.AllWinsDisableShrink, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.MinimizeRestoreAllShrink, Settings.hff().HotKeys.AllWinsMinimizeShrinkWins, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.MinimizeRestoreAllWindows, Settings.hff().HotKeys.AllWinsMinimize, throwExceptionOnError);
			RegisterHotKeyAction(HotKeyAction.DisableEnableToolbar, Settings.hff().HotKeys.EnableDisableToolbar, throwExceptionOnError);
			// Queues FKC on the toolbar window through the UI dispatcher at ApplicationIdle
			// priority once registration is done. It is not awaited here.
			UiDispatcher.RunInUiThread2(delegate
			{
				WindowManager.GetToolbarWindow().FKC();
			}, false, 1000, DispatcherPriority.ApplicationIdle, null);
			hotKeysLoaded = true;
		}

		/// <summary>
		/// Unregisters by id only, so it works whatever keys are now in settings. Ids that were
		/// never registered just make UnregisterHotKey return false, and that result is ignored.
		/// </summary>
		public static void UnloadHotKeys()
		{
			if (AppHost.AppContext.bm6())
			{
				Log.Info("Avoid hotkeys logic in admin helper instance");
				return;
			}
			if (!hotKeysLoaded)
			{
				Log.Info("No unload needed");
				return;
			}
			Log.Info("Unloading hotkeys");
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.SetTopmostState);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.EnableClickThrough);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.EnableDisableAllClickThrough);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.Glass);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.Opacity);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.ToggleHide);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.EnableDisableActiveDarkMode);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.Shrink);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.EnableDisableActiveMouseInteraction);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.ShrinkAll);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.DisableAllClickThrough);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.DisableAllSetTopmost);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.DisableAllShrink);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.MinimizeRestoreAllShrink);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.MinimizeRestoreAllWindows);
			UnregisterHotKey(hotKeyWindowHandle, (int)HotKeyAction.DisableEnableToolbar);
			hotKeysLoaded = false;
		}

		/// <summary>
		/// Sees every message sent to hotKeyWindow. It always returns zero and never sets handled,
		/// so all messages continue to default handling.
		/// </summary>
		private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// 786 (0x0312) is WM_HOTKEY. Its wParam holds the id given to RegisterHotKey, which is
			// cast back to HotKeyAction.
			if (msg == 786)
			{
				// An id with no matching case falls through and does nothing.
				switch ((HotKeyAction)(int)wParam.ToInt64())
				{
				case HotKeyAction.SetTopmostState:
					WindowManager.ToggleShrinkForCurrentWindow();
					break;
				case HotKeyAction.EnableClickThrough:
					WindowManager.FocusWindowUnderCursor();
					break;
				case HotKeyAction.EnableDisableAllClickThrough:
					WindowManager.EnableClickThrough();
					break;
				case HotKeyAction.Glass:
					WindowManager.ToggleCurrentWindowPinned();
					break;
				case HotKeyAction.Opacity:
					WindowManager.ToggleCurrentWindowGlass();
					break;
				case HotKeyAction.ToggleHide:
					WindowManager.ToggleDynamicAnchorMode();
					break;
				case HotKeyAction.EnableDisableActiveDarkMode:
					WindowManager.ToggleCurrentWindowOpacityMode();
					break;
				case HotKeyAction.Shrink:
					WindowManager.ToggleCurrentWindowEffects();
					break;
				case HotKeyAction.EnableDisableActiveMouseInteraction:
					WindowManager.ToggleActiveWindowPin();
					break;
				case HotKeyAction.ShrinkAll:
					WindowManager.EnableShrinkMode();
					break;
				case HotKeyAction.DisableAllClickThrough:
					WindowManager.DisableClickThrough();
					break;
				case HotKeyAction.DisableAllSetTopmost:
					WindowManager.UntopAllWindows();
					break;
				case HotKeyAction.DisableAllShrink:
					WindowManager.UnshrinkAllWindows();
					break;
				case HotKeyAction.MinimizeRestoreAllShrink:
					WindowManager.MinimizeAllShrunkWindows();
					break;
				case HotKeyAction.MinimizeRestoreAllWindows:
					WindowManager.MinimizeAllWindows();
					break;
				case HotKeyAction.DisableEnableToolbar:
					WindowManager.ToggleToolbar();
					break;
				}
			}
			return IntPtr.Zero;
		}
	}
}
