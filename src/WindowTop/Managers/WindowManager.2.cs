/*
 * Keeps a shared list of WindowItem objects for the desktop's top-level windows and drives their
 * per-window features from a polling loop. Process is the tick. Every second it refreshes each
 * item's state, highlight and shrink features. Every two seconds it prunes and re-enumerates
 * windows through CleanWindows and GetNewWindowsAndRefreshZOrders and lays out anchors. Once
 * game-mode checking is on, it runs that check every five seconds, and on every call
 * ProcessWindows follows the cursor to show the title-bar arrow or the toolbar. The Windows list
 * instance is the lock object for nearly all access, and windows that still exist but stop
 * qualifying are parked in unlistedWindows so their items can be reused. Init must run first,
 * because it creates the arrow, the toolbar and the stopwatches the other methods read.
 */
using NLog;
using Notifications.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using WindowTop.Helpers;
using WindowTop.UI;
using WindowTop.UI.Features.ShrinkBox;
using Unclassified.TxLib;
using static WindowTop.Helpers.Win32Native;
using Application = System.Windows.Application;

namespace WindowTop.Managers
{
    public static class WindowManager
    {
        #region Fields

        /// <summary>
        /// Interval stopwatches read by Process. watch_1Sec and watch_2Sec are started in Init.
        /// watch_5Sec stays null until game-mode checking is turned on, and Process tests for null
        /// before reading it.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch_1Sec;
        private static System.Diagnostics.Stopwatch watch_2Sec;
        private static System.Diagnostics.Stopwatch watch_5Sec;
        /// <summary>
        /// Cursor position sampled at the start of each ProcessWindows call. mousePosOld holds the
        /// last sample that differed, so a change between ticks counts as mouse movement.
        /// </summary>
        private static POINT mousePos;
        private static POINT mousePosOld;
        /// <summary>
        /// Times how long the cursor has rested on the arrow. isArrowHoverTimeReset records that
        /// the stopwatch was already restarted for the current hover, so it is not restarted on
        /// every tick.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch_hoverArrow;
        private static bool isArrowHoverTimeReset;
        /// <summary>
        /// Started when the cursor first reaches a window's minimize button and stopped when the
        /// toolbar is shown or the hover ends. It supplies the 500 ms delay before the
        /// minimize-hover toolbar appears.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch_showToolbar;
        /// <summary>
        /// Limits HandleFailuresEvents to one pass over all items per 2500 ms. It is started in
        /// Init and restarted after each such pass.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch_handleFailureEvents;
        /// <summary>
        /// Runtime toolbar switch, seeded from settings in Init and flipped by the enable and
        /// disable methods. It can differ from the saved setting when those methods are called
        /// without saving.
        /// </summary>
        private static bool isToolbarEnabled;
        /// <summary>
        /// Items for windows that still exist but were dropped from Windows, keyed by handle. A
        /// window that qualifies again gets its old item back instead of a new one. Entries whose
        /// window no longer exists are purged at the start of each CleanWindows.
        /// </summary>
        private static readonly Dictionary<IntPtr, WindowItem> unlistedWindows = new Dictionary<IntPtr, WindowItem>();

        #endregion


        #region Properties

        /// <summary>
        /// Listed items. After a sort, lower ZOrder (nearer the top of the desktop) comes first.
        /// The list instance is also the lock for almost every method here, so replacing it would
        /// split that lock.
        /// </summary>
        public static List<WindowItem> Windows { get; private set; } = new List<WindowItem>();
        public static WTToolBarArrow TopArrow { get; private set; }
        public static WTToolBar ToolBarMenu { get; private set; }
        /// <summary>
        /// Item whose arrow or minimize button the cursor last targeted; the toolbar is bound to it
        /// when shown.
        /// </summary>
        public static WindowItem CurrentWindow { get; private set; }
        /// <summary>
        /// Used by IsExistingWindowTrulyVisible for the current-virtual-desktop test.
        /// </summary>
        public static Helpers.WinComApi.WinComApiWrappers.VirtualDesktopManagerWrapper VirtualDesktopManager { get; } = new Helpers.WinComApi.WinComApiWrappers.VirtualDesktopManagerWrapper();

        /// <summary>
        /// Per-process defaults keyed by process name. OnDefaultOpacityChanged overwrites the
        /// OpacityLevel of every entry.
        /// </summary>
        public static Dictionary<string, WindowItem.DefaultSettingsOfWindowProcess> WindowSettingsPerProcess { get; private set; } = new Dictionary<string, WindowItem.DefaultSettingsOfWindowProcess>();

        /// <summary>
        /// Last cursor sample taken by ProcessWindows, not a live read.
        /// </summary>
        public static POINT MousePos
        {
            get
            {
                return mousePos;
            }
        }

        /// <summary>
        /// Groups items that show anchors by process name. It is cleared when the anchor feature is
        /// disabled or the duplicate-title setting changes.
        /// </summary>
        public static Dictionary<string, ICollection<WindowItem>> VisibleAnchorsPerProcess = new Dictionary<string, ICollection<WindowItem>>();

        /// <summary>
        /// True while anchors were hidden through ToggleAnchorsHide rather than turned off.
        /// Enabling anchors again clears it.
        /// </summary>
        public static bool IsAnchorsHiddenMode { get; private set; }
        public static bool IsAnchorsEnabled { get; private set; }

        /// <summary>
        /// While true, enumeration adds nothing and CleanWindows keeps only shrunk items. It is
        /// written under the Windows lock.
        /// </summary>
        public static bool IsGameModeDetected { get; private set; }

        /// <summary>
        /// Set once in Init.
        /// </summary>
        public static bool IsWindows11OrLater { get; private set; }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        #endregion


        #region Init

        /// <summary>
        /// Creates the arrow and toolbar before enumerating, because enumeration compares each
        /// handle against theirs. The first enumeration passes skipInVisibleWindows false, so
        /// hidden windows and windows on other virtual desktops are listed at start-up. The first
        /// UpdateWindowsList then parks the ones that are neither truly visible nor shrunk in
        /// unlistedWindows.
        /// </summary>
        public static void Init()
        {
            log.Info("Init()");

            TopArrow = new WTToolBarArrow();
            ToolBarMenu = new WTToolBar(false);
            mousePos = default(POINT);
            mousePosOld = default(POINT);
            watch_hoverArrow = new System.Diagnostics.Stopwatch();
            watch_showToolbar = new System.Diagnostics.Stopwatch();
            watch_handleFailureEvents = System.Diagnostics.Stopwatch.StartNew();

            IsWindows11OrLater = Utils.IsWindows11OrLater();

            // The ref argument is the Windows list itself, so windows found here are appended
            // straight to it.
            List<WindowItem> emptyList = Windows;
            GetNewWindowsAndRefreshZOrders(ref emptyList, skipInVisibleWindows: false);

            isToolbarEnabled = Settings.Values.ToolBar.Enabled;

            // Anchors are enabled only when the activation manager reports activation; otherwise
            // IsAnchorsEnabled keeps its default false.
            if (App.ActivationManager.IsActivated)
            {
                IsAnchorsEnabled = Settings.Values.Features.Anchor.Enabled;
            }

            // The one- and two-second intervals start counting here, so the first per-second pass
            // and the first list refresh in Process come about one and two seconds after Init.
            watch_1Sec = System.Diagnostics.Stopwatch.StartNew();
            watch_2Sec = System.Diagnostics.Stopwatch.StartNew();

            if (Settings.Values.Exclusions.DisableOnGameMode)
            {
                OnGameModeCheckEnabled();
            }
        }

