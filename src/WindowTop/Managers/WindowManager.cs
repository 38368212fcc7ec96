/*
 * Keeps a list of WindowItem objects that mirrors the visible, framed top-level windows, and
 * drives all per-window work from a polling loop. Init builds a hidden root window, the arrow and
 * toolbar, and the first list. Process must then be called again and again: every second it runs
 * per-item state checks, every two seconds it refreshes the list and lays out anchors, every five
 * seconds it runs an optional game-mode check, and on every call it handles the mouse hover. A
 * window whose HWND still exists but is hidden is parked in unlistedWindows, so a later scan can
 * revive the same item. Settings handlers and hotkey actions lock the Windows list, apply the
 * change to each item, and usually end with a toast.
 */
using Notifications.Wpf;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Unclassified.TxLib;
using WindowTop.Helpers;
using WindowTop.Helpers.WinComApi.WinComApiWrappers;
using WindowTop.Managers.AutoMoveManager.Common;
using WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl;
using WindowTop.Managers.AutoMoveManager.UIAutomationImpl;
using static WindowTop.Settings;
using static WindowTop.Settings.FeaturesType;
using WindowTop.UI;
using WindowTop.UI.Features.ShrinkBox;
using WindowTop.UI.Wizards.AnchorsTipsWizard;
using static WindowTop.Settings.FeaturesType.AnchorFeatureType;

namespace WindowTop.Managers
{
    /// <summary>
    /// Every member is static, so all callers share one state. The Windows list object is the lock
    /// that nearly every method takes. Monitor locks are reentrant, so a method holding it can call
    /// GetActiveWindow or another locking method on the same thread.
    /// </summary>
    public static class WindowManager
    {

        #region fields/properties

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// GWL_STYLE is the index passed to GetWindowLongPtr to read a window's style. The WS_
        /// values are Win32 style bits that the scan tests to decide whether a window has a frame.
        /// WS_EX_TRANSPARENT is tested against the extended style.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const uint WS_BORDER = 0x00800000;
        private const uint WS_CAPTION = 0x00C00000;
        private const uint WS_THICKFRAME = 0x00040000;
        private const uint WS_SYSMENU = 0x00080000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;
        private const uint WS_EX_TRANSPARENT = 0x00000020;
        /// <summary>
        /// Win32 event id that SignalShowWindowsEvent raises through NotifyWinEvent for the hidden
        /// helper window.
        /// </summary>
        private const int EVENT_OBJECT_SHOW = 0x8002;

        /// <summary>
        /// Stopwatches used to do things every X amount of time
        /// </summary>
		private static Stopwatch watch_1Sec, watch_2Sec, watch_5Sec;
        /// <summary>
        /// before objects are disposed by CleanWindows, they're put there.
        /// Let them some time so they can be restored to life in being put back into the list
        /// </summary>
        private static readonly Dictionary<IntPtr, WindowItem> unlistedWindows = new Dictionary<IntPtr, WindowItem>();

        /// <summary>
        /// Currently listed windows
        /// </summary>
		public static List<WindowItem> Windows { get; private set; } = new List<WindowItem>();
        /// <summary>
        /// Stores the top (by zorder) arrow located at the top of the window
        /// </summary>
        public static WTToolBarArrow TopArrow { get; private set; }
		/// <summary>
		/// The one toolbar shared by all windows. It opens either from the arrow (ShowedByArrow
		/// true) or from hovering a minimize button. The scan leaves its Hwnd out of the list.
		/// </summary>
		public static WTToolBar ToolBarMenu { get; private set; }
        /// <summary>
        /// The item that ProcessWindows last found under the cursor. Code that opens the toolbar
        /// reads it later, when that code runs on the UI thread.
        /// </summary>
        public static WindowItem CurrentWindow { get; private set; }
        /// <summary>
        /// Cursor position sampled at the start of each ProcessWindows call.
        /// ActiveWinToggleClickThrough and GetWindowBelowMouse read this last sample, not a fresh
        /// position.
        /// </summary>
        public static WindowTop.Helpers.Win32Native.POINT MousePos
        {
            get
            {
                return mousePos;
            }
        }
        /// <summary>
        /// False until SortWindowItemsByZOrder runs. UpdateWindowsList sets it back to false
        /// whenever a scan adds an item or changes a ZOrder.
        /// </summary>
        public static bool AlreadySorted { get; private set; } = false;
        /// <summary>
        /// Access to some WPF stuff
        /// </summary>
        public static Window RootWindow { get; private set; }

        /// <summary>
        /// Set by ToggleAnchorsHide while anchors are being hidden, and cleared whenever anchors
        /// are enabled again.
        /// </summary>
        public static bool IsAnchorsHiddenMode { get; private set; } = false;

        /// <summary>
        /// Gates ProcessAnchors inside Process and the covered-state refresh in OnWindowPosChanged.
        /// Init only reads it from settings when the app is activated.
        /// </summary>
        public static bool IsAnchorsEnabled { get; private set; } = false;

        /// <summary>
        /// While true, scans add nothing and CleanWindows removes every window that is not in
        /// shrink mode. It is written under the Windows lock.
        /// </summary>
        public static bool IsGameModeDetected { get; private set; } = false;

        /// <summary>
        /// Created on demand by LoadAutoMoveManagerIfNeeded and rebuilt by
        /// OnAutoMoveAlgorithmChanged. Process calls its PreProcess only while IsRunning is true.
        /// </summary>
        public static IAutoMoveManager AutoMoveManager { get; private set; } = null;

        /// <summary>
        /// In-memory copy of Values.ToolBar.Enabled that ProcessWindows reads. The toolbar toggles
        /// can change it without saving the setting.
        /// </summary>
        private static bool isToolbarEnabled;
        /// <summary>
        /// mousePosOld holds the previous sample, so ProcessWindows can tell whether the cursor
        /// moved since the last call.
        /// </summary>
        private static Win32Native.POINT mousePos, mousePosOld;
        /// <summary>
        /// Times how long the cursor has rested on the arrow. isArrowHoverTimeReset makes sure the
        /// stopwatch restarts once per hover, not on every call.
        /// </summary>
        private static Stopwatch watch_hoverArrow;
        private static bool isArrowHoverTimeReset;
        /// <summary>
        /// Times how long the cursor has rested on a minimize button before the toolbar opens. It
        /// runs only while such a hover is in progress.
        /// </summary>
        private static Stopwatch watch_showToolbar;
		/// <summary>
		/// Started in Init and restarted after each pass of per-item failure handling in
		/// ProcessWindows. This keeps those passes at least 2.5 seconds apart.
		/// </summary>
		private static Stopwatch watch_handleFailureEvents;
        /// <summary>
        /// Once registering the helper window class fails, this stays true and
        /// InitShowWindowsEventIfNeeded stops trying.
        /// </summary>
        private static bool fakeTLThumbInitFailed = false;
        private static IntPtr fakeTLThumb = IntPtr.Zero;
        /// <summary>
        /// The delegate is kept in a static field so it stays reachable and is not
        /// garbage-collected while native code holds the function pointer made from it.
        /// </summary>
        private static Win32Native.WndProc fakeTaskListThumbnailWndProc;

        /// <summary>
        /// Set once, in Init.
        /// </summary>
        public static bool IsWindows11OrLater { get; private set; }

        #endregion fields/properties

        /// <summary>
        /// Default settings per process, keyed by process name. OnDefaultOpacityChanged overwrites
        /// the opacity level of every entry.
        /// </summary>
        public static Dictionary<string, WindowItem.DefaultSettingsOfWindowProcess> WindowSettingsPerProcess { get; private set; } = new Dictionary<string, WindowItem.DefaultSettingsOfWindowProcess>();

        /// <summary>
        /// Keyed by process name. Emptied when anchors are disabled, and by
        /// OnAnchorTitleForDuplicatesChanged unless titles for duplicate icons stay on.
        /// </summary>
        public static Dictionary<string, ICollection<WindowItem>> VisibleAnchorsPerProcess = new Dictionary<string, ICollection<WindowItem>>();

        public static VirtualDesktopManagerWrapper VirtualDesktopManager { get; } = new VirtualDesktopManagerWrapper();

        /// <summary>
        /// Cache for DefaultAutoMoveAlgorithmType; null until it is first read.
        /// </summary>
        private static AutoMoveAlgorithmType? defaultAutoMoveAlgorithmType = null;

        public static AutoMoveAlgorithmType DefaultAutoMoveAlgorithmType {
            get => GetDefaultAutoMoveAutoMoveAlgorithm();
        }