        /// <summary>
        /// Starts the five-second timer that Process looks for, and runs one check at once so the
        /// flag is correct before the first interval elapses.
        /// </summary>
        public static void OnGameModeCheckEnabled()
        {
            log.Debug("OnGameModeCheckEnabled()");

            watch_5Sec = System.Diagnostics.Stopwatch.StartNew();
            ProcessGameModeCheck();
        }

        /// <summary>
        /// Stops the timer (the null check covers checking that was never enabled) and clears the
        /// flag under the Windows lock. It then reloads hotkeys through the UI thread, because
        /// ProcessGameModeCheck unloads them while game mode is detected.
        /// </summary>
        public static void OnGameModeCheckDisabled()
        {
            log.Debug("OnGameModeCheckDisabled()");

            watch_5Sec?.Stop();

            lock (Windows)
            {
                IsGameModeDetected = false;
                HotKeyManager.LoadHotKeys(doThroughUiThread: true);
            }
        }

        /// <summary>
        /// Unlists and removes every listed item, then hides the arrow if it is shown. Parked items
        /// in unlistedWindows are left as they are.
        /// </summary>
        public static void OnProgramDisabled()
        {
            ClearAllWindows();

            if (TopArrow.IsShown)
            {
                TopArrow.HideArrow();
            }
        }

        public static void OnProgramEnabled()
        {
        }

        /// <summary>
        /// Each item gets OnWindowUnlisted with isRemoved true before the list is emptied, so it is
        /// treated as gone rather than parked. None of them go to unlistedWindows.
        /// </summary>
        public static void ClearAllWindows()
        {
            if (Windows == null) { return; }

            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    window.OnWindowUnlisted(isRemoved: true);
                }