        /// <summary>
        /// Must run before Process or any scan. Later code uses TopArrow, ToolBarMenu and the
        /// stopwatches created here without null checks.
        /// </summary>
        public static void Init()
        {
            log.Info("Init()");

            // needed to get monitors changed events, even thought it's a dummy implementation
            InitRootWindow();

            // The arrow and toolbar are created before the first scan, because the scan compares
            // each HWND with their Hwnd values to leave them out.
            TopArrow = new WTToolBarArrow();
			ToolBarMenu = new WTToolBar(false);
            mousePos = new Win32Native.POINT();
            mousePosOld = new Win32Native.POINT();
			watch_hoverArrow = new Stopwatch();
            watch_showToolbar = new Stopwatch();
            watch_handleFailureEvents = Stopwatch.StartNew();

            IsWindows11OrLater = Utils.IsWindows11OrLater();

            // setup the initial list of windows
            var windows = Windows;
            // The first scan passes false for skipInVisibleWindows, so hidden windows get items
            // too. If they are still hidden at the first two-second pass of Process, CleanWindows
            // parks them. AlreadySorted is still false here, so the first anchor pass sorts the
            // list.
            GetNewWindowsAndRefreshZOrders(ref windows, true, false, true);

            isToolbarEnabled = Values.ToolBar.Enabled;

            // Anchors and the anchor tips wizard are turned on only for an activated copy.
            // Otherwise IsAnchorsEnabled keeps its default of false.
            if (App.ActivationManager.IsActivated) {
                IsAnchorsEnabled = Values.Features.Anchor.Enabled;
                if (IsAnchorsEnabled) {
                    AnchorsTipsWizard.ShowIfNeeded();
                }
            }

            // These timers start last, so the first one-second and two-second passes of Process
            // come that long after Init, not at once.
            watch_1Sec = Stopwatch.StartNew();
			watch_2Sec = Stopwatch.StartNew();
            // watch_5Sec is created only through OnGameModeCheckEnabled. While it is null, Process
            // skips the game-mode check entirely.
            if (Values.Exclusions.DisableOnGameMode) {
                OnGameModeCheckEnabled();
            }
        }

        /// <summary>
        /// The root window is never shown. EnsureHandle creates its HWND anyway, so the hook can
        /// receive broadcast messages such as WM_DISPLAYCHANGE.
        /// </summary>
        private static void InitRootWindow()
        {
            RootWindow = new Window();
            // Get HwndSource from handle of helper window created above
            HwndSource hwndSrc = HwndSource.FromHwnd(new WindowInteropHelper(RootWindow).EnsureHandle());
            // Subscribe to Win32 window messages
            hwndSrc?.AddHook(new HwndSourceHook(RootWindowProc));
        }

        /// <summary>
        /// Win32 message handler of root UI window
        /// </summary>
        private static IntPtr RootWindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Only monitor layout changes are handled. handled stays false and zero is returned,
            // so WPF still processes every message as usual.
            switch (msg) {
                case Win32Native.WM_DISPLAYCHANGE:
                    log.Info("Detected monitor configuration change");
                    HandleMonitorsChangedEvent();
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Resolved on first use and cached. It is capture-based when AutoMoveManagerGCImpl reports
        /// support on this system, and UI Automation based otherwise, so it never changes while the
        /// process runs.
        /// </summary>
        private static AutoMoveAlgorithmType GetDefaultAutoMoveAutoMoveAlgorithm() {
            if (defaultAutoMoveAlgorithmType is null) {
                if (AutoMoveManagerGCImpl.IsSupportedOnSystem) {
                    defaultAutoMoveAlgorithmType = AutoMoveAlgorithmType.CaptureBased;
                } else {
                    defaultAutoMoveAlgorithmType = AutoMoveAlgorithmType.IUIABased;
                }
            }
            return (AutoMoveAlgorithmType) defaultAutoMoveAlgorithmType;
        }

        /// <summary>
        /// Does nothing once a manager exists. OnAutoMoveAlgorithmChanged disposes it and sets it
        /// to null first, to force a rebuild with the new setting.
        /// </summary>
        public static void LoadAutoMoveManagerIfNeeded() {
            if (AutoMoveManager is null) {
                // A Default setting maps to the system default. For example, on a system without
                // capture support, Default becomes IUIABased and an AutoMoveManagerUIAutImpl is
                // created.
                AutoMoveAlgorithmType itemType = Values.Features.Anchor.AutoMoveAlgorithm;
                if (itemType == AutoMoveAlgorithmType.Default) {
                    itemType = DefaultAutoMoveAlgorithmType;
                }
                // The default label shares the CaptureBased branch, so any value that matches no
                // case gets the capture-based manager.
                switch (itemType) {
                    default:
                    case AutoMoveAlgorithmType.CaptureBased:
                        AutoMoveManager = new AutoMoveManagerGCImpl();
                        break;
                    case AutoMoveAlgorithmType.IUIABased:
                        AutoMoveManager = new AutoMoveManagerUIAutImpl();
                        break;
                }
            }
        }

        public static void OnGameModeCheckEnabled()
        {
            log.Debug("OnGameModeCheckEnabled()");
            // The timer is restarted here and a check runs at once, so game mode is noticed right
            // away and then every five seconds.
            watch_5Sec = Stopwatch.StartNew();
            ProcessGameModeCheck();
        }

        /// <summary>
        /// Leaves game mode at once and reloads hotkeys with true, all under the Windows lock that
        /// ProcessGameModeCheck also takes. The null-conditional stop covers the case where
        /// checking was never enabled.
        /// </summary>
        public static void OnGameModeCheckDisabled()
        {
            log.Debug("OnGameModeCheckDisabled()");
            watch_5Sec?.Stop();
            lock (Windows) {
                IsGameModeDetected = false;
                HotKeyManager.LoadHotKeys(true);
            }
        }

        /// <summary>
        /// Supposed to be only called from UI thread
        /// </summary>
        public static void OnProgramDisabled()
		{
			// First releases every item through ClearAllWindows, then hides the arrow, which may
			// still point at one of them.
			ClearAllWindows();
			if (TopArrow.IsShown)
				TopArrow.HideArrow();
		}

		/// <summary>
		/// Supposed to be only called from UI thread
		/// </summary>
		public static void OnProgramEnabled()
		{
		}//end OnProgramEnabled

        /// <summary>
        /// Items are released with OnWindowUnlisted(true), the same flag CleanWindows uses for
        /// windows that no longer exist. They are not parked in unlistedWindows, so a later scan
        /// builds fresh items.
        /// </summary>
        public static void ClearAllWindows()
        {
            if (Windows == null) {
                return;
            }
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.OnWindowUnlisted(true);
                };
                Windows.Clear();
            }
        }

		/// <summary>
		/// A cheap guard used by ProcessAnchors. It relies on AlreadySorted being reset whenever a
		/// scan changes a ZOrder value.
		/// </summary>
		public static void SortWindowItemsByZOrderIfNeeded()
        {
            if (AlreadySorted) {
                return;
            }
            SortWindowItemsByZOrder();
        }

		/// <summary>
		/// Sorts by ZOrder, smallest first. Scans number windows from the top of the z-order down,
		/// so index 0 is the topmost listed window. Every caller in this class holds the Windows
		/// lock.
		/// </summary>
		public static void SortWindowItemsByZOrder()
		{
            // make sure the list is sorted and lined up
            Windows.Sort(delegate (WindowItem item1, WindowItem item2) {
                // List.Sort is not stable, so items with equal ZOrder may swap places from one
                // sort to the next.
                return item1.ZOrder.CompareTo(item2.ZOrder);
            });
            AlreadySorted = true;
        }

        /// <summary>
        ///  LOCK before calling this
        /// </summary>
        public static bool IsExistingWindowTrulyVisible(IntPtr hwnd)
        {
            // A window counts only if Win32 reports it visible, it is not one of the invisible
            // Windows 10 background app windows, and it is on the current virtual desktop. A
            // window on another desktop fails this test even though it exists.
            return Win32Native.IsWindowVisible(hwnd) && !Win32Wrapper.IsInvisibleWin10BackgroundAppWindow(hwnd) && VirtualDesktopManager.IsWindowOnCurrentVirtualDesktop(hwnd);
        }

        /// <summary>
        /// Called every two seconds from Process. CleanWindows first removes windows that closed or
        /// are hidden. The scan then adds new windows and refreshes ZOrder values, and a true
        /// result marks the list for sorting before anchors are laid out.
        /// </summary>
        public static void UpdateWindowsList()
        {
            // refresh which windows are still open
            lock (Windows) {
                CleanWindows();
                var windows = Windows;
                if (GetNewWindowsAndRefreshZOrders(ref windows, true, true)) {
                    AlreadySorted = false;
                }
            }
        }

        /// <summary>
        /// The caller holds the Windows lock. The index moves on only when an item is kept, because
        /// RemoveAt shifts the next item into the current slot.
        /// </summary>
        private static void CleanWindows()
        {
            // release parked items whose window no longer exists
            foreach (IntPtr parkedHwnd in unlistedWindows.Keys.ToList()) {
                if (!Win32Wrapper.WinExists(parkedHwnd)) {
                    WindowItem parkedItem = unlistedWindows[parkedHwnd];
                    unlistedWindows.Remove(parkedHwnd);
                    log.Info($"Removing unlisted WindowItem {parkedItem.GetTitleWithProcessName()}");
                    parkedItem.OnWindowUnlisted(true);
                }
            }

            // remove any windows that don't still exist
            for (int i = 0; i < Windows.Count;) {
                WindowItem item = Windows[i];
                bool winExists = Win32Wrapper.WinExists(item.Hwnd);
                bool itemIsVisible;

                // In game mode only existing windows in shrink mode survive. For example, a
                // visible window that is not shrunk gets parked, because its HWND still exists.
                if (IsGameModeDetected) {
                    itemIsVisible = winExists && item.IsShrinkMode;
                } else {
                    itemIsVisible = winExists;
                }
                // A shrunk window stays listed even when it is not truly visible, because the test
                // stops at IsShrinkMode.
                if (itemIsVisible) {
                    itemIsVisible = item.IsShrinkMode || IsExistingWindowTrulyVisible(item.Hwnd);
                }

                if (!itemIsVisible) {
                    // A window that exists but is hidden is parked with OnWindowUnlisted(false),
                    // so a later scan can revive the same item. A window whose HWND is gone is
                    // taken out of the parking map and released with OnWindowUnlisted(true).
                    if (winExists) {
                        log.Info($"Unlisting WindowItem {item.GetTitleWithProcessName()}");
                        // they may come back, so let them some time (30 seconds) before being totally removed
                        if (!unlistedWindows.ContainsKey(item.Hwnd)) {
                            unlistedWindows.Add(item.Hwnd, item);
                        }
                        item.OnWindowUnlisted(false);
                    } else {
                        log.Info($"Removing WindowItem {item.GetTitleWithProcessName()}");
                        if (unlistedWindows.ContainsKey(item.Hwnd)) {
                            unlistedWindows.Remove(item.Hwnd);
                        }
                        item.OnWindowUnlisted(true);
                    }
                    Windows.RemoveAt(i);
                } else {
                    i++;
                }
            }
        }