                Windows.Clear();
            }
        }

        /// <summary>
        /// Sorts ascending by ZOrder, so the item nearest the top of the desktop comes first. The
        /// returned flag is true when any comparison during the sort found a lower ZOrder on its
        /// first argument. With zero or one item no comparison runs, and it returns false.
        /// </summary>
        public static bool SortWindowItemsByZOrder()
        {
            bool needToUpdate = false;
            Windows.Sort((item1, item2) =>
            {
                var ret = item1.ZOrder.CompareTo(item2.ZOrder);
                if (ret < 0)
                {
                    needToUpdate = true;
                }
                return ret;
            });
            return needToUpdate;
        }

        #endregion


        #region Actions

        /// <summary>
        /// All three tests must pass: the window is visible, it is not one of the invisible Windows
        /// 10 background app windows Win32Wrapper detects, and it is on the current virtual
        /// desktop. Because of short-circuiting, the virtual-desktop query runs only for windows
        /// that pass the first two tests.
        /// </summary>
        public static bool IsExistingWindowTrulyVisible(IntPtr hwnd)
        {
            var result =
                Win32Native.IsWindowVisible(hwnd) &&
                !Win32Wrapper.IsInvisibleWin10BackgroundAppWindow(hwnd) &&
                VirtualDesktopManager.IsWindowOnCurrentVirtualDesktop(hwnd);
            return result;
        }

        /// <summary>
        /// Prunes stale items, then enumerates to add new windows and refresh every ZOrder. Both
        /// steps run under one hold of the Windows lock, so other threads never see the list half
        /// updated.
        /// </summary>
        public static void UpdateWindowsList()
        {
            lock (Windows)
            {
                CleanWindows();

                List<WindowItem> emptyList = Windows;
                GetNewWindowsAndRefreshZOrders(ref emptyList);
            }
        }

        /// <summary>
        /// Expects the Windows lock to be held, as UpdateWindowsList does. An item is kept when its
        /// window exists and it is either shrunk or truly visible; in game mode only shrunk items
        /// are kept. A dropped item whose window still exists is parked with OnWindowUnlisted().
        /// For example, a window moved to another virtual desktop returns to the list when it comes
        /// back. A dropped item whose window is gone leaves both collections and is told isRemoved.
        /// </summary>
        private static void CleanWindows()
        {
            // The keys are copied with ToList, because removing from a dictionary while
            // enumerating it would throw.
            foreach (IntPtr unlistedHwnd in unlistedWindows.Keys.ToList())
            {
                if (!Win32Wrapper.WinExists(unlistedHwnd))
                {
                    unlistedWindows.Remove(unlistedHwnd);
                }
            }

            // The index advances only for kept items, because RemoveAt shifts the next item into
            // slot i.
            int i = 0;
            while (i < Windows.Count)
            {
                WindowItem window = Windows[i];

                bool winExists = Win32Wrapper.WinExists(window.Hwnd);
                bool keepExisting = winExists;
                // In game mode, a window that exists but is not shrunk is dropped even when it is
                // visible.
                if (IsGameModeDetected)
                {
                    keepExisting = winExists && window.IsShrinkMode;
                }
                if (keepExisting)
                {
                    // Shrunk items stay listed even when their window is not truly visible.
                    keepExisting = window.IsShrinkMode || IsExistingWindowTrulyVisible(window.Hwnd);
                }
                if (keepExisting)
                {
                    i++;
                    continue;
                }

                if (winExists)
                {
                    log.Info("Unlisting WindowItem " + window.GetTitleWithProcessName());

                    if (!unlistedWindows.ContainsKey(window.Hwnd))
                    {
                        unlistedWindows.Add(window.Hwnd, window);
                    }

                    window.OnWindowUnlisted();
                }
                else
                {
                    log.Info("Removing WindowItem " + window.GetTitleWithProcessName());

                    if (unlistedWindows.ContainsKey(window.Hwnd))
                    {
                        unlistedWindows.Remove(window.Hwnd);
                    }

                    window.OnWindowUnlisted(isRemoved: true);
                }

                Windows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Walks every top-level window from the top of the z-order down with GetTopWindow and then
        /// GW_HWNDNEXT. An item already in the list only gets its new ZOrder. A parked item is
        /// moved back. A new qualifying window gets a fresh WindowItem. Nothing happens while game
        /// mode is detected, so ZOrders are not refreshed then. processWindowAdded controls whether
        /// OnWindowAdded runs for added items. filterIgnoredWindows controls whether the exclusion
        /// list applies.
        /// </summary>
        public static void GetNewWindowsAndRefreshZOrders(
            ref List<WindowItem> windows, bool filterIgnoredWindows = true, bool skipInVisibleWindows = true, bool processWindowAdded = true)
        {
            if (IsGameModeDetected) { return; }

            IntPtr hwnd = GetTopWindow(IntPtr.Zero);
            int zOrder = 0;
            // zOrder increments in the loop's iterator, so it also advances on every continue.
            // Values are positions in the full desktop order and leave gaps for skipped windows.
            for (; hwnd != IntPtr.Zero; hwnd = GetWindow(hwnd, GW_HWNDNEXT), zOrder++)
            {
                // With skipInVisibleWindows false, as in Init, hidden windows still go through the
                // other filters.
                if (skipInVisibleWindows)
                {
                    if (!IsExistingWindowTrulyVisible(hwnd))
                    {
                        continue;
                    }
                }

                // The app's own arrow and toolbar windows are never listed.
                if (hwnd == ToolBarMenu.Hwnd || hwnd == TopArrow.Hwnd)
                {
                    continue;
                }

                string windowTitle = Win32Wrapper.GetWindowText(hwnd);
                // Windows with the shrink-box title bypass the title, class and style filters and
                // are matched to their parent item further down.
                if (windowTitle != "WINDOWTOP_SHRINK_GUI")
                {
                    switch (windowTitle)
                    {
                        // Untitled windows, the shell's desktop window and the app's own named
                        // helper windows are skipped.
                        case "":
                        case "Program Manager":
                        case "WINDOWTOP_TRAY_CONTEXT_MENU":
                        case "WINDOWTOP_TOAST_WINDOW":
                        case "WINDOWTOP_TOOLBAR_MENU":
                        case "WINDOWTOP_WIDGET_ADS_WINDOW":
                            continue;
                    }

                    string windowClass = Win32Wrapper.GetWindowClassName(hwnd);
                    // Standard control classes and the other listed system classes are skipped.
                    switch (windowClass)
                    {
                        case "Button":
                        case "ComboBoxEx32":
                        case "ComboBox":
                        case "Edit":
                        case "SysLink":
                        case "Static":
                        case "SysIPAddress32":
                        case "SysHeader32":
                        case "SysListView32": // https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-supportforlistview
                        case "ListBox": // https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-usinglistbox-cpp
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
                        case "SysTreeView32": // https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-usingtreeview-cpp
                        case "SysDragImage":
                        case "Windows.UI.Core.CoreWindow":
                            continue;
                    }

                    // get windows that's NOT one of the below:
                    uint winStyle = GetWindowLong(hwnd, GWL_STYLE);
                    // A window is skipped only when none of the six style bits is set; any one of
                    // them, such as WS_SYSMENU alone, keeps it.
                    if ((winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_BORDER) == 0 &&
                        (winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_CAPTION) == 0 &&
                        (winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_OVERLAPPED) == 0 &&
                        (winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_THICKFRAME) == 0 &&
                        (winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_SYSMENU) == 0 &&
                        (winStyle & (uint)WindowTop.Helpers.WindowStyles.WS_MAXIMIZEBOX) == 0)
                    {
                        continue;
                    }
                }

                // An already listed item keeps its identity and only takes the new position.
                var winItem = windows.Find((WindowItem x) => x.Hwnd == hwnd);
                if (winItem != null)
                {
                    winItem.ZOrder = zOrder;
                }
                else if (unlistedWindows.ContainsKey(hwnd))
                {
                    // A parked item is reused instead of recreated. It is taken out of
                    // unlistedWindows and gets OnWindowAdded again when processWindowAdded is set.
                    winItem = unlistedWindows[hwnd];
                    winItem.ZOrder = zOrder;

                    unlistedWindows.Remove(hwnd);

                    log.Info("Adding unlisted WindowItem \"{0}\"", windowTitle);

                    windows.Add(winItem);

                    if (processWindowAdded)
                    {
                        winItem.OnWindowAdded();
                    }
                }
                else
                {
                    // The parent is the listed item whose shrink-box handle equals this handle; if
                    // several match, the last one wins. When no parent is listed yet, the box is
                    // skipped, and the next enumeration sees it again.
                    if (windowTitle == "WINDOWTOP_SHRINK_GUI")
                    {
                        WindowItem winItemParent = null;
                        foreach (var win in windows)
                        {
                            if (win.ShrinkManagerItem?.ShrinkBoxItem?.Hwnd == hwnd)
                            {
                                winItemParent = win;
                            }
                        }

                        if (winItemParent == null)
                        {
                            log.Error("Can't find the parent window of this shrink box");
                            continue;
                        }

                        try
                        {
                            // The child item is built with its parent, an opacity argument of -1
                            // and false for the shrink property.
                            winItem = new WindowItem(hwnd, winItemParent, -1, false);
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Failed to create WindowItem instance, exception: {ex}");
                            continue;
                        }
                    }
                    else
                    {
                        // A window carrying the shrink property is kept even when fully
                        // transparent or click-through. Otherwise an opacity value of 0 or the
                        // WS_EX_TRANSPARENT extended style causes a skip.
                        var windowOpacity = Win32Wrapper.GetWindowOpacity(hwnd);
                        var windowHasShrinkProp = GetProp(hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED") != IntPtr.Zero;

                        if (!windowHasShrinkProp && (windowOpacity == 0 || (Win32Wrapper.GetWindowExStyle(hwnd) & WS_EX_TRANSPARENT) != 0))
                        {
                            continue;
                        }

                        try
                        {
                            // If the constructor fails, this window is skipped, and it is tried
                            // again on the next enumeration because it is in neither collection.
                            winItem = new WindowItem(hwnd, null, windowOpacity, windowHasShrinkProp);
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Failed to create WindowItem instance, exception: {ex}");
                            continue;
                        }

                        // The exclusion check needs the item's process name, so it runs after
                        // construction. An excluded item is discarded without OnWindowAdded and
                        // without being parked, so it is built and rejected again on each
                        // enumeration. Shrink boxes never go through this check.
                        if (filterIgnoredWindows && Settings.Values.Exclusions.ShouldBeIgnored(winItem.ProcessName))
                        {
                            continue;
                        }
                    }

                    log.Info("Adding new WindowItem \"{0}\"", windowTitle);

                    winItem.ZOrder = zOrder;

                    windows.Add(winItem);

                    if (processWindowAdded)
                    {
                        winItem.OnWindowAdded();
                    }
                }
            }
        }

        /// <summary>
        /// WinEvent id that SignalShowWindowsEvent raises.
        /// </summary>
        private const int EVENT_OBJECT_SHOW = 0x8002;

        /// <summary>
        /// Handle of the helper window, created once. fakeTLThumbInitFailed stops further attempts
        /// after a failed class registration.
        /// </summary>
        private static IntPtr fakeTLThumb = IntPtr.Zero;
        private static bool fakeTLThumbInitFailed = false;
        private static WndProc fakeTaskListThumbnailWndProc;

        /// <summary>
        /// Lazily registers a window class named TaskListThumbnailWnd that uses DefWindowProc as
        /// its procedure, then creates a window of that class. Only a failed registration sets
        /// fakeTLThumbInitFailed. If creation returns zero, the handle stays zero and
        /// SignalShowWindowsEvent does nothing.
        /// </summary>
        private static void InitShowWindowsEventIfNeeded()
        {
            if (fakeTLThumbInitFailed)
            {
                return;
            }

            // Fake the Alt+Tab switcher window "TaskListThumbnailWnd" by registering its class ourselves.

            if (fakeTLThumb == IntPtr.Zero)
            {
                // The delegate is kept in a static field, so the garbage collector cannot reclaim
                // it while the registered class holds its function pointer.
                fakeTaskListThumbnailWndProc = DefWindowProc;

                WNDCLASSEX wnd = new WNDCLASSEX();
                wnd.cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
                wnd.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(fakeTaskListThumbnailWndProc);
                wnd.hInstance = GetModuleHandle(IntPtr.Zero); // supposed to be the exe's module handle
                wnd.lpszClassName = "TaskListThumbnailWnd";

                if (RegisterClassEx(ref wnd) == 0)
                {
                    log.Error("Failed to register class for fake TaskListThumbnailWnd");
                    fakeTLThumbInitFailed = true;
                    return;
                }

                // WS_EX_TOOLWINDOW keeps the window off the taskbar. The zero size at -9999,-9999
                // keeps it out of view.
                fakeTLThumb = CreateWindowEx(WS_EX_TOOLWINDOW, "TaskListThumbnailWnd", "TaskListThumbnailWnd_Fake", WS_POPUP, -9999, -9999, 0, 0, IntPtr.Zero, IntPtr.Zero, wnd.hInstance, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Raises EVENT_OBJECT_SHOW for the helper window, so WinEvent listeners see a show event
        /// from a window of class TaskListThumbnailWnd. Returns silently when setup failed.
        /// </summary>
        public static void SignalShowWindowsEvent()
        {
            InitShowWindowsEventIfNeeded();

            if (fakeTLThumb == IntPtr.Zero)
            {
                return;
            }

            NotifyWinEvent(EVENT_OBJECT_SHOW, fakeTLThumb, 0, 0);
        }

        /// <summary>
        /// Runs on every Process tick. It samples the cursor, then, under the Windows lock, updates
        /// the position of each item that is not shrunk or changing shrink state and runs its
        /// Process. Items are checked against the cursor in list order (top-down after a sort)
        /// until one claims the arrow or the minimize-hover toolbar, and opacity items react to
        /// hover. After the loop it shows or hides the arrow and toolbar, posting UI work to the UI
        /// thread.
        /// </summary>
        public static void ProcessWindows()
        {
            #region Variables

            bool mouseMoved = false;

            Win32Native.GetCursorPos(out mousePos);
            // Movement is found by comparing with the last differing sample. It gates the
            // minimize-button refresh further down.
            if (mousePos.X != mousePosOld.X || mousePos.Y != mousePosOld.Y)
            {
                mousePosOld = mousePos;
                mouseMoved = true;
            }

            // isNewWindowBelowMouse means the arrow owns the cursor this tick (dragged, hovered or
            // just placed). canShowMinimizeMenu means the minimize-hover toolbar applies. Either
            // flag stops hover checks for the remaining items.
            bool isNewWindowBelowMouse = false;
            bool canShowMinimizeMenu = false;
            bool isMouseOverArrow = false;
            // While the arrow is being dragged or hovered, no window takes the hover. Dragging
            // also hides an open toolbar.
            if (TopArrow.IsShown)
            {
                if (TopArrow.IsDragging)
                {
                    isNewWindowBelowMouse = true;

                    if (ToolBarMenu.IsShown)
                    {
                        // hide toolbar when dragging arrow
                        WpfHelpers.RunInUiThread(ToolBarMenu.HideToolBar);
                    }
                }
                isMouseOverArrow = Win32Wrapper.PointIsHoveredWnd(TopArrow.Hwnd, mousePos);
                if (isMouseOverArrow)
                {
                    isNewWindowBelowMouse = true;
                }
            }
            // A toolbar already opened by a minimize-button hover keeps hover checks off. It also
            // sends the post-loop code away from the hide branch, so that toolbar and the arrow
            // are left as they are.
            if (ToolBarMenu.IsShown && !ToolBarMenu.ShowedByArrow)
            {
                canShowMinimizeMenu = true;
            }
            // Evaluated once per call, so every item in this pass sees the same decision.
            bool timeToHandleFailureEvents = watch_handleFailureEvents.Elapsed.TotalMilliseconds >= 2500;

            #endregion

            #region Loop through all windows

            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    // Shrunk items and items changing shrink state are not positioned,
                    // hover-checked or processed here, but they still get failure handling below.
                    if (!window.IsShrinkMode && !window.ShrinkStateChanging)
                    {
                        window.UpdateWinPosAndStyle();

                        if (!isNewWindowBelowMouse && !canShowMinimizeMenu)
                        {
                            // The bounds are inclusive: for X = 100 and XSize = 800, the cursor
                            // matches from 100 to 900.
                            if (
                                mousePos.Y >= window.Y && mousePos.Y <= window.Y + window.YSize &&
                                mousePos.X >= window.X && mousePos.X <= window.X + window.XSize)
                            {
                                #region Mouse Hovered

                                // The hit test is done at most once per item and its result reused
                                // by the later checks; null means it has not run yet.
                                bool? mouseHovered = null;

                                if (isToolbarEnabled)
                                {
                                    bool toolbarNotOK = false;
                                    // The toolbar path is ruled out when minimize-hover is off or
                                    // the window is click-through or fullscreen; only the arrow
                                    // can then appear.
                                    if (!Settings.Values.ToolBar.ShowOnMinimizeHover || window.IsClickThrough || window.IsFullscreen)
                                    {
                                        toolbarNotOK = true;
                                    }
                                    else
                                    {
                                        // Only the top band of TitleBarMinimizeButtonHeight pixels
                                        // counts, and PointIsHoveredWnd then checks the point
                                        // against this window's handle.
                                        if (mousePos.Y <= window.Y + window.TitleBarMinimizeButtonHeight)
                                        {
                                            mouseHovered = Win32Wrapper.PointIsHoveredWnd(window.Hwnd, mousePos);
                                            if (mouseHovered == true)
                                            {
                                                // The visible-minimize-button flag is re-evaluated
                                                // only after the cursor moved, using the window
                                                // under the cursor.
                                                if (!window.HaveVisibleMinimizeButton && mouseMoved)
                                                {
                                                    var hoveredHwnd = Win32Native.WindowFromPoint(mousePos);
                                                    window.UpdateHaveVisibleMinimizeButtonProperty(hoveredHwnd);
                                                }

                                                if (!window.HaveVisibleMinimizeButton)
                                                {
                                                    toolbarNotOK = true;
                                                }
                                            }
                                            else
                                            {
                                                toolbarNotOK = true;
                                            }
                                        }
                                        else
                                        {
                                            toolbarNotOK = true;
                                        }
                                    }

                                    if (toolbarNotOK)
                                    {
                                        // The arrow is the fallback: the cursor must lie within
                                        // the arrow's height from the window's top. A
                                        // click-through window shows the arrow without the hit
                                        // test.
                                        if (mousePos.Y <= window.Y + TopArrow.YSize)
                                        {
                                            bool showArrow = window.IsClickThrough;
                                            if (!showArrow)
                                            {
                                                if (mouseHovered == null)
                                                {
                                                    mouseHovered = Win32Wrapper.PointIsHoveredWnd(window.Hwnd, mousePos);
                                                }

                                                if (mouseHovered == true)
                                                {
                                                    showArrow = true;
                                                }
                                            }
                                            if (showArrow)
                                            {
                                                CurrentWindow = window;

                                                // Arrow changes are posted to the UI thread, while
                                                // the local flag is set at once so later items are
                                                // skipped this tick.
                                                WpfHelpers.RunInUiThread(() =>
                                                {
                                                    TopArrow.WindowItem = window;
                                                    TopArrow.SyncPosition();
                                                    if (!TopArrow.IsShown)
                                                    {
                                                        TopArrow.ShowArrow();
                                                    }
                                                });

                                                isNewWindowBelowMouse = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // On the toolbar path the cursor must be over the minimize
                                        // button itself. The stopwatch starts only when it is not
                                        // running, so the 500 ms delay counts from first reaching
                                        // the button.
                                        if (mousePos.Y <= window.Y + window.TitleBarMinimizeButtonHeight)
                                        {
                                            mouseHovered = Win32Wrapper.PointIsHoveredWnd(window.Hwnd, mousePos);
                                            if (mouseHovered == true)
                                            {
                                                if (window.IsMouseAboveMinimizeButton())
                                                {
                                                    CurrentWindow = window;

                                                    if (!watch_showToolbar.IsRunning)
                                                    {
                                                        watch_showToolbar.Restart();
                                                    }

                                                    canShowMinimizeMenu = true;
                                                }
                                            }
                                        }
                                    }
                                }

                                // With opacity-when-mouse-away on, opacity is switched off while
                                // the hit test succeeds and restored otherwise, including when the
                                // cursor is inside the rectangle but over another window.
                                if (window.IsOpacityMode && window.IsOpacityWhenMouseAway)
                                {
                                    if (mouseHovered == null)
                                    {
                                        mouseHovered = Win32Wrapper.PointIsHoveredWnd(window.Hwnd, mousePos);
                                    }
                                    window.TempDisableOpacity(mouseHovered == true);
                                }

                                #endregion
                            }
                            else
                            {
                                if (window.IsOpacityMode && window.IsOpacityWhenMouseAway)
                                {
                                    window.TempDisableOpacity(false);
                                }
                            }
                        }

                        window.Process();
                    }

                    // Failure handling runs for every item, shrunk or not, on the ticks that
                    // passed the 2500 ms gate.
                    if (timeToHandleFailureEvents)
                    {
                        window.HandleFailuresEvents();
                    }
                }
            }

            if (timeToHandleFailureEvents)
            {
                watch_handleFailureEvents.Restart();
            }

            #endregion

            #region Show or hide arrow or minimize menu

            // Arrow case: after the cursor rests on a shown arrow that is not being dragged for
            // 500 ms, the toolbar appears anchored to the arrow's bounds. For example, with ticks
            // at 0, 200, 400 and 600 ms of hover, it appears on the 600 ms tick. Being over a
            // window's arrow zone but not on the arrow resets the hover timer.
            if (isNewWindowBelowMouse)
            {
                if (isMouseOverArrow && !TopArrow.IsDragging)
                {
                    #region Arrow

                    if (!isArrowHoverTimeReset)
                    {
                        watch_hoverArrow.Restart();
                        isArrowHoverTimeReset = true;
                    }
                    if (watch_hoverArrow.Elapsed.TotalMilliseconds >= 500) // Delay for 0.5 seconds then show toolbar (so user will not see it when he is just passing the mouse by)
                    {
                        // The show is posted only when the toolbar is hidden or bound to another
                        // item. The toolbar receives the arrow's rectangle to place itself
                        // against.
                        if (!ToolBarMenu.IsShown || ToolBarMenu.WindowItem != CurrentWindow)
                        {
                            WpfHelpers.RunInUiThread(() =>
                            {
                                if (ToolBarMenu.WindowItem != CurrentWindow)
                                {
                                    ToolBarMenu.WindowItem = CurrentWindow;
                                }

                                ToolBarMenu.ShowedByArrow = true;
                                ToolBarMenu.ArrowLeft = TopArrow.XPos;
                                ToolBarMenu.ArrowRight = TopArrow.XPos + TopArrow.XSize;
                                ToolBarMenu.ArrowTop = TopArrow.YPos;
                                ToolBarMenu.ArrowBottom = TopArrow.YPos + TopArrow.YSize;

                                ToolBarMenu.ShowToolBar();
                            });
                        }
                    }

                    #endregion
                }
                else
                {
                    isArrowHoverTimeReset = false;
                }
            }
            else
            {
                // Minimize-hover case: once the stopwatch reaches 500 ms, it is stopped and the
                // show is posted once. The anchor is a zero-width column at the cursor X spanning
                // the title band plus 4 pixels. CurrentWindow and mousePos are read when the UI
                // thread runs the lambda, not when it is posted.
                if (canShowMinimizeMenu)
                {
                    if (watch_showToolbar.IsRunning && !ToolBarMenu.IsShown)
                    {
                        if (watch_showToolbar.Elapsed.TotalMilliseconds >= 500)
                        {
                            watch_showToolbar.Stop();

                            WpfHelpers.RunInUiThread(() =>
                            {
                                if (ToolBarMenu.WindowItem != CurrentWindow)
                                {
                                    ToolBarMenu.WindowItem = CurrentWindow;
                                }

                                ToolBarMenu.ShowedByArrow = false;
                                ToolBarMenu.ArrowLeft = ToolBarMenu.ArrowRight = mousePos.X;
                                ToolBarMenu.ArrowTop = CurrentWindow.Y;
                                ToolBarMenu.ArrowBottom = CurrentWindow.Y + CurrentWindow.TitleBarMinimizeButtonHeight + 4;
                                ToolBarMenu.ShowToolBar();
                            });
                        }
                    }
                }
                else
                {
                    // Nothing targeted: reset the arrow hover, hide the arrow and unbind it on
                    // this thread, and cancel any pending toolbar delay. The toolbar itself is not
                    // hidden here.
                    isArrowHoverTimeReset = false;
                    if (TopArrow.IsShown)
                    {
                        WpfHelpers.RunInUiThread(TopArrow.HideArrow);
                        TopArrow.WindowItem = null;
                    }
                    if (watch_showToolbar.IsRunning)
                    {
                        watch_showToolbar.Stop();
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Locks App.Instance, the same object EnableDisableToolbar holds when it calls this; C#
        /// locks are re-entrant, so that nested call does not block. With saveSettings false, the
        /// change lasts only until isToolbarEnabled is next set, for example by Init.
        /// </summary>
        public static void DisableToolbarMenu(bool saveSettings, bool showNotification = true)
        {
            lock (App.Instance)
            {
                isToolbarEnabled = false;

                if (saveSettings)
                {
                    Settings.Values.ToolBar.Enabled = isToolbarEnabled;
                }

                if (showNotification)
                {
                    App.ToastManager.Show(NotificationType.Information, Tx.T("Toolbar disabled"), Tx.T("The toolbar will no longer show when moving the mouse to the title bar of windows"));
                }
            }
        }

        /// <summary>
        /// Mirror of DisableToolbarMenu under the same lock.
        /// </summary>
        public static void EnableToolbarMenu(bool saveSettings, bool showNotification = true)
        {
            lock (App.Instance)
            {
                isToolbarEnabled = true;

                if (saveSettings)
                {
                    Settings.Values.ToolBar.Enabled = isToolbarEnabled;
                }

                if (showNotification)
                {
                    App.ToastManager.Show(NotificationType.Information, Tx.T("Toolbar enabled"), Tx.T("The toolbar will now show when moving the mouse to the title bar of windows"));
                }
            }
        }

        /// <summary>
        /// Flips the runtime switch without saving and without a toast.
        /// </summary>
        public static void EnableDisableToolbar()
        {
            lock (App.Instance)
            {
                if (isToolbarEnabled)
                {
                    DisableToolbarMenu(saveSettings: false, showNotification: false);
                }
                else
                {
                    EnableToolbarMenu(saveSettings: false, showNotification: false);
                }
            }
        }

        /// <summary>
        /// Switches on only items already in opacity mode that are not click-through. The toast
        /// reports the count, zero included.
        /// </summary>
        public static void AllWinsEnableClickThrough()
        {
            int changed = 0;
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (window.IsOpacityMode && !window.IsClickThrough)
                    {
                        window.OpacitySetClickThrough(true);
                        changed++;
                    }
                }
            }
            App.ToastManager.Show(NotificationType.Success, Tx.T("Click-Through enabled"), string.Format(Tx.T("Click Through mode enabled for X windows"), changed));
        }

        /// <summary>
        /// Switches off every click-through item, whatever its opacity mode.
        /// </summary>
        public static void AllWinsDisableClickThrough()
        {
            int changed = 0;
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (window.IsClickThrough)
                    {
                        window.OpacitySetClickThrough(false);
                        changed++;
                    }
                }
            }
            App.ToastManager.Show(NotificationType.Success, Tx.T("Click-Through disabled"), string.Format(Tx.T("Click Through mode disabled for X windows"), changed));
        }

        /// <summary>
        /// Skips shrink boxes (items with a parent), minimized windows and windows already shrunk.
        /// </summary>
        public static void AllNonMinimizedWinsShrink()
        {
            int changed = 0;
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (window.ShrinkParentWindow == null)    // only parent windows
                    {
                        if (!window.IsMinimized() && !window.IsShrinkMode)
                        {
                            window.ShrinkWindow();
                            changed++;
                        }
                    }
                }
            }
            App.ToastManager.Show(NotificationType.Success, Tx.T("Shrink mode enabled"), string.Format(Tx.T("Enabled Shrink for X windows"), changed));
        }

        /// <summary>
        /// Acts on the listed item for the foreground window. Nothing happens when that window is
        /// not listed.
        /// </summary>
        public static void ActiveWinToggleSetTop()
        {
            lock (Windows)
            {
                var window = GetActiveWindow();
                if (window == null) { return; }

                if (window.IsSetTopMode)
                {
                    window.SetTop(false);

                    if (Settings.Values.Features.SetTop.ShowToggledHotKeyNotification)
                    {
                        App.ToastManager.Show(NotificationType.Success, Tx.T("Set Top disabled"), string.Format(Tx.T("Unset on top window X"), window.GetTitleWithProcessName()));
                    }
                }
                else
                {
                    window.SetTop(true);

                    if (Settings.Values.Features.SetTop.ShowToggledHotKeyNotification)
                    {
                        App.ToastManager.Show(NotificationType.Success, Tx.T("Set Top enabled"), string.Format(Tx.T("Set on top window X"), window.GetTitleWithProcessName()));
                    }
                }
            }
        }

        /// <summary>
        /// Prefers a click-through item containing the last cursor sample, because the foreground
        /// window may be a different one, and falls back to the foreground item. The toast is
        /// passed as a callback, so it runs only when OpacitySetClickThrough reports success.
        /// </summary>
        public static void ActiveWinToggleClickThrough()
        {
            lock (Windows)
            {
                WindowItem window = null;

                foreach (WindowItem item in Windows)
                {
                    if (item.IsClickThrough && MousePos.X >= item.X && MousePos.X <= item.X + item.XSize && MousePos.Y >= item.Y && MousePos.Y <= item.Y + item.YSize)
                    {
                        window = item;
                        break;
                    }
                }

                if (window == null)
                {
                    window = GetActiveWindow();
                }
                if (window == null) { return; }

                Action onCompletedSuccessAction = null;
                if (window.IsClickThrough)
                {
                    if (Settings.Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification)
                    {
                        onCompletedSuccessAction = () =>
                            App.ToastManager.Show(NotificationType.Success, Tx.T("Click Through mode disabled"), string.Format(Tx.T("Click Through mode disabled for window X"), window.GetTitleWithProcessName()));
                    }

                    window.OpacitySetClickThrough(false, onCompletedSuccessAction);
                }
                else
                {
                    if (Settings.Values.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification)
                    {
                        onCompletedSuccessAction = () =>
                            App.ToastManager.Show(NotificationType.Success, Tx.T("Click Through mode enabled"), string.Format(Tx.T("Click Through mode enabled for window X"), window.GetTitleWithProcessName()));
                    }

                    window.OpacitySetClickThrough(true, onCompletedSuccessAction);
                }
            }
        }

        /// <summary>
        /// The glass, opacity and dark toggles follow one pattern: take the foreground item, do
        /// nothing if it is not listed, flip the mode.
        /// </summary>
        public static void ActiveWinToggleSetGlass()
        {
            lock (Windows)
            {
                var window = GetActiveWindow();
                if (window == null) { return; }

                if (window.IsGlassMode)
                {
                    window.DisableGlassMode(isSingleAction: true);
                }
                else
                {
                    window.EnableGlassMode(isSingleAction: true);
                }
            }
        }

        public static void ActiveWinToggleSetOpacity()
        {
            lock (Windows)
            {
                var window = GetActiveWindow();
                if (window == null) { return; }

                if (window.IsOpacityMode)
                {
                    window.DisableOpacity(isSingleAction: true);
                }
                else
                {
                    window.EnableOpacity();
                }
            }
        }

        public static void ActiveWinToggleSetDark()
        {
            lock (Windows)
            {
                var window = GetActiveWindow();
                if (window == null) { return; }

                if (window.IsDarkMode)
                {
                    window.DisableDarkMode(isSingleAction: true);
                }
                else
                {
                    window.EnableDarkMode(isSingleAction: true);
                }
            }
        }

        /// <summary>
        /// A shrink box resolves to its parent, so toggling from either window acts on the same
        /// item.
        /// </summary>
        public static void ActiveWinToggleShrink()
        {
            lock (Windows)
            {
                WindowItem window = GetActiveWindow();
                if (window == null) { return; }
                if (window.ShrinkParentWindow != null)
                {
                    window = window.ShrinkParentWindow;
                }

                if (window.IsShrinkMode)
                {
                    window.UnShrinkWindow();
                }
                else
                {
                    window.ShrinkWindow();
                }
            }
        }

        /// <summary>
        /// Uses the item under the last cursor sample. Nothing happens unless that item has a
        /// parent with a shrink manager.
        /// </summary>
        public static void ActiveShrinkToggleMouseInteract()
        {
            lock (Windows)
            {
                var manager = GetWindowBelowMouse()?.ShrinkParentWindow?.ShrinkManagerItem;

                if (manager == null)
                {
                    return;
                }

                if (manager.IsMouseInteract)
                {
                    manager.DisableMouseInteract();
                }
                else
                {
                    manager.EnableMouseInteract();
                }
            }
        }

        /// <summary>
        /// Minimizes every shrunk item except the one whose handle equals exceptItem's; the match
        /// is by handle, not by reference.
        /// </summary>
        public static void MinimizeShrankWindows(WindowItem exceptItem = null)
        {
            int counter = 0;
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (window.IsShrinkMode)
                    {
                        if (exceptItem == null || exceptItem.Hwnd != window.Hwnd)
                        {
                            window.MinimizeWindow();
                            counter++;
                        }
                    }
                }
            }

            if (counter == 0)
            {
                App.ToastManager.Show(type: NotificationType.Information, message: Tx.T("Nothing to minimize"));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Success, string.Empty, string.Format("{0} {1} {2}", Tx.T("Minimized"), counter, Tx.T("windows")));
            }
        }

        /// <summary>
        /// Counts only parent items put on top by the user, so items on top for another reason are
        /// left alone.
        /// </summary>
        public static void UnTopAllWindows()
        {
            log.Info("Untop all windows event");

            int counter = 0;
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (window.ShrinkParentWindow == null) // only parent windows
                    {
                        if (window.IsSetTopMode && window.IsTopByUser)
                        {
                            window.SetTop(false);
                            counter++;
                        }
                    }
                }
            }

            if (counter > 0)
            {
                App.ToastManager.Show(NotificationType.Success, string.Format(Tx.T("windows were untoped"), counter), string.Format(Tx.T("Successfully disabled SET-TOP mode for X windows"), counter));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"), Tx.T("Nothing to change_ no window was set on top before"));
            }
        }

        public static void UnShrinkAllWindows()
        {
            log.Info("Unshrink all windows event");

            int counter = 0;
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (window.IsShrinkMode)
                    {
                        window.UnShrinkWindow();
                        counter++;
                    }
                }
            }

            if (counter > 0)
            {
                App.ToastManager.Show(NotificationType.Success, string.Format(Tx.T("Shrink mode disabled for X windows"), counter), string.Format(Tx.T("Successfully disabled Shrink mode for X windows"), counter));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"), Tx.T("Nothing to change_ no window was shrank before"));
            }
        }

        /// <summary>
        /// Leaves shrunk windows and shrink boxes alone and skips windows already minimized.
        /// </summary>
        public static void MinimizeAllWindows()
        {
            log.Info("Minimize all windows event");

            int counter = 0;
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (!window.IsShrinkMode && window.ShrinkParentWindow == null && !window.IsMinimized())
                    {
                        window.MinimizeWindow();
                        counter++;
                    }
                }
            }

            if (counter > 0)
            {
                App.ToastManager.Show(NotificationType.Success, string.Format(Tx.T("windows minimized"), counter), string.Format("{0} {1} {2}", Tx.T("Minimized"), counter, Tx.T("windows")));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"), Tx.T("Nothing to change_ all windows are already minimized"));
            }
        }

        /// <summary>
        /// Unlike MinimizeShrankWindows, it has no excepted item and uses different toast wording.
        /// </summary>
        public static void MinimizeAllShrunkWindows()
        {
            log.Info("Minimize all shrunk windows event");

            int counter = 0;
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (window.IsShrinkMode)
                    {
                        window.MinimizeWindow();
                        counter++;
                    }
                }
            }
            if (counter > 0)
            {
                App.ToastManager.Show(NotificationType.Success, string.Format("{0} {1}", counter, Tx.T("windows minimized")), Tx.T("Minimized only windows that had shrink mode enabled"));
            }
            else
            {
                App.ToastManager.Show(NotificationType.Information, Tx.T("Nothing was changed"), Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
            }
        }

        #endregion


        #region Settings

        /// <summary>
        /// ToolBarMenu is null-checked because it exists only after Init.
        /// </summary>
        public static void OnActivationStateChanged()
        {
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    window.OnActivationStateChanged();
                }
            }

            ToolBarMenu?.LoadSettings();
        }

        public static void OnShrinkSettingsChanged(bool reloadSomeSettingsNow = false)
        {
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    window.OnShrinkSettingsChanged(reloadSomeSettingsNow);
                }
            }
        }

        #endregion


        #region Utils

        /// <summary>
        /// Linear scan without taking the lock; returns -1 when the handle is not listed.
        /// </summary>
        public static int FindWindowIndexByHwnd(IntPtr hwnd)
        {
            for (int i = 0; i < Windows.Count; i++)
            {
                if (Windows[i].Hwnd == hwnd)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// GetForegroundWindow is read outside the lock. Null means the foreground window is not
        /// listed, which the toggle methods treat as a no-op.
        /// </summary>
        public static WindowItem GetActiveWindow()
        {
            var hwnd = GetForegroundWindow();
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (window.Hwnd == hwnd)
                    {
                        return window;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first item in list order whose window the last cursor sample hits, or null.
        /// </summary>
        public static WindowItem GetWindowBelowMouse()
        {
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (Win32Wrapper.PointIsHoveredWnd(window.Hwnd, mousePos))
                    {
                        return window;
                    }
                }
            }

            return null;
        }

        #endregion


        #region Ignored Process List

        /// <summary>
        /// BlackList removes each item whose process name exactly matches an excluded entry
        /// (ordinal, case-sensitive string equality). Nothing is parked, and later enumerations
        /// filter such windows through ShouldBeIgnored. WhiteList clears every item and leaves the
        /// rebuild to the next enumeration.
        /// </summary>
        public static void OnExclusionModeUpdated()
        {
            lock (Windows)
            {
                switch (Settings.Values.Exclusions.ExclusionMode)
                {
                    case Settings.ExclusionsType.ExclusionModeType.BlackList:
                        foreach (string process in Settings.Values.Exclusions.Items)
                        {
                            int i = 0;
                            while (i < Windows.Count)
                            {
                                if (process == Windows[i].ProcessName)
                                {
                                    Windows[i].OnWindowUnlisted(isRemoved: true);
                                    Windows.RemoveAt(i);
                                }
                                else
                                {
                                    i++;
                                }
                            }
                        }
                        break;

                    case Settings.ExclusionsType.ExclusionModeType.WhiteList:
                        ClearAllWindows();
                        break;
                }
            }
        }

        #endregion

        #region Updated Options

        /// <summary>
        /// Reapplies the current highlight setting to every item.
        /// </summary>
        public static void OnHighLightOptionUpdated()
        {
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (Settings.Values.Features.SetTop.HighLight)
                    {
                        window.EnableHighlighter();
                    }
                    else
                    {
                        window.DisableHighlighter();
                    }
                }
            }
        }

        #endregion

        #region Default Opacity Level

        /// <summary>
        /// Copies the global opacity level into every per-process default. Setting a property of a
        /// value does not change the dictionary itself, so the enumeration stays valid.
        /// </summary>
        public static void OnDefaultOpacityChanged()
        {
            if (WindowSettingsPerProcess.Count <= 0)
            {
                return;
            }

            foreach (var setting in WindowSettingsPerProcess)
            {
                WindowSettingsPerProcess[setting.Key].OpacityLevel = Settings.Values.Features.OpacityMode.OpacityLevel;
            }
        }

        #endregion


        #region Main Process

        /// <summary>
        /// Sorting first makes the index passed to ProcessAnchorVisibility the item's rank from the
        /// top. anchorCount comes back as the number of anchors counted during that pass.
        /// </summary>
        public static void ProcessAnchors()
        {
            lock (Windows)
            {
                SortWindowItemsByZOrder();

                int anchorCount = 0;
                for (int i = 0; i < Windows.Count; i++)
                {
                    Windows[i].ProcessAnchorVisibility(i, ref anchorCount);
                }

                if (Settings.Values.Features.Anchor.DynamicOpacity)
                {
                    // we are looping this again because we need to know the total number of visible icons
                    if (anchorCount > 0)
                    {
                        ProcessAnchorsTransparencies(anchorCount);
                    }
                }
            }
        }

        /// <summary>
        /// Each interval has its own stopwatch, restarted after its work, so a slow pass delays the
        /// next one instead of running twice. For example, if the two-second work takes 300 ms, the
        /// next run starts about 2.3 s after the previous one began.
        /// </summary>
        public static void Process()
        {
            if (watch_1Sec.Elapsed.TotalSeconds >= 1)    // every 1 second
            {
                lock (Windows)
                {
                    foreach (var win in Windows)
                    {
                        win.EnsureState();
                        win.ProcessHighlighterFeature();
                        win.ProcessShrinkFeature();
                    }
                }
                // Runs after the per-item loop, outside the lock.
                ShrinkManagerItem.PatchChromiumShrinkBoxesLivePreview();
                watch_1Sec.Restart();
            }

            if (watch_2Sec.Elapsed.TotalSeconds >= 2)    // every 2 seconds
            {
                UpdateWindowsList();
                if (IsAnchorsEnabled)
                {
                    ProcessAnchors();
                }
                watch_2Sec.Restart();
            }

            // Null until game-mode checking is first enabled.
            if (watch_5Sec != null && watch_5Sec.Elapsed.TotalSeconds >= 5)    // every 5 seconds
            {
                ProcessGameModeCheck();
                watch_5Sec.Restart();
            }

            ProcessWindows();
        }

        /// <summary>
        /// Acts only on a change. Entering game mode unloads hotkeys. Leaving it unloads and
        /// reloads them on the current thread. The flag is written under the Windows lock, so
        /// enumeration and cleanup see a stable value while they hold it.
        /// </summary>
        private static void ProcessGameModeCheck()
        {
            var isInGameMode = Win32Wrapper.IsGameMode();
            if (isInGameMode == IsGameModeDetected)
            {
                return;
            }

            lock (Windows)
            {
                IsGameModeDetected = isInGameMode;
                HotKeyManager.UnloadHotKeys();

                if (!IsGameModeDetected)
                {
                    HotKeyManager.LoadHotKeys(doThroughUiThread: false);
                }
            }
        }

        /// <summary>
        /// Relies on Windows being sorted, as ProcessAnchors does first. Anchors are ranked
        /// top-down: the first shown anchor gets full opacity, and later ones fade linearly toward
        /// MinimumOpacity.
        /// </summary>
        private static void ProcessAnchorsTransparencies(int anchorCount)
        {
            int anchorShowingIndex = 0;
            foreach (var window in Windows)
            {
                if (window.IsShowingAnchor())
                {
                    anchorShowingIndex++;
                    // With anchorCount 4 and MinimumOpacity 0.2, ranks 1 to 4 give (4/4)·0.8+0.2 =
                    // 1.0, then 0.8, 0.6 and 0.4. The clamp below caps the result at 1.
                    double newTransparency = (((double)(anchorCount - anchorShowingIndex + 1)) / anchorCount) * (1.0 - Settings.Values.Features.Anchor.MinimumOpacity) + Settings.Values.Features.Anchor.MinimumOpacity;
                    if (newTransparency > 1)
                    {
                        newTransparency = 1;
                    }
                    window.AnchorItem.EnsureOpacity(newTransparency);
                }
            }
        }

        #endregion

        #region Features Reinitializing (already init on window add)


        /// <summary>
        /// Only items with highlight mode on are notified.
        /// </summary>
        public static void OnSetTopBorderSettingsChanged()
        {
            lock (Windows)
            {
                foreach (var win in Windows)
                {
                    if (win.HighlightMode)
                    {
                        win.OnHighlighterSettingsChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Adds new windows and refreshes z-orders without pruning, then sorts so list order
        /// matches desktop order.
        /// </summary>
        public static void OnWindowsZOrderChanged()
        {
            lock (Windows)
            {
                List<WindowItem> emptyList = Windows;
                GetNewWindowsAndRefreshZOrders(ref emptyList);

                SortWindowItemsByZOrder();
            }
        }

        #endregion


        #region Anchors

        /// <summary>
        /// Runs off the UI thread and waits for completion, so the caller returns only after every
        /// anchor is disabled, the flag is cleared and the per-process grouping is emptied.
        /// </summary>
        public static void OnAnchorFeatureDisabled()
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (Windows)
                {
                    foreach (WindowItem window in Windows)
                    {
                        if (window.AnchorItem != null)
                        {
                            window.DisableAnchorItem();
                        }
                    }

                    IsAnchorsEnabled = false;
                    VisibleAnchorsPerProcess.Clear();
                }
            }, alwaysWaitForComplete: true);
        }

        /// <summary>
        /// Only flags are set here; the next two-second pass in Process runs ProcessAnchors.
        /// </summary>
        public static void OnAnchorFeatureEnabled()
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (Windows)
                {
                    IsAnchorsHiddenMode = false;
                    IsAnchorsEnabled = true;
                }
            }, alwaysWaitForComplete: true);
        }

        /// <summary>
        /// Returns every anchor to full opacity, since rank-based values are no longer recomputed.
        /// </summary>
        public static void OnAnchorDynamicOpacityDisabled()
        {
            lock (Windows)
            {
                foreach (var win in Windows)
                {
                    win.AnchorItem?.EnsureOpacity(1.0);
                }
            }
        }

        /// <summary>
        /// With titles for duplicates on, each anchor recomputes its title visibility. Otherwise,
        /// when only icons are shown, every grouped anchor hides its text. The grouping is cleared
        /// in every case.
        /// </summary>
        public static void OnAnchorTitleForDuplicatesChanged()
        {
            lock (Windows)
            {
                if (Settings.Values.Features.Anchor.ShowTitleForDuplicateIcons)
                {
                    foreach (var win in Windows)
                    {
                        if (win.AnchorItem != null)
                        {
                            win.ProcessAnchorTextVisibilityForDuplicateIcons();
                        }
                    }
                }
                else if (Settings.Values.Features.Anchor.ShowOnlyWindowIcon)
                {
                    foreach (var anchorsPair in VisibleAnchorsPerProcess)
                    {
                        foreach (var anchorWindow in anchorsPair.Value)
                        {
                            anchorWindow?.AnchorItem.AnimateHideText();
                        }
                    }
                }

                VisibleAnchorsPerProcess.Clear();
            }
        }

        /// <summary>
        /// Only items with a shrink manager are affected.
        /// </summary>
        public static void OnShrinkAutoPositionChanged()
        {
            lock (Windows)
            {
                foreach (var win in Windows)
                {
                    if (win.ShrinkManagerItem != null)
                    {
                        if (Settings.Values.Features.Shrink.AutoPosition)
                        {
                            win.ShrinkManagerItem.EnableAutoPosition();
                        }
                        else
                        {
                            win.ShrinkManagerItem.DisableAutoPosition();
                        }
                    }
                }
            }
        }

        public static void OnAnchorsSizeOrIconChanged()
        {
            lock (Windows)
            {
                foreach (var w in Windows)
                {
                    w.AnchorItem?.LoadSizeAndIconConfiguration();
                }
            }
        }

        public static void OnAnchorAutoMoveEnabled()
        {
            lock (Windows)
            {
                foreach (var win in Windows)
                {
                    if (win.AnchorItem != null)
                    {
                        win.OnAnchorAutoMoveEnabled();
                    }
                }
            }
        }

        public static void OnAnchorAutoMoveDisabled()
        {
            lock (Windows)
            {
                foreach (var win in Windows)
                {
                    if (win.AnchorItem != null)
                    {
                        win.OnAnchorAutoMoveDisabled();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the setting onto each item; ProcessWindows reads it per item on every tick.
        /// </summary>
        public static void OnOpacityDisableWhenAboveChanged()
        {
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    window.IsOpacityWhenMouseAway = Settings.Values.Features.OpacityMode.DisableWhenMouseAbove;
                }
            }
        }

        public static void OnShowOnMinimizeHoverEnabled()
        {
            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    window.OnShowOnMinimizeButtonEnabled();
                }
            }
        }

        #endregion


        /// <summary>
        /// Hiding sets hidden mode first. It then runs one ProcessAnchors pass off the UI thread
        /// while anchors are still enabled, so that pass sees the hidden flag, and only then
        /// disables anchors; the caller waits for this. Showing requires activation and clears
        /// hidden mode.
        /// </summary>
        public static void ToggleAnchorsHide()
        {
            if (IsAnchorsEnabled)
            {
                // hide them

                IsAnchorsHiddenMode = true;
                WpfHelpers.RunInNonUiThread(() =>
                {
                    ProcessAnchors();
                    IsAnchorsEnabled = false;
                }, alwaysWaitForComplete: true);
            }
            else
            {
                // show them

                if (App.ActivationManager.IsActivated)
                {
                    IsAnchorsHiddenMode = false;
                    IsAnchorsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Re-asserts topmost placement for shown anchors and for the shrink managers of shrunk
        /// items.
        /// </summary>
        public static void EnsureAllTopElementsOnTop()
        {
            lock (Windows)
            {
                foreach (WindowItem window in Windows)
                {
                    if (window.AnchorItem?.IsShown ?? false)
                    {
                        window.AnchorItem.EnsureOnTop();
                    }

                    if (window.IsShrinkMode && window.ShrinkManagerItem != null)
                    {
                        window.ShrinkManagerItem.EnsureOnTop();
                    }
                }
            }
        }
    }
}