        /// <summary>
        /// Walks every top-level window from the top of the z-order down. It skips hidden windows,
        /// the tool's own windows, control-class windows and frameless windows, refreshes ZOrder on
        /// known items, and appends new or revived items. Returns true when the caller must sort
        /// again. ZOrder is the walk position and counts skipped windows too: if the walk meets a
        /// hidden window, then the toolbar, then a listed window, that item gets ZOrder 2.
        /// </summary>
        public static bool GetNewWindowsAndRefreshZOrders(ref List<WindowItem> windows, bool filterIgnoredWindows = true, bool skipInVisibleWindows = true, bool processWindowAdded = true)
		{
            // In game mode no window is added and no ZOrder changes.
            if (IsGameModeDetected) {
                return false;
            }

            bool needToSort = false;
			IntPtr hwnd = Win32Native.GetTopWindow(IntPtr.Zero);
			// i also increases for every HWND that continue skips, because the for loop's
			// increment runs on continue as well.
			for (int i = 0; hwnd != IntPtr.Zero; hwnd = Win32Native.GetWindow(hwnd, Win32Native.GW_HWNDNEXT), i++)
			{
                if (skipInVisibleWindows && !IsExistingWindowTrulyVisible(hwnd)) {
                    continue; // ignore hidden/windows not in the taskbar
                }

                // The tool's own arrow and toolbar are never listed.
                if (hwnd == ToolBarMenu.Hwnd || hwnd == TopArrow.Hwnd) {
                    continue; // don't include process windows
                }

                string windowText = Win32Wrapper.GetWindowText(hwnd);
                string windowClass = null;
                // The first filter is the title. Untitled windows, the desktop and the tool's own
                // named helper windows are skipped. The shrink window bypasses the class and frame
                // checks, so its windowClass stays null.
                switch (windowText) {
                    case "":
                    case "Program Manager":
                    case "WINDOWTOP_TRAY_CONTEXT_MENU":
                    case "WINDOWTOP_TOAST_WINDOW":
                    case "WINDOWTOP_TOOLBAR_MENU":
                    case "WINDOWTOP_WIDGET_ADS_WINDOW":
                        continue;
                    case "WINDOWTOP_SHRINK_GUI":
                        break;
                    default:
                        windowClass = Win32Wrapper.GetWindowClassName(hwnd);
                        // Windows whose class name is in this list are never listed.
                        switch (windowClass) {
                            case "Button":
                            case "ComboBoxEx32":
                            case "ComboBox":
                            case "Edit":
                            case "SysLink":
                            case "Static":
                            case "SysIPAddress32":
                            case "SysHeader32":
                            case "SysListView32":
                            case "ListBox":
                            case "#32768":
                            case "msctls_progress32":
                            case "RichEdit":
                            case "RichEdit20A":
                            case "RichEdit20W":
                            case "RichEdit50W":
                            case "ScrollBar":
                            case "msctls_trackbar32":
                            case "msctls_updown32":
                            case "msctls_statusbar32":
                            case "SysTabControl32":
                            case "ToolbarWindow32":
                            case "tooltips_class32":
                            case "#32774":
                            case "ReBarWindow32":
                            case "SysTreeView32":
                            case "SysDragImage":
                            case "Windows.UI.Core.CoreWindow":
                                continue;
                        };

                        // Keeps only windows with at least one of these: border, caption, resizing
                        // frame, system menu or maximize box. A style with none of these bits
                        // gives zero after the mask, and the window is skipped.
                        uint style = Win32Native.GetWindowLongPtr(hwnd, GWL_STYLE);
                        bool hasFrame = (style & (WS_BORDER | WS_CAPTION | WS_THICKFRAME | WS_SYSMENU | WS_MAXIMIZEBOX)) != 0;
                        if (!hasFrame)
                            continue;
                        break;
                }

                // A linear search for each HWND visited, so one walk costs roughly the number of
                // top-level windows times the list size.
                WindowItem item = windows.Find(x => x.Hwnd == hwnd);
                if (item != null) {
                    // Only a changed position requests a sort. An unchanged ZOrder leaves
                    // needToSort as it was.
                    if (i != item.ZOrder) {
                        item.ZOrder = i;
                        needToSort = true;
                    }
                }
                else {
                    WindowItem newItem;
                    // When a parked item's HWND shows up again, that item is revived with its
                    // state, instead of building a new WindowItem. It also skips the opacity,
                    // transparency and exclusion checks below.
                    if (unlistedWindows.ContainsKey(hwnd)) {
                        newItem = unlistedWindows[hwnd];
                        unlistedWindows.Remove(hwnd);
                        log.Info($"Adding unlisted WindowItem \"{windowText}\"");
                    }
                    else {
                        // A shrink window is attached to the listed item whose
                        // ShrinkManagerItem.ShrinkBoxItem has this HWND. If no such parent exists,
                        // the window is skipped and the next scan tries again.
                        if (windowText == "WINDOWTOP_SHRINK_GUI") {
                            WindowItem? firstParentWindowItem = null;
                            foreach (var windowItem in windows.Where(windowItem => {
                                ShrinkManagerItem shrinkManagerItem = windowItem.ShrinkManagerItem;
                                if (shrinkManagerItem is null) {
                                    return false;
                                }
                                ShrinkBoxItem shrinkBoxItem = shrinkManagerItem.ShrinkBoxItem;
                                IntPtr? shrinkBoxHwnd = shrinkBoxItem?.Hwnd;
                                if (!shrinkBoxHwnd.HasValue) {
                                    return false;
                                }
                                return shrinkBoxHwnd.Value == hwnd;
                            })) {
                                firstParentWindowItem = windowItem;
                            }
                            if (firstParentWindowItem is null) {
                                log.Error("Can't find the parent window of this shrink box");
                                continue;
                            }

                            // If the constructor throws, the error is logged and the window
                            // skipped, so the walk goes on; the next scan tries this window again.
                            try {
                                newItem = new WindowItem(hwnd, windowClass, firstParentWindowItem, -1);
                            } catch (Exception e) {
                                log.Error($"Failed to create WindowItem instance, exception: {e}");
                                continue;
                            }
                        } else {
                            byte opacity = Win32Wrapper.GetWindowOpacity(hwnd);
                            // A window carrying the PROP_WINDOWTOP_SHRINK_ENABLED property is kept
                            // even if it is fully transparent or click-through. Without it,
                            // opacity 0 or the WS_EX_TRANSPARENT extended style excludes the
                            // window.
                            bool shrinkEnabled = Win32Native.GetProp(hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED") != IntPtr.Zero;
                            if (!shrinkEnabled && (opacity == 0 || (Win32Wrapper.GetWindowExStyle(hwnd) & WS_EX_TRANSPARENT) != 0)) {
                                continue; // Must be a working invisible window (like visual studio one) or some sort of a working-proxy window
                            }

                            // Same rule as above: a constructor failure skips only this window,
                            // for this scan.
                            try {
                                newItem = new WindowItem(hwnd, windowClass, null, opacity, shrinkEnabled);
                            } catch (Exception e) {
                                log.Error($"Failed to create WindowItem instance, exception: {e}");
                                continue;
                            }

                            // The exclusion test needs the item's ProcessName, so the item is
                            // built first and dropped if its process is excluded. Init and both
                            // periodic scans pass true here.
                            if (filterIgnoredWindows && Values.Exclusions.ShouldBeIgnored(newItem.ProcessName)) {
                                continue;
                            }
                        }

                        log.Info($"Adding new WindowItem \"{windowText}\"");
                    }
                    // New and revived items take the walk position as ZOrder and always request a
                    // sort, because they are appended at the end of the list.
                    newItem.ZOrder = i;
                    windows.Add(newItem);
                    needToSort = true;
                    
                    // let the new window know we've added it to the list
                    if (processWindowAdded) {
                        // Every caller in this class passes true, so each added item is notified.
                        // With false the item would be added without notice.
                        newItem.OnWindowAdded();
                    }
                }
            }
			return needToSort;
		}

        /// <summary>
        /// Creates a hidden helper window of class TaskListThumbnailWnd when none exists yet: a
        /// zero-sized popup tool window off-screen at -9999,-9999. SignalShowWindowsEvent needs it
        /// as the HWND to raise events for.
        /// </summary>
        private static void InitShowWindowsEventIfNeeded()
        {
            if (fakeTLThumbInitFailed) {
                // don't insist
                return;
            }

            if (fakeTLThumb == IntPtr.Zero) {
                fakeTaskListThumbnailWndProc = Win32Native.DefWindowProc;
                Win32Native.WNDCLASSEX wndClassItem = new Win32Native.WNDCLASSEX();
                // cbSize must equal the marshalled size of the structure for RegisterClassEx to
                // accept it.
                wndClassItem.cbSize = Marshal.SizeOf(typeof(Win32Native.WNDCLASSEX));
                wndClassItem.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(fakeTaskListThumbnailWndProc);
                wndClassItem.hInstance = Win32Native.GetModuleHandle(IntPtr.Zero);
                wndClassItem.lpszClassName = "TaskListThumbnailWnd";
                // RegisterClassEx returns zero on failure. The flag then blocks every later
                // attempt, and SignalShowWindowsEvent does nothing from then on.
                if (Win32Native.RegisterClassEx(ref wndClassItem) == 0) {
                    log.Error("Failed to register class for fake TaskListThumbnailWnd");
                    fakeTLThumbInitFailed = true;
                    return;
                }

                // If CreateWindowEx fails, fakeTLThumb stays zero and SignalShowWindowsEvent
                // returns without raising the event.
                fakeTLThumb = Win32Native.CreateWindowEx(
                        Win32Native.WS_EX_TOOLWINDOW,
                        "TaskListThumbnailWnd", "TaskListThumbnailWnd_Fake",
                        Win32Native.WS_POPUP, -9999, -9999, 0, 0,
                        IntPtr.Zero, IntPtr.Zero, wndClassItem.hInstance, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Raises EVENT_OBJECT_SHOW for the helper window with object id 0 and child id 0. The
        /// window is created on the first call.
        /// </summary>
        public static void SignalShowWindowsEvent()
        {
            InitShowWindowsEventIfNeeded();
            if (fakeTLThumb == IntPtr.Zero) {
                return;
            }
            Win32Native.NotifyWinEvent(EVENT_OBJECT_SHOW, fakeTLThumb, 0, 0);
        }

        /// <summary>
        /// Runs on every call to Process. From the cursor and each listed window's rectangle, it
        /// decides whether the title-bar arrow or the toolbar should show, and it lifts or restores
        /// opacity on hover. It calls item.Process for every item that is not shrinking, and every
        /// 2.5 seconds it runs failure handling for all items. UI changes go to the UI thread
        /// through RunInUiThread.
        /// </summary>
        public static void ProcessWindows()
        {
            bool mouseMoved = false;
            Win32Native.GetCursorPos(out mousePos);
            // mouseMoved is true only on the first call after the cursor changes position. The
            // minimize-button probe below uses it so it does not repeat WindowFromPoint while the
            // cursor rests.
            if (mousePos.X != mousePosOld.X || mousePos.Y != mousePosOld.Y) {
                mousePosOld = mousePos;
                mouseMoved = true;
            }

            // Both flags start false on each call. Once either is true, the per-window hover tests
            // below are skipped. A dragged or hovered arrow, or a toolbar opened without the
            // arrow, therefore keeps the focus until it lets go.
            bool arrowShouldBeShown = false;
            bool toolbarShouldBeShown = false;
            bool isOverArrow = false;
            if ((bool) TopArrow?.IsShown) {
                if ((bool) TopArrow?.IsDragging) {
                    arrowShouldBeShown = true;
                    if ((bool)ToolBarMenu?.IsShown) {
                        // hide the toolbar when the user is dragging the top arrow
                        WpfHelpers.RunInUiThread(ToolBarMenu.HideToolBar);
                    }
                }

                // Hovering the arrow itself also keeps it shown. isOverArrow later drives the 500
                // ms wait before the toolbar opens from the arrow.
                isOverArrow = Win32Wrapper.PointIsHoveredWnd(TopArrow.Hwnd, mousePos);
                if (isOverArrow) {
                    arrowShouldBeShown = true;
                }
            }
            // This method never hides a toolbar that was opened from a minimize-button hover. It
            // only marks the toolbar as shown, which pauses the hover tests below.
            if ((bool)ToolBarMenu?.IsShown) {
                // see if mouse is over the toolbar
                if (!ToolBarMenu.ShowedByArrow) {
                    toolbarShouldBeShown = true;
                }
            }

            // Decided once per call, so every item in this pass gets the same answer. The
            // stopwatch is restarted after the loop.
            bool handleFailureEvents = watch_handleFailureEvents.Elapsed.TotalMilliseconds >= 2500;
            // The whole pass holds the Windows lock, so scans and actions wait until it ends.
            lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
                    // Items that are shrunk or changing shrink state skip position updates, hover
                    // logic and item.Process here, but they still get failure handling.
                    if (item.IsShrinkMode || item.ShrinkStateChanging) {
                        // processed separately
                        if (handleFailureEvents) {
                            item.HandleFailuresEvents();
                        }
                        continue;
                    }
                    // Positions are refreshed before the hover test, so X, Y, XSize and YSize
                    // match the window's current rectangle.
                    item.UpdateWinPosAndStyle();
                    if (!arrowShouldBeShown && !toolbarShouldBeShown) {
                        // An inclusive rectangle test: a window at X 100 with XSize 200 covers
                        // cursor X from 100 to 300. Items are visited in list order, so when
                        // windows overlap, the first one that sets a flag wins and later items
                        // skip this block.
                        if (mousePos.Y >= item.Y && mousePos.Y <= item.Y + item.YSize && mousePos.X >= item.X && mousePos.X <= item.X + item.XSize) {
                            // Caches the costly PointIsHoveredWnd result for this item. Null means
                            // it has not been computed yet, and the ??= uses below reuse it.
                            bool? isHovered = null;
                            if (isToolbarEnabled) {
                                // Arrow mode applies when minimize-hover is off, or when the
                                // window is click-through or fullscreen. Otherwise the toolbar is
                                // tied to the minimize button, and arrow mode is the fallback.
                                bool showArrowAndToolbar = !Values.ToolBar.ShowOnMinimizeHover  // minimize feature disabled
                                    || item.IsClickThrough
                                    || item.IsFullscreen;
                                if (!showArrowAndToolbar) {
                                    // Inside the title-bar button band, arrow mode is used when
                                    // another window is the one hovered, or when this window shows
                                    // no minimize button. Below the band, arrow mode is used as
                                    // well.
                                    if (mousePos.Y <= item.Y + item.TitleBarMinimizeButtonHeight) {
                                        // is above arrow
                                        isHovered = Win32Wrapper.PointIsHoveredWnd(item.Hwnd, mousePos);
                                        if (isHovered == true) {
                                            // The WindowFromPoint probe runs only when the cursor
                                            // has just moved and no minimize button has been seen
                                            // yet, so a resting cursor costs nothing extra.
                                            if (!item.HaveVisibleMinimizeButton && mouseMoved) {
                                                IntPtr realHoveredHwnd = Win32Native.WindowFromPoint(mousePos);
                                                item.UpdateHaveVisibleMinimizeButtonProperty(realHoveredHwnd);
                                            }
                                            if (!item.HaveVisibleMinimizeButton) {
                                                showArrowAndToolbar = true; // it must be a weird window with custom titlebar
                                            }
                                        } else {
                                            showArrowAndToolbar = true;
                                        }
                                    } else {
                                        showArrowAndToolbar = true;
                                    }
                                }
                                if (showArrowAndToolbar) {
                                    // The arrow appears only within TopArrow.YSize of the window's
                                    // top edge. With Y 50 and an arrow height of 20, cursor Y from
                                    // 50 to 70 qualifies.
                                    if (mousePos.Y <= item.Y + TopArrow.YSize) {
                                        // IsClickThrough: means we sort of lost track of the window and are unable to find it, so attempt to restore it
                                        bool IsClickThroughScenario = item.IsClickThrough;
                                        // A click-through item skips the hover test. Any other
                                        // item qualifies only if PointIsHoveredWnd reports it as
                                        // the hovered window.
                                        if (!IsClickThroughScenario) {
                                            // was heavy, so compute it only if needed
                                            isHovered ??= Win32Wrapper.PointIsHoveredWnd(item.Hwnd, mousePos);
                                            IsClickThroughScenario = isHovered == true;
                                        }
                                        if (IsClickThroughScenario) {
                                            // Mouse is hovered over window, and near the top where the toolbar/menu arrow shows
                                            CurrentWindow = item;
                                            // On every qualifying call the arrow is pointed at
                                            // this item and repositioned, and shown only if it is
                                            // hidden. Moving the cursor to another window
                                            // therefore moves the same arrow.
                                            WpfHelpers.RunInUiThread(() => {
                                                TopArrow.WindowItem = item;
                                                TopArrow.SyncPosition();
                                                if (!TopArrow.IsShown) {
                                                    TopArrow.ShowArrow();
                                                }
                                            });
                                            arrowShouldBeShown = true;
                                        }
                                    }
                                } else {
                                    // Minimize-hover mode: the toolbar is requested when the
                                    // cursor is in the button band of the hovered window and over
                                    // its minimize button.
                                    if (mousePos.Y <= item.Y + item.TitleBarMinimizeButtonHeight) {
                                        isHovered = Win32Wrapper.PointIsHoveredWnd(item.Hwnd, mousePos);
                                        if (isHovered == true && item.IsMouseAboveMinimizeButton()) {
                                            // note: this won't run while there is an alt+tab active due to GetKeyState/GetKeyboardState using WH_KEYBOARD
                                            CurrentWindow = item;
                                            // The stopwatch starts on the first qualifying call
                                            // and keeps running across calls, so the 500 ms delay
                                            // counts from when the hover began.
                                            if (!watch_showToolbar.IsRunning) {
                                                watch_showToolbar.Restart();
                                            }
                                            toolbarShouldBeShown = true;
                                        }
                                    }
                                }
                            }

                            // In opacity mode with the mouse-away option, opacity is lifted while
                            // this is the hovered window and restored once the cursor leaves its
                            // rectangle. This runs only while neither the arrow nor the toolbar
                            // holds the focus.
                            if (item.IsOpacityMode && item.IsOpacityWhenMouseAway) {
                                // mouse is above the window, temp disable opacity if needed
                                isHovered ??= Win32Wrapper.PointIsHoveredWnd(item.Hwnd, mousePos);
                                item.TempDisableOpacity(isHovered == true);
                            }
                        }
                        else {
                            // mouse is not above the window, reactivate opacity if needed
                            if (item.IsOpacityMode && item.IsOpacityWhenMouseAway) {
                                item.TempDisableOpacity(false);
                            }
                        }
                    }
                    // Even window item's process action performs when mouse is above it
                    // since this processes, aside layers and so on, shrink mode
                    item.Process();
                    if (handleFailureEvents) {
                        item.HandleFailuresEvents();
                    }
                }
			}

            // The restart happens only after a pass that handled failures, so the 2.5 second gap
            // is measured between passes.
            if (handleFailureEvents) {
                watch_handleFailureEvents.Restart();
            }

            // Each call ends in exactly one of three ways. The arrow is kept, and may open the
            // toolbar. A minimize-hover toolbar is pending. Or everything is reset and the arrow
            // hidden.
            if (arrowShouldBeShown) {
                if (isOverArrow && !TopArrow.IsDragging) {
                    // The hover stopwatch restarts only on the first call of a hover.
                    // isArrowHoverTimeReset goes back to false when the cursor leaves the arrow or
                    // the arrow is being dragged.
                    if (!isArrowHoverTimeReset) {
                        watch_hoverArrow.Restart();
                        isArrowHoverTimeReset = true;
                    }
                    // if the mouse hovers the arrow for long enough, show the menu
                    if (watch_hoverArrow.Elapsed.TotalMilliseconds >= 500) {
                        // After 500 ms on the arrow, the toolbar is opened or moved to
                        // CurrentWindow. If it is already shown for that window, nothing is
                        // posted.
                        if (!ToolBarMenu.IsShown || ToolBarMenu.WindowItem != CurrentWindow) {
                            WpfHelpers.RunInUiThread(() => {
                                // different window or just-opened, fill info
                                if (ToolBarMenu.WindowItem != CurrentWindow) {
                                    ToolBarMenu.WindowItem = CurrentWindow;
                                }
                                ToolBarMenu.ShowedByArrow = true;
                                // The arrow's rectangle becomes the toolbar's anchor bounds. For
                                // an arrow at XPos 400 with XSize 30, ArrowLeft is 400 and
                                // ArrowRight is 430.
                                ToolBarMenu.ArrowLeft = TopArrow.XPos;
                                ToolBarMenu.ArrowRight = TopArrow.XPos + TopArrow.XSize;
                                ToolBarMenu.ArrowTop = TopArrow.YPos;
                                ToolBarMenu.ArrowBottom = TopArrow.YPos + TopArrow.YSize;
                                ToolBarMenu.ShowToolBar();
                            });
                        }
                    }
                }
                else {
                    isArrowHoverTimeReset = false;
                }
            } else if (toolbarShouldBeShown) {
                // Fires once per hover. The stopwatch is stopped when the toolbar opens, and only
                // the start of a new hover restarts it.
                if (watch_showToolbar.IsRunning && !ToolBarMenu.IsShown) {
                    // found it above a normal window
                    if (watch_showToolbar.Elapsed.TotalMilliseconds >= 500) {
                        watch_showToolbar.Stop();
                        // get the CurrentWindow as that is updated on a thread w/ a higher cycle time
                        WpfHelpers.RunInUiThread(() => {
                            // different window or just-opened, fill info
                            if (ToolBarMenu.WindowItem != CurrentWindow) {
                                ToolBarMenu.WindowItem = CurrentWindow;
                            }
                            ToolBarMenu.ShowedByArrow = false;

                            // controls the offset
                            ToolBarMenu.ArrowLeft = ToolBarMenu.ArrowRight = mousePos.X; // makes the code static although the left/right can't be set to same value
                            // ArrowTop and ArrowBottom span the title-bar button band plus 4
                            // pixels. For a window at Y 100 with a band height of 30, they are 100
                            // and 134.
                            ToolBarMenu.ArrowTop = CurrentWindow.Y;
                            ToolBarMenu.ArrowBottom = CurrentWindow.Y + CurrentWindow.TitleBarMinimizeButtonHeight + 4; // the minimize button ignores the actual window height no matter what, so this should be fine
                            ToolBarMenu.ShowToolBar();
                        });
                    }
                }
            }
			else
			{
				// Nothing holds the focus, so the arrow hover flag is reset, the arrow is hidden
				// and detached from its window, and any pending minimize-hover timer is stopped.
				// The next hover then starts from zero.
				isArrowHoverTimeReset = false;
				// mouse is not over the arrow, so hide it
				if (TopArrow.IsShown) {
                    WpfHelpers.RunInUiThread(TopArrow.HideArrow);
                    // WindowItem is cleared right away on this thread, while the hide itself is
                    // posted to the UI thread.
                    TopArrow.WindowItem = null;
                }
                if (watch_showToolbar.IsRunning) {
                    watch_showToolbar.Stop();
                }
            }
        }//end ProcessWindows

        /// <summary>
        /// Locks App.Instance, not Windows. saveSettings writes the choice back to
        /// Values.ToolBar.Enabled, and showNotification controls the toast.
        /// </summary>
        public static void DisableToolbarMenu(bool saveSettings, bool showNotification=true)
        {
            lock (App.Instance) {
                isToolbarEnabled = false;
                if (saveSettings) {
                    Values.ToolBar.Enabled = isToolbarEnabled;
                }
                if (showNotification) {
                    App.ToastManager.Show(NotificationType.Information, Tx.T("Toolbar disabled"),
                    Tx.T("The toolbar will no longer show when moving the mouse to the title bar of windows"));
                }
            }
        }//end DisableToolbarMenu

        /// <summary>
        /// Mirror of DisableToolbarMenu: same lock, same save and toast options.
        /// </summary>
        public static void EnableToolbarMenu(bool saveSettings, bool showNotification=true)
        {
            lock (App.Instance) {
                isToolbarEnabled = true;
                if (saveSettings) {
                    Values.ToolBar.Enabled = isToolbarEnabled;
                }
                if (showNotification) {
                    App.ToastManager.Show(NotificationType.Information, Tx.T("Toolbar enabled"),
                    Tx.T("The toolbar will now show when moving the mouse to the title bar of windows"));
                }
            }
        }//end EnableToolbarMenu

        /// <summary>
        /// Flips only the in-memory flag, with no save and no toast. The nested lock on
        /// App.Instance is reentrant on the same thread.
        /// </summary>
        public static void EnableDisableToolbar()
        {
            lock (App.Instance) {
                if (isToolbarEnabled) {
                    DisableToolbarMenu(false, showNotification: false);
                }
                else {
                    EnableToolbarMenu(false, showNotification: false);
                }
            }
        }

		#region actions

		/// <summary>
		/// Changes only windows that are already in opacity mode and not yet click-through. The
		/// toast reports the count, even when it is zero.
		/// </summary>
		public static void AllWinsEnableClickThrough()
		{
            int clickThroughChanges = 0;
            lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
					if (item.IsOpacityMode && !item.IsClickThrough)
					{
						item.OpacitySetClickThrough(true);
                        ++clickThroughChanges;
                    }
				}
			}
            App.ToastManager.Show(NotificationType.Success, Tx.T("Click-Through enabled"),
                String.Format(Tx.T("Click Through mode enabled for X windows"), clickThroughChanges));
        }//end AllWinsEnableClickThrough

        /// <summary>
        /// Turns click-through off on every click-through window, whether or not it is still in
        /// opacity mode.
        /// </summary>
        public static void AllWinsDisableClickThrough()
		{
            int clickThroughChanges = 0;
            lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
					if (item.IsClickThrough)
					{
						item.OpacitySetClickThrough(false);
                        ++clickThroughChanges;
                    }
				}
			}
            App.ToastManager.Show(NotificationType.Success, Tx.T("Click-Through disabled"),
                String.Format(Tx.T("Click Through mode disabled for X windows"), clickThroughChanges));
        }//end AllWinsDisableClickThrough

        /// <summary>
        /// Skips shrink windows themselves (items with a ShrinkParentWindow), minimized windows and
        /// windows that are already shrunk.
        /// </summary>
        public static void AllNonMinimizedWinsShrink()
        {
            int shinkChanges = 0;
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.ShrinkParentWindow is null && !item.IsMinimized && !item.IsShrinkMode) {
                        item.ShrinkWindow();
                        ++shinkChanges;
                    }
                }
            }
            App.ToastManager.Show(NotificationType.Success, Tx.T("Shrink mode enabled"),
                String.Format(Tx.T("Enabled Shrink for X windows"), shinkChanges));
        }

        /// <summary>
        /// Acts on the listed item of the foreground window, and does nothing if that window is not
        /// listed. A toast appears only when the hotkey notification setting is on.
        /// </summary>
        public static void ActiveWinToggleSetTop()
		{
			lock (Windows) {
                WindowItem? windowItem = GetActiveWindow();
                if (windowItem is null) {
                    return;
                }
                if (windowItem.IsSetTopMode) {
                    windowItem.SetTop(false, true);
                    if (Values.Features.SetTop.ShowToggledHotKeyNotification) {
                        App.ToastManager.Show(NotificationType.Success, Tx.T("Set Top disabled"),
                            String.Format(Tx.T("Unset on top window X"), windowItem.GetTitleWithProcessName()));
                    }
                }
                else {
                    windowItem.SetTop(true, true);
                    if (Values.Features.SetTop.ShowToggledHotKeyNotification) {
                        App.ToastManager.Show(NotificationType.Success, Tx.T("Set Top enabled"),
                            String.Format(Tx.T("Set on top window X"), windowItem.GetTitleWithProcessName()));
                    }
                }
            }
        }

        /// <summary>
        /// The target is the first click-through item whose rectangle contains the last sampled
        /// cursor position. If there is none, it is the foreground window's item.
        /// </summary>
        public static void ActiveWinToggleClickThrough()
		{
			lock (Windows) {
                WindowItem? windowItem = null;
                foreach (WindowItem item in Windows) {
                    if (item.IsClickThrough) {
                        if (MousePos.X >= item.X && MousePos.X <= item.X + item.XSize && MousePos.Y >= item.Y && MousePos.Y <= item.Y + item.YSize) {
                            windowItem = item;
                            break;
                        }
                    }
                }
                if (windowItem is null) {
                    windowItem = GetActiveWindow();
                }
                if (windowItem is null) {
                    return;
                }

                // The toast goes to OpacitySetClickThrough as the onSuccess callback instead of
                // being shown here. When the notification setting is off, onSuccess stays null.
                Action? onSuccess = null;
                if (windowItem.IsClickThrough) {
					if (Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification) {
						onSuccess = () => {
                            App.ToastManager.Show(NotificationType.Success, Tx.T("Click Through mode disabled"),
                                String.Format(Tx.T("Click Through mode disabled for window X"), windowItem.GetTitleWithProcessName()));
                        };
                    }
					windowItem.OpacitySetClickThrough(false, onSuccess);
				}
				else {
					if (Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification) {
						onSuccess = () => {
                            App.ToastManager.Show(NotificationType.Success, Tx.T("Click Through mode enabled"),
                                String.Format(Tx.T("Click Through mode enabled for window X"), windowItem.GetTitleWithProcessName()));
                        };
                    }
					windowItem.OpacitySetClickThrough(true, onSuccess);
				}
            }
        }

		/// <summary>
		/// Toggles glass mode on the foreground window's item, and does nothing if that window is
		/// not listed.
		/// </summary>
		public static void ActiveWinToggleSetGlass()
		{
			lock (Windows) {
                WindowItem? windowItem = GetActiveWindow();
                if (windowItem is null) {
                    return;
                }
                if (windowItem.IsGlassMode) {
                    windowItem.DisableGlassMode(null, true);
                }
                else {
                    windowItem.EnableGlassMode(null, null);
                }
            }
		}

        /// <summary>
        /// Toggles opacity mode on the foreground window's item; an unlisted foreground window ends
        /// the call.
        /// </summary>
        public static void ActiveWinToggleSetOpacity()
		{
			lock (Windows) {
                WindowItem? windowItem = GetActiveWindow();
                if (windowItem is null) {
                    return;
                }
                if (windowItem.IsOpacityMode) {
                    windowItem.DisableOpacity(null, true);
                }
                else {
                    windowItem.EnableOpacity();
                }
            }
		}

        /// <summary>
        /// Toggles dark mode on the foreground window's item, showing a message on enable; an
        /// unlisted foreground window ends the call.
        /// </summary>
        public static void ActiveWinToggleSetDark()
		{
			lock (Windows) {
                WindowItem? windowItem = GetActiveWindow();
                if (windowItem is null) {
                    return;
                }
                if (windowItem.IsDarkMode) {
                    windowItem.DisableDarkMode(null, true);
                }
                else {
                    windowItem.EnableDarkMode(null);
                }
            }
		}

        /// <summary>
        /// If the foreground window is a shrink window, the toggle applies to the window it belongs
        /// to. Pressing the hotkey on the shrunk view therefore restores the original.
        /// </summary>
        public static void ActiveWinToggleShrink()
        {
			lock (Windows) {
                WindowItem? windowItem = GetActiveWindow();
                if (windowItem is null) {
                    return;
                }
                if (windowItem.ShrinkParentWindow != null) {
                    windowItem = windowItem.ShrinkParentWindow;
                }
                if (windowItem.IsShrinkMode) {
                    windowItem.UnShrinkWindow();
                }
                else {
                    windowItem.ShrinkWindow();
                }
            }
		}

        public static void ActiveShrinkToggleMouseInteract()
        {
			lock (Windows) {
                // Only the window under the last sampled cursor position counts, and only if it is
                // a shrink window. Its parent's ShrinkManagerItem then has mouse interaction
                // toggled, and a null anywhere in the chain ends the call.
                ShrinkManagerItem? shrinkManagerItem = GetWindowBelowMouse()?.ShrinkParentWindow?.ShrinkManagerItem;
                if (shrinkManagerItem is null) {
                    return;
                }
                if (shrinkManagerItem.IsMouseInteract) {
                    shrinkManagerItem.DisableMouseInteract();
                }
                else {
                    shrinkManagerItem.EnableMouseInteract();
                }
            }
		}

        /// <summary>
        /// Minimizes every shrunk item except the one whose Hwnd matches exceptItem. The comparison
        /// is by Hwnd, not by reference.
        /// </summary>
        public static void MinimizeShrankWindows(WindowItem? exceptItem = null)
        {
            int windowChanges = 0;
            lock (Windows)
            {
                foreach (WindowItem item in Windows)
                {
                    if (item.IsShrinkMode) {
                        if (exceptItem is null || exceptItem.Hwnd != item.Hwnd) {
                            item.MinimizeWindow();
                            ++windowChanges;
                        }
                    }
                }
            }
            // If nothing was minimized, an information toast is shown. Otherwise a count of 3
            // reads as "Minimized 3 windows", with both words translated.
            if (windowChanges == 0) {
                App.ToastManager.Show(NotificationType.Information, "", Tx.T("Nothing to minimize"));
            } else {
                App.ToastManager.Show(NotificationType.Success, "",
                    $"{Tx.T("Minimized")} {windowChanges} {Tx.T("windows")}");
            }
        }//end MinimizeShrankWindows

        public static void UnTopAllWindows()
		{
			log.Info("Untop all windows event");
            int windowChanges = 0;
            lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
					// Changes only top-level items that the user set on top. Items that are on top
					// for other reasons stay on top.
					if (item.ShrinkParentWindow is null && item.IsSetTopMode && item.IsTopByUser)
					{
						item.SetTop(false);
                        ++windowChanges;
                    }
				}
			}

            if (windowChanges > 0)
            {
                App.ToastManager.Show(NotificationType.Success, String.Format(Tx.T("windows were untoped"), windowChanges),
                    String.Format(Tx.T("Successfully disabled SET-TOP mode for X windows"), windowChanges));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"),
                    Tx.T("Nothing to change_ no window was set on top before"));
            }
        }//end UnTopAllWindows

        /// <summary>
        /// Restores every shrunk item. The toast gives the count, or says that no window was
        /// shrunk.
        /// </summary>
        public static void UnShrinkAllWindows()
        {
            log.Info("Unshrink all windows event");
            int windowChanges = 0;
            lock (Windows)
            {
                foreach (WindowItem item in Windows)
                {
                    if (item.IsShrinkMode)
                    {
                        item.UnShrinkWindow();
                        ++windowChanges;
                    }
                }
            }

            if (windowChanges > 0)
            {
                App.ToastManager.Show(NotificationType.Success, String.Format(Tx.T("Shrink mode disabled for X windows"), windowChanges),
                    String.Format(Tx.T("Successfully disabled Shrink mode for X windows"), windowChanges));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"),
                    Tx.T("Nothing to change_ no window was shrank before"));
            }
        }//end UnShrinkAllWindows

        public static void MinimizeAllWindows()
		{
			log.Info("Minimize all windows event");
            int windowChanges = 0;
            lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
					// Minimizes only ordinary windows: not shrunk, not a shrink window itself, and
					// not already minimized.
					if (!item.IsShrinkMode && item.ShrinkParentWindow is null && !item.IsMinimized)
					{
						item.MinimizeWindow();
						++windowChanges;
					}
				}
			}
            if (windowChanges > 0)
            {
                App.ToastManager.Show(NotificationType.Success, String.Format(Tx.T("windows minimized"), windowChanges),
                    $"{Tx.T("Minimized")} {windowChanges} {Tx.T("windows")}");
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"),
                    Tx.T("Nothing to change_ all windows are already minimized"));
            }
		}//end MinimizeAllWindows

        /// <summary>
        /// Unlike MinimizeAllWindows, this minimizes only items in shrink mode, and counts every
        /// one of them.
        /// </summary>
        public static void MinimizeAllShrunkWindows()
        {
            log.Info("Minimize all shrunk windows event");
            int windowChanges = 0;
            lock (Windows)
            {
                foreach (WindowItem item in Windows)
                {
                    if (item.IsShrinkMode)
                    {
                        item.MinimizeWindow();
                        ++windowChanges;
                    }
                }
            }
            if (windowChanges > 0)
            {
                App.ToastManager.Show(NotificationType.Success, String.Format(Tx.T("windows minimized"), windowChanges),
                    Tx.T("Minimized only windows that had shrink mode enabled"));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"),
                    Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
            }
        }//end MinimizeAllShrunkWindows

        /// <summary>
        /// Items are updated under the lock first, then the toolbar reloads its settings outside
        /// it.
        /// </summary>
        public static void OnActivationStateChanged()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.OnActivationStateChanged();
                }
            }
            ToolBarMenu?.LoadSettings();
        }

        /// <summary>
        /// Passes reloadSomeSettingsNow through to every item unchanged.
        /// </summary>
        public static void OnShrinkSettingsChanged(bool reloadSomeSettingsNow = false)
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.OnShrinkSettingsChanged(reloadSomeSettingsNow);
                }
            }
        }

        #endregion actions

        #region misc

		/// <summary>
		/// Reads Windows without taking the lock, so the index means something only while the
		/// caller holds the Windows lock. Returns -1 when no item has this HWND.
		/// </summary>
		public static int FindWindowIndexByHwnd(IntPtr hwnd)
		{
			for (int i = 0; i < Windows.Count; i++)
			{
				if (Windows[i].Hwnd == hwnd){
					return i;
				}
			}
			return -1;
		}//end FindWindowItem

		/// <summary>
		/// Needs an exact match with the foreground HWND, so a focused window that is not listed
		/// gives null.
		/// </summary>
		public static WindowItem GetActiveWindow()
		{
			IntPtr foregroundHwnd = WindowTop.Helpers.Win32Native.GetForegroundWindow();
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.Hwnd == foregroundHwnd) {
                        return item;
                    }
                }
            }
			return null;
		}

		/// <summary>
		/// Returns the first item in list order that PointIsHoveredWnd accepts for the last sampled
		/// cursor position, or null.
		/// </summary>
		public static WindowItem GetWindowBelowMouse()
		{
			lock (Windows)
			{
				foreach (WindowItem item in Windows)
				{
					if (Win32Wrapper.PointIsHoveredWnd(item.Hwnd, mousePos))
					{
						return item;
					}
				}
			}
			return null;
		}//end GetWindowBelowMouse

        public static void OnExclusionModeUpdated()
        {
            lock (Windows) {
                ExclusionsType.ExclusionModeType exclusionMode = Values.Exclusions.ExclusionMode;
                // Black list: each listed item whose process name is in Values.Exclusions.Items is
                // released and removed without parking, so it cannot be revived. White list: the
                // whole list is cleared, and later scans rebuild it through the ShouldBeIgnored
                // filter.
                switch (exclusionMode) {
                    case ExclusionsType.ExclusionModeType.BlackList:
                        foreach (string item in Values.Exclusions.Items) {
                            for (int i = 0; i < Windows.Count;) {
                                // An exact string match against ProcessName. The index moves on
                                // only when nothing was removed.
                                if (item == Windows[i].ProcessName) {
                                    Windows[i].OnWindowUnlisted(true);
                                    Windows.RemoveAt(i);
                                }
                                else {
                                    i++;
                                }
                            }
                        }
                        break;
                    case ExclusionsType.ExclusionModeType.WhiteList:
                        ClearAllWindows();
                        break;
                }
            }
        }

        /// <summary>
        /// Enables or disables the highlighter on every item, following the current highlight
        /// setting.
        /// </summary>
        public static void OnHighLightOptionUpdated()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (Values.Features.SetTop.HighLight) {
                        item.EnableHighlighter();
                    }
                    else {
                        item.DisableHighlighter();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the global default opacity level into every per-process settings entry. With no
        /// entries it returns at once.
        /// </summary>
        public static void OnDefaultOpacityChanged()
        {
            if (WindowSettingsPerProcess.Count <= 0) {
                return;
            }
            foreach (var processItemKv in WindowSettingsPerProcess) {
                WindowSettingsPerProcess[processItemKv.Key].OpacityLevel = Values.Features.OpacityMode.OpacityLevel;
            }
        }
        #endregion misc

        #region anchors

        /// <summary>
        /// Lays out anchors in z-order, under the Windows lock. It sorts the list when needed,
        /// refreshes an item's Index and covered state when its position moved, lets each item
        /// update its anchor and count visible anchors, then grades anchor opacity.
        /// </summary>
        public static void ProcessAnchors()
        {
            int anchorCount = 0;
            lock (WindowManager.Windows) {
                SortWindowItemsByZOrderIfNeeded();
                for (int itemIndex = 0; itemIndex < WindowManager.Windows.Count; ++itemIndex) {
                    WindowItem item = WindowManager.Windows[itemIndex];

                    // Index is the item's gap-free position in the sorted list, unlike ZOrder,
                    // which counts every top-level window. Covered state is recomputed only for
                    // windows whose position changed, and never for shrink windows.
                    if (item.Index != itemIndex) {
                        // this window is still listed but its zorder changed, update the index
                        item.Index = itemIndex;

                        if (item.ShrinkParentWindow is null) {
                            item.UpdateIsCoveredProperty();
                        }
                    }
                    // ProcessAnchorVisibility adds to anchorCount by ref, so after the loop it
                    // holds the total counted by all items.
                    item.ProcessAnchorVisibility(ref anchorCount);
                }

                // Grading is skipped when no anchor was counted, which also keeps
                // ProcessAnchorsTransparencies from dividing by zero.
                if (Values.Features.Anchor.DynamicOpacity && anchorCount > 0) {
                    ProcessAnchorsTransparencies(anchorCount);
                }
            }
        }

        #endregion anchors

        /// <summary>
        /// Must be called again and again after Init. Every second: EnsureState, highlighter and
        /// shrink work for each item. Every two seconds: list refresh, auto-move preprocessing and
        /// anchors. Every five seconds: the game-mode check, if it is enabled. ProcessWindows runs
        /// on every call. Each timer restarts after its work, so a slow pass delays the next one
        /// instead of stacking up.
        /// </summary>
        public static void Process()
        {
            if (watch_1Sec.Elapsed.TotalSeconds >= 1) {
                lock (Windows) {
                    foreach (WindowItem item in Windows) {
                        // Check state
                        item.EnsureState();

                        // Update highlighter feature
                        item.ProcessHighlighterFeature();

                        // Update shrink feature
                        item.ProcessShrinkFeature();
                    }
                }
                // Runs once per second after the per-item pass, outside the Windows lock.
                ShrinkManagerItem.PatchChromiumShrinkBoxesLivePreview();
                watch_1Sec.Restart();
            }
            if (watch_2Sec.Elapsed.TotalSeconds >= 2) {
                UpdateWindowsList();

                // Preprocessing is skipped when no manager exists or it is not running.
                if (AutoMoveManager?.IsRunning ?? false) {
                    AutoMoveManager.PreProcess();
                }

                if (IsAnchorsEnabled) {
                    // Process anchors
                    ProcessAnchors();
                }

                watch_2Sec.Restart();
            }
            // watch_5Sec is null until game-mode checking is enabled, so this block is skipped
            // until then.
            if (watch_5Sec != null && watch_5Sec.Elapsed.TotalSeconds >= 5) {
                ProcessGameModeCheck();
                watch_5Sec.Restart();
            }
            // Process windows last as it's mostly sensitive to CPU resources/performance
            ProcessWindows();
        }

        /// <summary>
        /// Acts only when the state changes. Entering game mode unloads the hotkeys and leaves them
        /// unloaded. Leaving it unloads and then reloads them with false, unlike
        /// OnGameModeCheckDisabled, which reloads with true.
        /// </summary>
        static void ProcessGameModeCheck()
        {
            bool is_game_mode = Win32Wrapper.IsGameMode();
            if (is_game_mode != IsGameModeDetected) {
                lock (Windows) {
                    IsGameModeDetected = is_game_mode;
                    // The hotkeys belong to the UI thread's window, so they are (un)registered
                    // there; queued without waiting, as this thread holds the Windows lock.
                    WpfHelpers.RunInUiThread(() => {
                        HotKeyManager.UnloadHotKeys();
                        if (!is_game_mode) {
                            HotKeyManager.LoadHotKeys(false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Fades anchors by their z-order rank among the items showing an anchor. Rank 1 gets full
        /// opacity, and lower ranks fade toward MinimumOpacity. With 4 anchors and MinimumOpacity
        /// 0.2, ranks 1 to 4 get 1.0, 0.8, 0.6 and 0.4. The caller already holds the Windows lock.
        /// </summary>
        private static void ProcessAnchorsTransparencies(int anchorCount)
        {
            int anchorIndex = 0;
            foreach (WindowItem item in Windows) {
                if (item.IsShowingAnchor() is false) {
                    continue;
                }
                
                anchorIndex++;

                // While MinimumOpacity is at most 1, the result stays between MinimumOpacity and
                // 1. For larger settings the clamp below caps it at 1.
                double newOpacity = (((double)(anchorCount - anchorIndex + 1) / anchorCount) * (1 - Values.Features.Anchor.MinimumOpacity)) + Values.Features.Anchor.MinimumOpacity;
                if (newOpacity > 1) {
                    newOpacity = 1;
                }
                item.AnchorItem.EnsureOpacity(newOpacity);
            }
        }

        /// <summary>
        /// WM_DISPLAYCHANGE arrives on the UI thread. Refreshing every item's monitor information
        /// is moved to a non-UI thread and done under the Windows lock.
        /// </summary>
        private static void HandleMonitorsChangedEvent()
        {
            log.Debug("HandleMonitorsChangedEvent()");
            // events are called on UI thread, besides being slow it also crashes
            WpfHelpers.RunInNonUiThread(() => {
                lock (Windows) {
                    foreach (WindowItem item in Windows) {
                        item.RefreshMonitorInfo();
                    }
                }
            }, true);
        }

        /// <summary>
        /// Only items with HighlightMode on are told that the set-top border settings changed.
        /// </summary>
        public static void OnSetTopBorderSettingsChanged()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.HighlightMode) {
                        item.OnHighlighterSettingsChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Always rescans and sorts, without the CleanWindows step that UpdateWindowsList runs
        /// first. The scan result is ignored because the sort happens anyway.
        /// </summary>
        public static void OnWindowsZOrderChanged()
        {
            lock (Windows) {
                var windows = Windows;
                GetNewWindowsAndRefreshZOrders(ref windows, true, true);
                SortWindowItemsByZOrder();
            }
        }

        /// <summary>
        /// Runs on a non-UI thread. Every item that has an anchor releases it, then anchors are
        /// marked disabled and the per-process anchor map is emptied.
        /// </summary>
        public static void OnAnchorFeatureDisabled()
        {
            WpfHelpers.EnsureRunNotInUiThread(() => {
                lock (Windows) {
                    foreach (WindowItem item in Windows) {
                        // don't use IsShowingAnchor() as it's naturally false when checking this
                        if (item.AnchorItem != null) {
                            item.DisableAnchorItem();
                        }
                    }

                    IsAnchorsEnabled = false;
                    VisibleAnchorsPerProcess.Clear();
                }
            }, true);
        }

        /// <summary>
        /// The order matters. Anchors are disabled before the old manager is disposed. A new
        /// manager is then built from the current setting, and anchors return only if they were on
        /// before, without the tips wizard.
        /// </summary>
        public static void OnAutoMoveAlgorithmChanged()
        {
            WpfHelpers.EnsureRunNotInUiThread(() => {
                bool disableEnableAnchors = IsAnchorsEnabled;
                if (disableEnableAnchors) {
                    OnAnchorFeatureDisabled();
                }
                AutoMoveManager?.Dispose();
                AutoMoveManager = null;
                LoadAutoMoveManagerIfNeeded();
                if (disableEnableAnchors) {
                    OnAnchorFeatureEnabled(showTipsIfNeeded: false);
                }
            }, true);
        }

        /// <summary>
        /// The tips wizard is shown first. Then, on a non-UI thread and under the Windows lock,
        /// both anchor flags are set, and anchors appear on the next two-second pass of Process.
        /// </summary>
        public static void OnAnchorFeatureEnabled(bool showTipsIfNeeded=true)
        {
            if (showTipsIfNeeded) {
                AnchorsTipsWizard.ShowIfNeeded();
            }
            WpfHelpers.EnsureRunNotInUiThread(() => {
                lock (Windows) {
                    IsAnchorsHiddenMode = false;
                    IsAnchorsEnabled = true;
                }
            }, true);
        }

        /// <summary>
        /// Gives full opacity back to every anchor that dynamic opacity had faded.
        /// </summary>
        public static void OnAnchorDynamicOpacityDisabled()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.AnchorItem?.EnsureOpacity(1);
                }
            }
        }

        /// <summary>
        /// With titles for duplicate icons on, each anchor re-checks its title and the map is kept.
        /// Otherwise, in icon-only mode, the anchors recorded in VisibleAnchorsPerProcess hide
        /// their titles with an animation. In both of these other cases the map is then cleared.
        /// </summary>
        public static void OnAnchorTitleForDuplicatesChanged()
        {
            lock (Windows) {
                if (Values.Features.Anchor.ShowTitleForDuplicateIcons) {
                    foreach (WindowItem item in Windows) {
                        if (item.AnchorItem != null) {
                            item.ProcessAnchorTextVisibilityForDuplicateIcons();
                        }
                    }
                    return;
                }
                else if (Values.Features.Anchor.ShowOnlyWindowIcon) {
                    foreach (var procNameKv in VisibleAnchorsPerProcess) {
                        foreach (var item in procNameKv.Value) {
                            item?.AnchorItem.AnimateHideText();
                        }
                    }
                }
                VisibleAnchorsPerProcess.Clear();
            }
        }

        /// <summary>
        /// Applies the auto-position setting to every item that has a shrink manager.
        /// </summary>
        public static void OnShrinkAutoPositionChanged()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.ShrinkManagerItem != null) {
                        if (Values.Features.Shrink.AutoPosition) {
                            item.ShrinkManagerItem.EnableAutoPosition();
                        } else {
                            item.ShrinkManagerItem.DisableAutoPosition();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every existing anchor reloads its size and icon configuration.
        /// </summary>
        public static void OnAnchorsSizeOrIconChanged()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.AnchorItem?.LoadSizeAndIconConfiguration();
                }
            }
        }

        /// <summary>
        /// Only items that currently have an anchor are notified.
        /// </summary>
        public static void OnAnchorAutoMoveEnabled()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.AnchorItem != null) {
                        item.OnAnchorAutoMoveEnabled();
                    }
                }
            }
        }

        /// <summary>
        /// Only items that currently have an anchor are notified.
        /// </summary>
        public static void OnAnchorAutoMoveDisabled()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    if (item.AnchorItem != null) {
                        item.OnAnchorAutoMoveDisabled();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the setting into every item's IsOpacityWhenMouseAway flag, which ProcessWindows
        /// reads on its next call.
        /// </summary>
        public static void OnOpacityDisableWhenAboveChanged()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.IsOpacityWhenMouseAway = Values.Features.OpacityMode.DisableWhenMouseAbove;
                }
            }
        }

        /// <summary>
        /// Every item is notified, whatever its current state.
        /// </summary>
        public static void OnShowOnMinimizeHoverEnabled()
        {
            lock (Windows) {
                foreach (WindowItem item in Windows) {
                    item.OnShowOnMinimizeButtonEnabled();
                }
            }
        }

        /// <summary>
        /// Hiding first sets IsAnchorsHiddenMode, then runs ProcessAnchors on a non-UI thread while
        /// anchors are still enabled, and only after that clears IsAnchorsEnabled, so that last
        /// pass sees the hidden mode. Showing again requires an activated copy; otherwise nothing
        /// changes.
        /// </summary>
        public static void ToggleAnchorsHide()
        {
            if (IsAnchorsEnabled) {
                IsAnchorsHiddenMode = true;
                WpfHelpers.RunInNonUiThread(() => {
                    // dispose all anchor items
                    ProcessAnchors();
                    IsAnchorsEnabled = false;
                }, true);
            } else {
                if (App.ActivationManager.IsActivated) {
                    IsAnchorsHiddenMode = false;
                    IsAnchorsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Raises every shown anchor, and the shrink manager of every shrunk item, back on top.
        /// </summary>
        public static void EnsureAllTopElementsOnTop()
        {
            lock (Windows) {
                // Process anchors
                foreach (WindowItem item in Windows) {
                    if (item.AnchorItem?.IsShown == true) {
                        item.AnchorItem.EnsureOnTop();
                    }
                    if (item.IsShrinkMode && item.ShrinkManagerItem != null) {
                        item.ShrinkManagerItem.EnsureOnTop();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ProcessAnchors, this always sorts and refreshes Index and covered state for every
        /// item, shrink windows included.
        /// </summary>
        private static void UpdateIsCoveredProperties()
        {
            lock (Windows) {
                SortWindowItemsByZOrder();
                for (int itemIndex = 0; itemIndex < Windows.Count; ++itemIndex) {
                    WindowItem item = Windows[itemIndex];

                    item.Index = itemIndex;
                    item.UpdateIsCoveredProperty();
                }
            }
        }

        /// <summary>
        /// Does nothing unless anchors are enabled. Otherwise it recomputes covered state for all
        /// items on a non-UI thread, whichever window moved.
        /// </summary>
        public static void OnWindowPosChanged(WindowItem windowItem)
        {
            if (IsAnchorsEnabled) {
                // event is called on UI thread, which makes this crash sometimes
                WpfHelpers.EnsureRunNotInUiThread(UpdateIsCoveredProperties, true);
            }
        }
    }
}
