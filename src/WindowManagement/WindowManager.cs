/*
 * Keeps a list of AnchorWindowItem objects for the desktop's top-level windows, ordered by
 * z-order, and drives per-window features, toolbar hover and relayed commands from one static
 * class. Initialize builds a hidden host window, the toolbar objects, the cursor tracker and the
 * stopwatches. ProcessPeriodicUpdates is then called repeatedly: it refreshes items every second,
 * prunes and rescans the list every two seconds, checks game mode every five seconds, and
 * evaluates cursor hover on every call through UpdateWindowStates. ScanWindows, PruneWindows and
 * CreateWindowItem maintain the list, and an unlisted cache lets pruned items be restored. Most
 * commands walk Windows under a lock on AppHost.AppContext.cm4() and then forward a numbered
 * message through AppHost.AppContext.ems().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Notifications.Wpf;
using Tx = Unclassified.TxLib.Tx;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics;


namespace WindowManagement
{
    public static class WindowManager
    {
        /// <summary>
        /// WmDisplayChange is the only message the host-window hook reacts to; every other message
        /// passes through untouched.
        /// </summary>
        private const int WmDisplayChange = 0x007E;
        /// <summary>
        /// GwlStyle selects the style value that ScanWindows reads; a window with none of the five
        /// frame bits from WsBorder to WsMaximizeBox is skipped there.
        /// </summary>
        private const int GwlStyle = -16;
        private const uint WsBorder = 0x00800000;
        private const uint WsCaption = 0x00C00000;
        private const uint WsThickFrame = 0x00040000;
        private const uint WsSysMenu = 0x00080000;
        private const uint WsMaximizeBox = 0x00010000;
        /// <summary>
        /// Tested against the extended style in CreateWindowItem; a window with this bit and
        /// without the shrink property is never wrapped in an item.
        /// </summary>
        private const uint WsExTransparent = 0x00000020;
        /// <summary>
        /// WsExToolWindow and WsPopup are the extended and normal styles given to the off-screen
        /// window made in EnsureFakeThumbnailWindow.
        /// </summary>
        private const int WsExToolWindow = 0x00000080;
        private const uint WsPopup = 0x80000000;
        private const int FakeThumbnailMessage = 0x8002;
        /// <summary>
        /// The listener and the client are both built with this name, so the two ends pair up only
        /// while they share the same string.
        /// </summary>
        private const string AdminHelperChannelName = "WINTOP_ADMINHELPER_TB";
        /// <summary>
        /// A window with this exact title is treated as a shrink icon: ScanWindows bypasses its
        /// title, class and style filters, and CreateWindowItem takes the parent-lookup path for
        /// it.
        /// </summary>
        private const string ShrinkWindowTitle = "WINDOWTOP_SHRINK_GUI";

        /// <summary>
        /// These values go into NativeHandleInfo.Index. AddWindowMessage, WindowListChangedMessage
        /// and UnshrinkAllMessage are sent through Nm3E with a blocking flag; the rest are sent
        /// through Sm3q after a setting change so the receiving side can apply the same change.
        /// </summary>
        private const int AddWindowMessage = 0;
        private const int WindowListChangedMessage = 1;
        private const int UnshrinkAllMessage = 21;
        private const int HighlightChangedMessage = 23;
        private const int IconVisibilityChangedMessage = 24;
        private const int DisplayModeChangedMessage = 25;
        private const int OpacityLevelChangedMessage = 26;
        private const int OpacityHoverChangedMessage = 27;
        private const int ToolbarEnabledMessage = 28;
        private const int ToolbarDisabledMessage = 29;
        private const int OpacityStateChangedMessage = 31;
        private const int ExclusionModeChangedMessage = 33;
        private const int GameModeCheckEnabledMessage = 34;
        private const int GameModeCheckDisabledMessage = 35;

        /// <summary>
        /// GroupedWindows is cleared when anchors are disabled and when duplicate-icon titles are
        /// turned off. In the second case, its items first get HidePreview(false) if
        /// ShowOnlyWindowIcon is set.
        /// </summary>
        public static Dictionary<string, ICollection<WindowTargets.AnchorWindowItem>> GroupedWindows = new Dictionary<string, ICollection<WindowTargets.AnchorWindowItem>>();
        /// <summary>
        /// ActiveAnchors is keyed by AnchorItemWindow.GetWindowHandle(). It is filled and emptied
        /// by the callbacks that UpdateAnchorPositions passes to qC5, and read by
        /// ProcessAnchorDragEvents; both callbacks write only while PmS().fmK0() is true.
        /// </summary>
        public static Dictionary<IntPtr, AnchorItem.AnchorItemWindow> ActiveAnchors = new Dictionary<IntPtr, AnchorItem.AnchorItemWindow>();

        /// <summary>
        /// Its fmau and wmac values are compared with item bounds throughout.
        /// ProcessPeriodicUpdates calls Reset on it once per pass, before UpdateWindowStates reads
        /// it.
        /// </summary>
        public static NativeInterop.NativeWindowData CursorTracker;

        private static b2s.ToolbarController toolbar;
        private static XK6.ToolbarWindow toolbarWindow;
        /// <summary>
        /// Set to the last item whose hover band matched. The toolbar-window code queued to the UI
        /// thread reads it through GetCurrentWindow() when it runs, not when it is queued.
        /// </summary>
        private static WindowTargets.AnchorWindowItem currentWindow;

        public static b2s.ToolbarController GetToolbar() => toolbar;
        public static XK6.ToolbarWindow GetToolbarWindow() => toolbarWindow;
        public static WindowTargets.AnchorWindowItem GetCurrentWindow() => currentWindow;

        /// <summary>
        /// Exposes the same list instance the class mutates; the methods here take the cm4() lock
        /// before iterating or changing it.
        /// </summary>
        public static List<WindowTargets.AnchorWindowItem> Windows => windows;
        public static Dictionary<IntPtr, WindowTargets.AnchorWindowItem> GetWindowsByHandle() => windowsByHandle;
        /// <summary>
        /// ProcessPeriodicUpdates uses Any() on this dictionary to decide whether to refresh the
        /// list when bm6() is true, and whether to call ReindexWindows when anchors are off.
        /// </summary>
        public static void SetWindowsByHandle(Dictionary<IntPtr, WindowTargets.AnchorWindowItem> value) => windowsByHandle = value;

        /// <summary>
        /// The field is readonly, so the Windows reference never changes; ScanWindows receives it
        /// by ref only because its signature asks for one.
        /// </summary>
        private static readonly List<WindowTargets.AnchorWindowItem> windows = new List<WindowTargets.AnchorWindowItem>();
        private static Dictionary<IntPtr, WindowTargets.AnchorWindowItem> windowsByHandle = new Dictionary<IntPtr, WindowTargets.AnchorWindowItem>();

        /// <summary>
        /// Cleared by RefreshWindowList whenever a scan reports a change, including a changed
        /// z-order, and set by SortWindows; SortWindowsIfNeeded skips sorting while it is true.
        /// </summary>
        private static bool isSorted = false;
        public static bool IsSorted() => isSorted;

        private static Window hostWindow = null;
        public static Window GetHostWindow() => hostWindow;

        /// <summary>
        /// Supplies the qm1p check that is the last of the three tests in IsWindowManaged.
        /// </summary>
        private static readonly ym1N.lm1i.WindowFilter windowFilter = new ym1N.lm1i.WindowFilter();
        public static ym1N.lm1i.WindowFilter GetWindowFilter() => windowFilter;

        /// <summary>
        /// anchorPaused and anchorEnabled feed UpdateCursorTrackerOwnership, and every method here
        /// that changes either one calls it afterwards. gameModeActive stops ScanWindows and
        /// narrows PruneWindows.
        /// </summary>
        private static bool anchorPaused;
        private static bool anchorEnabled;
        private static bool gameModeActive;
        private static WindowManagement2.IWindowManager anchorManager;
        /// <summary>
        /// Evaluated once in Initialize; IsLicensed returns the cached value afterwards.
        /// </summary>
        private static bool isLicensed;

        public static bool IsAnchorPaused() => anchorPaused;
        public static bool IsAnchorEnabled() => anchorEnabled;
        public static bool IsGameModeActive() => gameModeActive;
        public static WindowManagement2.IWindowManager GetAnchorManager() => anchorManager;
        public static bool IsLicensed() => isLicensed;

        private static Hmkz.AdminHelperClient<NativeStructures.WindowOptions> adminHelperClient;
        private static TmkD.AdminHelperListener<NativeStructures.WindowOptions> adminHelperListener;

        public static Hmkz.AdminHelperClient<NativeStructures.WindowOptions> GetAdminHelperClient() => adminHelperClient;
        public static TmkD.AdminHelperListener<NativeStructures.WindowOptions> GetAdminHelperListener() => adminHelperListener;

        /// <summary>
        /// The cursor state from the previous UpdateWindowStates call. It starts as the default
        /// value, so the first call with any nonzero coordinate counts as movement.
        /// </summary>
        private static NativeApi.NativeMethods.CursorPosition lastCursorPosition;

        private static readonly Logging.Logger2 logger = new Logging.Logger2("3BXOQ");

        /// <summary>
        /// Times how long the cursor stays on the toolbar's o0n() handle before the toolbar window
        /// is shown; toolbarHoverStarted makes the stopwatch restart only once per hover.
        /// </summary>
        private static Stopwatch toolbarHoverStopwatch;
        private static bool toolbarHoverStarted = false;

        /// <summary>
        /// Runs while the cursor sits in a target window's UTW() band on an item whose aGR() is
        /// true; it is stopped when the toolbar window is shown or the cursor leaves.
        /// </summary>
        private static Stopwatch shrinkHoverStopwatch;

        /// <summary>
        /// Gates the iCO call made on every item: once at least 2500 ms have elapsed, one pass
        /// calls it and the stopwatch restarts.
        /// </summary>
        private static Stopwatch periodicStopwatch;

        /// <summary>
        /// Read from settings in Initialize and changed by EnableToolbar and DisableToolbar;
        /// UpdateWindowStates runs its title-band and shrink-band logic only while it is true.
        /// </summary>
        private static bool toolbarEnabled = false;

        /// <summary>
        /// Null until DetectAutoMoveAlgorithm first runs; from then on the probe is not repeated.
        /// </summary>
        private static WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType? cachedAutoMoveAlgorithm;

        public static WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType GetAutoMoveAlgorithm()
        {
            return DetectAutoMoveAlgorithm();
        }

        /// <summary>
        /// Set when window-class registration fails; later calls to EnsureFakeThumbnailWindow then
        /// return at once instead of trying again.
        /// </summary>
        private static bool thumbnailClassFailed = false;

        /// <summary>
        /// Held in a static field so that the delegate, whose function pointer is handed to native
        /// code, is not garbage-collected while the window class can still call it.
        /// </summary>
        private static NativeApi.NativeMethods.WindowProcDelegate thumbnailWndProc;

        /// <summary>
        /// Null until SendAddCommandsForWindows sets it. Every ScanWindows call receives it, so
        /// from then on each newly found item whose B8Y() is false triggers SendAddCommand.
        /// </summary>
        private static Action<WindowTargets.AnchorWindowItem> onNewWindowAdded;

        /// <summary>
        /// Stays IntPtr.Zero until window creation succeeds; while it is zero,
        /// PostFakeThumbnailMessage sends nothing.
        /// </summary>
        private static IntPtr fakeThumbnailWindow = IntPtr.Zero;

        /// <summary>
        /// Keyed by string; ApplyOpacityLevels pushes the configured opacity level to every entry.
        /// </summary>
        private static readonly Dictionary<string, WindowTargets.AnchorWindowItem.OpacityEffect> opacityEffects = new Dictionary<string, WindowTargets.AnchorWindowItem.OpacityEffect>();

        /// <summary>
        /// itemUpdateStopwatch gates the one-second item refresh and listRefreshStopwatch the
        /// two-second list refresh. Both are created only in Initialize, so ProcessPeriodicUpdates
        /// needs Initialize to have run first.
        /// </summary>
        private static Stopwatch itemUpdateStopwatch;
        private static Stopwatch listRefreshStopwatch;

        /// <summary>
        /// Holds items that PruneWindows took out of the list while HasOwner was still true for
        /// their handle; CreateWindowItem hands back the cached instance instead of building a new
        /// one.
        /// </summary>
        private static readonly Dictionary<IntPtr, WindowTargets.AnchorWindowItem> unlistedWindows = new Dictionary<IntPtr, WindowTargets.AnchorWindowItem>();

        /// <summary>
        /// Created here so that Stop and Elapsed work before EnableGameModeCheck replaces it with a
        /// running stopwatch; ProcessPeriodicUpdates compares its Elapsed value with five seconds.
        /// </summary>
        private static Stopwatch gameModeStopwatch = new Stopwatch();

        /// <summary>
        /// The order of steps matters: the toolbar objects and the cursor tracker must exist before
        /// the scan and the ownership update that use them, and the stopwatches must exist before
        /// ProcessPeriodicUpdates first runs.
        /// </summary>
        public static void Initialize()
        {
            logger.Info("Init()");

            // Created first so that the display-change hook is in place before any window item
            // exists.
            CreateHostWindow();

            // Must precede ScanWindows below, which compares every handle with
            // GetToolbarWindow().C4P() and GetToolbar().o0n() and would fail on null objects.
            toolbar = new b2s.ToolbarController();
            toolbarWindow = new XK6.ToolbarWindow(false);

            CursorTracker = new NativeInterop.NativeWindowData();
            lastCursorPosition = default(NativeApi.NativeMethods.CursorPosition);

            toolbarHoverStopwatch = new Stopwatch();
            shrinkHoverStopwatch = new Stopwatch();

            periodicStopwatch = Stopwatch.StartNew();

            isLicensed = dIJ.LicenseValidator.sIT();

            // The initial scan runs only when bm6() is false. It passes false for the
            // virtual-desktop filter, so IsWindowManaged is not applied. onNewWindowAdded is still
            // null unless SendAddCommandsForWindows ran earlier, so no add commands go out.
            if (!AppHost.AppContext.bm6())
            {
                var windowsList = Windows;
                ScanWindows(ref windowsList, true, false, true, onNewWindowAdded);
            }

            toolbarEnabled = WindowTop.Settings.hff().ToolBar.Enabled;

            // Only the client side is started here; the listener starts through
            // RefreshToolbarListener or EnableToolbar.
            if (toolbarEnabled && AppHost.AppContext.bm6())
            {
                StartAdminHelperClient();
            }

            // The anchor setting is read only when dmQ().emWn() is true and bm6() is false;
            // otherwise anchorEnabled keeps its default of false.
            if (AppHost.AppContext.dmQ().emWn())
            {
                if (!AppHost.AppContext.bm6())
                {
                    anchorEnabled = WindowTop.Settings.hff().Features.Anchor.Enabled;
                    if (anchorEnabled)
                    {
                        H0t.AnchorSetup.o0B();
                    }
                }
                
            }

            // Called after anchorEnabled is settled so that the tracker's ownership matches the
            // final anchor state.
            UpdateCursorTrackerOwnership();

            itemUpdateStopwatch = Stopwatch.StartNew();
            listRefreshStopwatch = Stopwatch.StartNew();

            // Game-mode polling starts only when DisableOnGameMode is set; otherwise
            // gameModeActive stays false.
            if (WindowTop.Settings.hff().Exclusions.DisableOnGameMode)
            {
                EnableGameModeCheck();
            }
        }

        /// <summary>
        /// Calling it again does nothing while a listener exists. It builds the listener on the
        /// shared channel with OnToolbarMenuRequest as its handler, then calls pmkC and tmk8 in
        /// that order.
        /// </summary>
        private static void StartAdminHelperListener()
        {
            if (GetAdminHelperListener() != null)
            {
                return;
            }

            adminHelperListener = new TmkD.AdminHelperListener<NativeStructures.WindowOptions>(AdminHelperChannelName,
                                    OnToolbarMenuRequest,
                                    null);
            GetAdminHelperListener().pmkC();
            GetAdminHelperListener().tmk8();
        }

        /// <summary>
        /// Calling it again does nothing while a client exists; ym3n is called once on the new
        /// client.
        /// </summary>
        private static void StartAdminHelperClient()
        {
            if (GetAdminHelperClient() != null)
            {
                return;
            }

            adminHelperClient = new Hmkz.AdminHelperClient<NativeStructures.WindowOptions>(AdminHelperChannelName,
                                    null);
            GetAdminHelperClient().ym3n();
        }

        /// <summary>
        /// The field is set back to null after DmkG so that a later StartAdminHelperListener builds
        /// a fresh listener.
        /// </summary>
        private static void StopAdminHelperListener()
        {
            if (GetAdminHelperListener() == null)
            {
                return;
            }

            GetAdminHelperListener().DmkG();
            adminHelperListener = null;
        }

        /// <summary>
        /// The field is set back to null after Vm3m so that StartAdminHelperClient can build a new
        /// client later.
        /// </summary>
        private static void StopAdminHelperClient()
        {
            if (GetAdminHelperClient() == null)
            {
                return;
            }

            GetAdminHelperClient().Vm3m();
            adminHelperClient = null;
        }

        /// <summary>
        /// Handles a request from the listener in one of three ways. IsVisible queues the
        /// ToolBarView on the UI thread and does nothing else. IsTopmost deletes the saved settings
        /// stored under the item's h8u() key. Any other request stores the record's values as that
        /// window's settings. The last two cases end with a notification naming the window by
        /// yCG().
        /// </summary>
        private static void OnToolbarMenuRequest(NativeStructures.WindowOptions menuTag)
        {
            if (menuTag.IsVisible)
            {
                UiThread.UiDispatcher.RunInUiThread2(() => AppHost.AppContext.cm4().hG(Views.ViewKind.ToolBarView), false, 1000,
                                                     DispatcherPriority.ApplicationIdle, null);
                return;
            }

            // The target item is found by comparing each item's s8t() with the handle carried in
            // the request.
            WindowTargets.AnchorWindowItem windowitem;
            lock (AppHost.AppContext.cm4())
            {
                windowitem = Windows.Find(w => w.s8t() == menuTag.Handle);
            }

            if (windowitem == null)
            {
                return;
            }

            if (menuTag.IsTopmost)
            {
                // Clear window settings
                WindowTop.Settings.hff().aEV(windowitem.h8u());
                AppHost.AppContext.KmA()
                    .yA6(NotificationType.Information,
                        Tx.T("Configuration deleted"), string.Format(Tx.T("Configuration deleted for window X"),
                            windowitem.yCG()));
                return;
            }

            // Save window settings
            var settings = WindowTop.Settings.hff().wEO(windowitem.h8u());
            // When wEO finds no settings for the h8u() key, a new entry is built with that key and
            // added through dEh; then it is filled exactly like an existing entry.
            if (settings == null)
            {
                settings = new WindowTop.Settings.WindowSettingsType(windowitem.h8u());
                WindowTop.Settings.hff().dEh(settings);
            }

            // Each WindowOptions field is copied onto one settings field in the fixed pairing
            // below, so the sender must fill the record using the same pairing for values to land
            // in the intended settings.
            settings.FeaturesSettings.SetTop.Enable = menuTag.IsLocked;
            settings.FeaturesSettings.DarkMode.Enable = menuTag.IsAutoHide;
            settings.FeaturesSettings.DarkMode.AutoDisable = menuTag.IsTransparent;
            settings.FeaturesSettings.DarkMode.FilterImagesV2 = menuTag.IsAnimated;
            settings.FeaturesSettings.GlassMode.Enable = menuTag.IsSnapEnabled;
            settings.FeaturesSettings.GlassMode.BackgroundLevel = menuTag.Opacity;
            settings.FeaturesSettings.GlassMode.BlurLevel = menuTag.Padding;
            settings.FeaturesSettings.GlassMode.BrightnessLevel = menuTag.Width;
            settings.FeaturesSettings.GlassMode.DarkBackground = menuTag.IsResizable;
            settings.FeaturesSettings.GlassMode.ImagesLevel = menuTag.Left;
            settings.FeaturesSettings.GlassMode.TextsLevel = menuTag.Top;
            settings.FeaturesSettings.GlassMode.FilterImages = menuTag.IsMaximized;
            settings.FeaturesSettings.ShrinkMode.KeepResizeRatio = menuTag.IsFloating;
            settings.FeaturesSettings.ShrinkMode.EnableLivePreview = menuTag.IsDocked;
            settings.FeaturesSettings.Opacity.Enable = menuTag.IsCollapsed;
            settings.FeaturesSettings.Opacity.OpacityLevel = menuTag.Level;
            settings.FeaturesSettings.Opacity.EnableClickThrough = menuTag.IsPinned;
            settings.FeaturesSettings.Opacity.DisableWhenMouseAbove = menuTag.IsHidden;
            AppHost.AppContext.KmA()
                .yA6(NotificationType.Information, Tx.T("Configuration saved"), string.Format(Tx.T("Configuration saved for window X"), windowitem.yCG()));
        }

        /// <summary>
        /// Starts the listener only while the toolbar is enabled; the guard in
        /// StartAdminHelperListener makes repeated calls harmless.
        /// </summary>
        public static void RefreshToolbarListener()
        {
            if (toolbarEnabled)
            {
                StartAdminHelperListener();
            }
        }

        /// <summary>
        /// Installs SendAddCommand as the callback for later scans, then, under the lock, announces
        /// every current item whose B8Y() is false with a non-blocking AddWindowMessage. Together
        /// the two steps cover both existing and future items.
        /// </summary>
        public static void SendAddCommandsForWindows()
        {
            onNewWindowAdded = new Action<WindowTargets.AnchorWindowItem>(SendAddCommand);

            lock (AppHost.AppContext.cm4())
            {
                var listedWindows =
                    Windows.Where(windowItem => windowItem.B8Y() == false);

                foreach (var window in listedWindows)
                {
                    AppHost.AppContext.ems()
                       .Nm3E(new NativeHandles.NativeHandleInfo
                        {
                            Index = AddWindowMessage,
                            Handle = window.s8t()
                        },
                             false);
                }
            }
        }

        /// <summary>
        /// The per-item callback that ScanWindows invokes for each newly created item whose B8Y()
        /// is false.
        /// </summary>
        private static void SendAddCommand(WindowTargets.AnchorWindowItem window)
        {
            AppHost.AppContext.ems().Nm3E(new NativeHandles.NativeHandleInfo
            {
                Handle = window.s8t(),
                Index = AddWindowMessage
            }, false);
        }

        /// <summary>
        /// The window is never shown. EnsureHandle creates its native handle anyway, which
        /// HwndSource needs in order to attach the message hook; the null-conditional call covers
        /// FromHwnd returning null.
        /// </summary>
        private static void CreateHostWindow()
        {
            hostWindow = new Window();

            var handleSource =
                HwndSource.FromHwnd(new WindowInteropHelper(GetHostWindow()).EnsureHandle());
            handleSource?.AddHook(Hook_WM_DISPLAYCHANGE);
        }

        /// <summary>
        /// Always returns zero and never sets handled, so every message, including the display
        /// change, still reaches the window's other handlers.
        /// </summary>
        private static IntPtr Hook_WM_DISPLAYCHANGE(IntPtr hwnd, int msg, IntPtr wParam,
                                                    IntPtr lParam, ref bool handled)
        {
            if (msg == WmDisplayChange)
            {
                logger.Info("Detected monitor configuration change");

                HandleMonitorsChanged();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The tracker is owned only when all three hold: PmS().fmK0() is true, anchors are
        /// enabled, and anchors are not paused. Pausing alone is enough to release it.
        /// </summary>
        private static void UpdateCursorTrackerOwnership()
        {
            CursorTracker.SetOwned(AppHost.AppContext.PmS().fmK0() && anchorEnabled && !anchorPaused);
        }

        /// <summary>
        /// A9C is probed on the first call only: true selects CaptureBased, false selects
        /// IUIABased, and the cached value is returned from then on.
        /// </summary>
        private static WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType DetectAutoMoveAlgorithm()
        {
            if (!cachedAutoMoveAlgorithm.HasValue)
            {
                if (H9R.CaptureBasedMover.A9C())
                {
                    cachedAutoMoveAlgorithm = WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType.CaptureBased;
                }
                else
                {
                    cachedAutoMoveAlgorithm = WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType.IUIABased;
                }
            }

            return cachedAutoMoveAlgorithm.Value;
        }
 

        /// <summary>
        /// Returns early when bm6() is true or a manager already exists, so ScheduleAnchorRecreate
        /// must dispose and null the old manager first. A UserDefined setting is resolved through
        /// detection, and any value not named in the switch falls to the capture-based mover.
        /// </summary>
        public static void CreateAnchorManager()
        {
            if (AppHost.AppContext.bm6())
            {
                return;
            }

            if (GetAnchorManager() != null)
            {
                return;
            }

            var pickAlgorithm = WindowTop.Settings.hff().Features.Anchor.AutoMoveAlgorithm;
            if (pickAlgorithm == WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType.UserDefined)
            {
                pickAlgorithm = GetAutoMoveAlgorithm();
            }

            switch (pickAlgorithm)
            {
                case WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType.IUIABased:
                    anchorManager = new Cbp.UiaBasedMover();
                    break;

                case WindowTop.Settings.AnchorSettings.ClickBehavior.AutoMoveAlgorithmType.CaptureBased:
                default:
                    anchorManager = new H9R.CaptureBasedMover();
                    break;
            }
        }

        /// <summary>
        /// Restarts the stopwatch and evaluates game mode right away, so the first check does not
        /// wait five seconds, then broadcasts the change.
        /// </summary>
        public static void EnableGameModeCheck()
        {
            logger.j5x("OnGameModeCheckEnabled()");
            gameModeStopwatch = Stopwatch.StartNew();
            UpdateGameModeState();
            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(GameModeCheckEnabledMessage));
        }

        /// <summary>
        /// Forces gameModeActive to false and reloads hotkeys with true under the lock, whatever
        /// the earlier state was, then broadcasts.
        /// </summary>
        public static void DisableGameModeCheck()
        {
            logger.j5x("OnGameModeCheckDisabled()");
            gameModeStopwatch.Stop();

            lock (AppHost.AppContext.cm4())
            {
                gameModeActive = false;
                HotKeys.HotKeyManager.LoadHotKeys(true);
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(GameModeCheckDisabledMessage));
        }

        /// <summary>
        /// Releases every item and hides the toolbar through T2D when M25() is true.
        /// </summary>
        public static void ResetWindowState()
        {
            ReleaseAllWindows();
            if (GetToolbar().M25())
            {
                GetToolbar().T2D();
            }
        }

        public static void EmptyHandler()
        {
        }

        /// <summary>
        /// Every item gets cG0(true) and the list is emptied; unlike PruneWindows, nothing goes
        /// into the unlisted cache, so every later item is built from scratch.
        /// </summary>
        public static void ReleaseAllWindows()
        {
            if (Windows == null)
            {
                return;
            }

            lock (AppHost.AppContext.cm4())
            {
                foreach (var Window in Windows)
                {
                    Window.cG0(true);
                }

                Windows.Clear();
            }
        }

        public static void SortWindowsIfNeeded()
        {
            if (IsSorted())
            {
                return;
            }

            SortWindows();
        }

        /// <summary>
        /// Sorts ascending by w8v(), the value ScanWindows stores with w8O(zOrder). Items found at
        /// z-order positions 7, 2 and 4 end up in the order 2, 4, 7. List.Sort is not stable, so
        /// items with equal keys may swap.
        /// </summary>
        public static void SortWindows()
        {
            Windows.Sort((item1, item2) => item1.w8v().CompareTo(item2.w8v()));
            isSorted = true;
        }

        /// <summary>
        /// The three tests short-circuit from left to right: the cloak test runs only when ymnM
        /// passes, and the filter only when the window is not cloaked.
        /// </summary>
        public static bool IsWindowManaged(IntPtr a)
        {
            return
                NativeApi.NativeMethods.ymnM(a)
                && WindowHelpers.WindowUtilities.IsCloaked(a) == false
                && GetWindowFilter()
                   .qm1p(a);
        }

        /// <summary>
        /// Optionally prunes, then scans with IsWindowManaged filtering; any reported change clears
        /// isSorted, so the next UpdateAnchorPositions sorts again.
        /// </summary>
        public static void RefreshWindowList(bool bRefreshWindowList = true)
        {
            lock (AppHost.AppContext.cm4())
            {
                if (bRefreshWindowList)
                {
                    PruneWindows();
                }

                var calculatedWindowsAsList = Windows;
                var bItemListChanged = ScanWindows(ref calculatedWindowsAsList, true, true, true, onNewWindowAdded);

                if (bItemListChanged)
                {
                    isSorted = false;
                }
            }
        }

        /// <summary>
        /// The index advances only when the current item is kept. For example, with items A, B and
        /// C where B is invalid, B is removed at index 1, C moves into index 1, and that index is
        /// checked again.
        /// </summary>
        public static void PruneWindows()
        {
            var bItemListChanged = false;

            for (var index = 0; index < Windows.Count;)
            {
                var w = Windows[index];
                // An item stays only if HasOwner is true for its handle, it passes the game-mode
                // test, and it is either tTF() or still passes IsWindowManaged. During game mode
                // only tTF() items survive.
                var validWindow =
                    WindowHelpers.WindowUtilities.HasOwner(w.s8t())
                    && (IsGameModeActive() == false
                        || w.tTF()
                       );
                validWindow = validWindow && (w.tTF() || IsWindowManaged(w.s8t()));

                if (validWindow == false)
                {
                    // When HasOwner is still true, the item is cached in unlistedWindows and
                    // released with cG0(false), so a later scan can restore it; otherwise it is
                    // dropped from the cache and released with cG0(true).
                    if (WindowHelpers.WindowUtilities.HasOwner(w.s8t()))
                    {
                        logger.Info("Unlisting WindowItem " + w.yCG());
                        if (unlistedWindows.ContainsKey(w.s8t()) == false)
                        {
                            unlistedWindows.Add(w.s8t(), w);
                        }
                        // A change is counted for the broadcast only when imP() is true and the
                        // item's B8Y() is false; other removals send nothing.
                        if (AppHost.AppContext.imP() && !w.B8Y())
                        {
                            bItemListChanged = true;
                        }

                        w.cG0(false);
                    }
                    else
                    {
                        logger.Info("Removing WindowItem " + w.yCG());
                        if (unlistedWindows.ContainsKey(w.s8t()))
                        {
                            unlistedWindows.Remove(w.s8t());
                        }
                        if (AppHost.AppContext.imP() && !w.B8Y())
                        {
                            bItemListChanged = true;
                        }

                        w.cG0(true);
                    }

                    Windows.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }

            // At most one WindowListChangedMessage is sent per prune, however many items were
            // removed.
            if (bItemListChanged)
            {
                AppHost.AppContext.ems().Nm3E(new NativeHandles.NativeHandleInfo(WindowListChangedMessage), false);
            }
        }

        /// <summary>
        /// Walks top-level handles from Dmnk(IntPtr.Zero) onwards through emn3 until it returns
        /// zero. It filters out unwanted windows, refreshes the z-order of known items and appends
        /// new ones. It returns true if any item was added or changed position, and always false
        /// during game mode.
        /// </summary>
        public static bool ScanWindows(ref List<WindowTargets.AnchorWindowItem> windowsInZOrder, bool bIncludeMinimizedOnes = true,
                               bool bOnlyGivenWindowsOnVirtualDesktop = true,
                               bool bOnlyAddNewWindows = true,
                               Action<WindowTargets.AnchorWindowItem> onNewWindowAdded = null)
        {
            if (IsGameModeActive())
            {
                return false;
            }

            var bItemListChanged = false;

            var hwnd = NativeApi.NativeMethods.Dmnk(IntPtr.Zero);

            var zOrder = 0;
            // zOrder also increments for skipped handles, so recorded positions have gaps: if the
            // first two handles are filtered out, the first kept window gets 2.
            for (; hwnd != IntPtr.Zero; hwnd = NativeApi.NativeMethods.emn3(hwnd, 2u), zOrder++)
            {
                if (bOnlyGivenWindowsOnVirtualDesktop && IsWindowManaged(hwnd) == false)
                {
                    continue;
                }

                // The toolbar's own windows are never listed.
                if (hwnd == GetToolbarWindow().C4P()
                    || hwnd == GetToolbar().o0n()
                )
                {
                    continue;
                }

                // sClassName holds GetWindowTitle's result and sTextType holds GetClassName's;
                // both are passed on so that CreateWindowItem does not query them again.
                var sClassName = WindowHelpers.WindowUtilities.GetWindowTitle(hwnd);

                string sTextType = null;

                // Shrink-icon windows skip the title, class and style filters, so they reach
                // CreateWindowItem even when frameless.
                if (sClassName != ShrinkWindowTitle)
                {
                    switch (sClassName)
                    {
                        case "":
                        case "Program Manager":
                        case "WINDOWTOP_TRAY_CONTEXT_MENU":
                        case "WINDOWTOP_TOAST_WINDOW":
                        case "WINDOWTOP_TOOLBAR_MENU":
                        case "WINDOWTOP_WIDGET_ADS_WINDOW":
                            continue;
                    }

                    // A null class name skips the class filter and the window moves on to the
                    // style test.
                    sTextType = WindowHelpers.WindowUtilities.GetClassName(hwnd);
                    if (sTextType != null)
                    {
                        switch (sTextType)
                        {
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
                        }
                    }

                    // to screen out some bad windows
                    var style = NativeApi.NativeMethods.Imnd(hwnd, GwlStyle);
                    // A window whose style has none of these five bits, such as one with only
                    // WsPopup set, is skipped; a single bit such as WsCaption is enough to keep
                    // it.
                    if ((style & WsBorder) == 0
                        && (style & WsCaption) == 0
                        && (style & WsThickFrame) == 0
                        && (style & WsSysMenu) == 0
                        && (style & WsMaximizeBox) == 0)
                    {
                        continue;
                    }
                }

                // A known item is never re-created; only its stored z-order is updated, and a
                // different value counts as a change.
                var foundWindow =
                    windowsInZOrder.Find(x => x.s8t() == hwnd);

                if (foundWindow != null)
                {
                    if (zOrder != foundWindow.w8v())
                    {
                        foundWindow.w8O(zOrder);
                        bItemListChanged = true;
                    }

                    continue;
                }

                // CreateWindowItem returns null for windows it rejects, and such handles are
                // skipped without counting as a change.
                var newWindow = CreateWindowItem(ref windowsInZOrder, hwnd, sClassName, sTextType,
                                    bIncludeMinimizedOnes);
                if (newWindow == null)
                {
                    continue;
                }

                // The z-order is stored before the item is appended, so SortWindows can order it
                // correctly.
                newWindow.w8O(zOrder);

                windowsInZOrder.Add(newWindow);

                // YGa is called on new items only when bOnlyAddNewWindows is true, which every
                // call here passes.
                if (bOnlyAddNewWindows)
                {
                    newWindow.YGa();
                }

                bItemListChanged = true;

                // only for real new windows
                if (onNewWindowAdded != null
                    && !newWindow.B8Y())
                {
                    onNewWindowAdded?.Invoke(newWindow);
                }
            }

            return bItemListChanged;
        }

        /// <summary>
        /// Builds an item for a handle or returns null. A cached unlisted item is returned as it
        /// is. A shrink-icon window becomes an item linked to its parent, and any other window must
        /// pass the opacity, transparency and exclusion checks. Title and class name are looked up
        /// when the caller passes null.
        /// </summary>
        public static WindowTargets.AnchorWindowItem CreateWindowItem(ref List<WindowTargets.AnchorWindowItem> windowsInZOrder, IntPtr hwnd,
                              string sClassName = null,
                              string sTextType = null, bool bIncludeMinimizedOnes = true)
        {
            if (sClassName == null)
            {
                sClassName = WindowHelpers.WindowUtilities.GetWindowTitle(hwnd);
            }

            if (sTextType == null)
            {
                sTextType = WindowHelpers.WindowUtilities.GetClassName(hwnd);
            }

            WindowTargets.AnchorWindowItem w;
            // Only handles not in the unlisted cache get a process lookup and the filters below.
            if (unlistedWindows.ContainsKey(hwnd) == false)
            {
                // Without a cached process entry for the handle, no item is built.
                ProcessItems2.ProcessItem windowProcessInfo = ProcessCache.ProcessItemCache.GetItemByHandle(hwnd);
                if (windowProcessInfo == null)
                {
                    return null;
                }

                if (sClassName == ShrinkWindowTitle)
                {
                    // this is a new shrink icon, find out parent window item
                    WindowTargets.AnchorWindowItem parentWindow = null;
                    // The parent is looked up only when the process is elevated, by matching each
                    // item's kik().OuL()?.GetWindowHandle() with this handle. The foreach keeps
                    // the last match, and when none matches the icon is rejected. For non-elevated
                    // processes the item is built with a null parent.
                    if (windowProcessInfo.IsElevated())
                    {
                        foreach (var windowItem in windowsInZOrder.Where(windowItem =>
                               {
                                   var shrinkController = windowItem.kik();
                                   if (shrinkController == null)
                                   {
                                       return false;
                                   }

                                   var shrinkBox = shrinkController.OuL();
                                   var shrinkModeWindow = shrinkBox?.GetWindowHandle();


                                   return shrinkModeWindow == hwnd;
                               }))
                        {
                            parentWindow = windowItem;
                        }

                        if (parentWindow == null)
                        {
                            logger.S50("Can't find the parent window of this shrink box", false);
                            return null;
                        }
                    }

                    try
                    {
                        // The shrink-icon item is built with -1 and false in the last two
                        // arguments. A constructor exception is logged and turns into a null
                        // result, so ScanWindows simply skips the handle.
                        w = new WindowTargets.AnchorWindowItem(hwnd, windowProcessInfo, sTextType,
                                        parentWindow, -1, false);
                    }
                    catch (Exception e)
                    {
                        logger.S50(string.Format(
                                    "Failed to create WindowItem instance, exception: {0}", e),
                                false);
                        return null;
                    }
                }
                else
                {
                    // shrinkProp is the opacity value read from the window and is passed into the
                    // item; parentIcon records whether the PROP_WINDOWTOP_SHRINK_ENABLED property
                    // is present.
                    var shrinkProp = WindowHelpers.WindowUtilities.GetWindowOpacity(hwnd);
                    var parentIcon = NativeApi.NativeMethods.WmmM(hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED") != IntPtr.Zero;
                    // Without that property, a window with opacity 0 or the WsExTransparent
                    // extended bit is rejected; with the property, both checks are skipped.
                    if (!parentIcon)
                    {
                        if (shrinkProp == 0)
                        {
                            return null;
                        }

                        if ((WindowHelpers.WindowUtilities.GetExtendedStyle(hwnd) & WsExTransparent) != 0)
                        {
                            return null;
                        }
                    }

                    // The process-name exclusion is applied only when bIncludeMinimizedOnes is
                    // true; windowProcessInfo cannot be null here because that case already
                    // returned.
                    if (bIncludeMinimizedOnes
                        && windowProcessInfo != null
                        && WindowTop.Settings.hff()
                           .Exclusions.DHx(windowProcessInfo.GetProcessName()))
                    {
                        return null;
                    }

                    try
                    {
                        w = new WindowTargets.AnchorWindowItem(hwnd, windowProcessInfo, sTextType, null,
                                        shrinkProp, parentIcon);
                    }
                    catch (Exception e)
                    {
                        logger.S50(string.Format(
                                    "Failed to create WindowItem instance, exception: {0}", e),
                                false);
                        return null;
                    }
                }
                logger.Info("Adding new WindowItem \"{0}\"", sClassName);
            }
            else
            {
                // The entry is removed as it is handed out, so a cached instance is restored only
                // once.
                w = unlistedWindows[hwnd];
                unlistedWindows.Remove(hwnd);
                logger.Info("Adding unlisted WindowItem \"{0}\"", sClassName);
            }
            return w;
        }

        /// <summary>
        /// Registers a window class named TaskListThumbnailWnd with the held procedure delegate and
        /// creates one hidden window of that class. It does nothing after a failed registration or
        /// once the window exists.
        /// </summary>
        private static void EnsureFakeThumbnailWindow()
        {
            if (thumbnailClassFailed)
            {
                return;
            }

            if (fakeThumbnailWindow == IntPtr.Zero)
            {
                thumbnailWndProc = new NativeApi.NativeMethods.WindowProcDelegate(NativeApi.NativeMethods.LmmY);
                NativeApi.NativeMethods.WindowClassInfo wndClass;
                wndClass = default(NativeApi.NativeMethods.WindowClassInfo);
                // The size field is filled from Marshal.SizeOf of the same structure, which
                // registration reads to learn the structure's layout.
                wndClass.umEU = Marshal.SizeOf(typeof(NativeApi.NativeMethods.WindowClassInfo));
                wndClass.EmES =
                    Marshal.GetFunctionPointerForDelegate<NativeApi.NativeMethods.WindowProcDelegate>(thumbnailWndProc);
                // The instance handle from Emmu(IntPtr.Zero) is stored in the class data and
                // reused for window creation, so the class and the window belong to the same
                // module.
                wndClass.cmEQ = NativeApi.NativeMethods.Emmu(IntPtr.Zero);
                wndClass.OmEu = "TaskListThumbnailWnd";
                // A zero result from jmmR is treated as failure and sets thumbnailClassFailed.
                if (NativeApi.NativeMethods.jmmR(ref wndClass) == 0)
                {
                    logger.S50("Failed to register class for fake TaskListThumbnailWnd", false);
                    thumbnailClassFailed = true;
                    return;
                }

                // The window is created at (-9999, -9999) with zero width and height, with the
                // tool-window extended style and the popup style, and no parent or menu.
                fakeThumbnailWindow = NativeApi.NativeMethods.FmmB(WsExToolWindow, "TaskListThumbnailWnd",
                                         "TaskListThumbnailWnd_Fake", WsPopup, -9999,
                                         -9999, 0, 0, IntPtr.Zero, IntPtr.Zero,
                                         wndClass.cmEQ, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Posts FakeThumbnailMessage with zero parameters through Nmmc; when the window could not
        /// be made, the call returns silently.
        /// </summary>
        public static void PostFakeThumbnailMessage()
        {
            EnsureFakeThumbnailWindow();

            if (fakeThumbnailWindow == IntPtr.Zero)
            {
                return;
            }

            NativeApi.NativeMethods.Nmmc(FakeThumbnailMessage, fakeThumbnailWindow, 0, 0);
        }

        /// <summary>
        /// Runs on every ProcessPeriodicUpdates pass. It works out whether the cursor is on the
        /// toolbar, on the shrink box, in a window's title band or in its shrink band, updates each
        /// item, then shows, hides or times the toolbar window. Toolbar work is queued to the UI
        /// thread instead of being done here.
        /// </summary>
        public static void UpdateWindowStates()
        {
            var bForceGlassMode = false;

            // Any change in fmau or wmac since the last call sets bForceGlassMode, which allows
            // oCy to be called further down.
            if (CursorTracker.GetNativeState().fmau != lastCursorPosition.fmau
                || CursorTracker.GetNativeState().wmac != lastCursorPosition.wmac)
            {
                lastCursorPosition = CursorTracker.GetNativeState();
                bForceGlassMode = true;
            }

            var bIsToolBarHovered = false;
            var isMouseHoveringShrinkBox = false;
            var bMouseCursorOnEitherToolBarOrShrinkBox = false;

            // While the toolbar is shown, J01() marks it as hovered, and QKO is queued if the
            // toolbar window is also shown.
            if (GetToolbar().M25())
            {
                if (GetToolbar().J01())
                {
                    bIsToolBarHovered = true;
                    if (GetToolbarWindow().D4u())
                    {
                        UiThread.UiDispatcher.RunInUiThread2(GetToolbarWindow().QKO, false, 1000,
                                                             DispatcherPriority.ApplicationIdle, null);
                    }
                }

                // Hovering the handle GetToolbar().o0n() also counts as toolbar hover;
                // isMouseHoveringShrinkBox is kept separately for the timing logic at the end.
                isMouseHoveringShrinkBox = CursorTracker.GetHandle() == GetToolbar().o0n();
                if (isMouseHoveringShrinkBox == true)
                {
                    bIsToolBarHovered = true;
                }
            }

            // When the toolbar window is shown and y4X() is false, the per-item hover tests below
            // are skipped, just as they are when the toolbar is hovered.
            if (GetToolbarWindow().D4u()
                && GetToolbarWindow().y4X() == false)
            {
                bMouseCursorOnEitherToolBarOrShrinkBox = true;
            }

            // Read once before the loop, so every item sees the same flag within one pass.
            var bTimeToDoSomething = periodicStopwatch.Elapsed.TotalMilliseconds >= 2500;

            lock (AppHost.AppContext.cm4())
            {
                foreach (var wi in Windows)
                {
                    // While imP() is true, items whose B8Y() is false are skipped entirely,
                    // including the fCz and iCO calls.
                    if (wi.B8Y() == false && AppHost.AppContext.imP())
                    {
                        continue;
                    }

                    // Hover tests apply only to items where both tTF() and cTd() are false; UGx is
                    // called on those before anything else.
                    if (!wi.tTF() && !wi.cTd())
                    {
                        wi.UGx();
                        if (bIsToolBarHovered == false
                            && bMouseCursorOnEitherToolBarOrShrinkBox == false)
                        {
                            // For example, with F8G()=100 and o8p()=600, a wmac of 120 is inside
                            // and 750 is outside; fmau is tested the same way against f8j() and
                            // g8i().
                            var isMouseOnItem = CursorTracker.GetNativeState().wmac >= wi.F8G()
                                                && CursorTracker.GetNativeState().wmac <= wi.F8G() + wi.o8p()
                                                && CursorTracker.GetNativeState().fmau >= wi.f8j()
                                                && CursorTracker.GetNativeState().fmau <= wi.f8j() + wi.g8i()
                                ;

                            if (isMouseOnItem)
                            {
                                bool? isMouseOverTargetWindow = null;
                                if (toolbarEnabled)
                                {
                                    // The title-bar band is used when ShowOnMinimizeHover is off
                                    // or the item's KTZ() or g8Z() is true. Otherwise the UTW()
                                    // band is tried first, and the code falls back to the title
                                    // band when the cursor is outside that band, over another
                                    // handle, or xT3() stays false.
                                    var useTitleBarArea = !WindowTop.Settings.hff().ToolBar.ShowOnMinimizeHover
                                                          || wi.KTZ()
                                                          || wi.g8Z();
                                    if (!useTitleBarArea)
                                    {
                                        if (CursorTracker.GetNativeState().wmac <= wi.F8G() + wi.UTW())
                                        {
                                            isMouseOverTargetWindow =
                                                CursorTracker.GetHandle() == wi.s8t();
                                            if (isMouseOverTargetWindow == true)
                                            {
                                                // oCy gets the handle that Gmnu finds at the cursor,
                                                // but only when xT3() is false and the cursor has
                                                // moved; a still cursor does not repeat the lookup.
                                                if (wi.xT3() == false
                                                    && bForceGlassMode)
                                                {
                                                    var realHandler =
                                                        NativeApi.NativeMethods.Gmnu(CursorTracker.GetNativeState());
                                                    wi.oCy(realHandler);
                                                }

                                                if (wi.xT3() == false)
                                                {
                                                    useTitleBarArea = true;
                                                }
                                            }
                                            else
                                            {
                                                useTitleBarArea = true;
                                            }
                                        }
                                        else
                                        {
                                            useTitleBarArea = true;
                                        }
                                    }

                                    if (useTitleBarArea)
                                    {
                                        // With F8G()=100 and O2y()=30, a wmac up to 130 is inside
                                        // the band. The handle check runs lazily and is skipped
                                        // when KTZ() is true.
                                        if (CursorTracker.GetNativeState().wmac <= wi.F8G() + GetToolbar().O2y()
                                            && (wi.KTZ() || (isMouseOverTargetWindow ?? (isMouseOverTargetWindow = CursorTracker.GetHandle() == wi.s8t())) == true)
                                           )
                                        {
                                            currentWindow = wi;

                                            // The toolbar is bound to the item with l2p, then k2C
                                            // runs, and x2j runs only if it is not already shown;
                                            // all of this is queued to the UI thread.
                                            UiThread.UiDispatcher.RunInUiThread2(() =>
                                                       {
                                                           GetToolbar().l2p(wi);
                                                           GetToolbar().k2C();

                                                           if (GetToolbar().M25() == false)
                                                           {
                                                               GetToolbar().x2j();
                                                           }
                                                       }, false, 1000, DispatcherPriority.ApplicationIdle, null);

                                            bIsToolBarHovered = true;
                                        }
                                    }
                                    else if (CursorTracker.GetNativeState().wmac <= wi.F8G() + wi.UTW())
                                    {
                                        isMouseOverTargetWindow = CursorTracker.GetHandle() == wi.s8t();
                                        if (isMouseOverTargetWindow == true && wi.aGR())
                                        {
                                            currentWindow = wi;

                                            if (shrinkHoverStopwatch.IsRunning == false)
                                            {
                                                shrinkHoverStopwatch.Restart();
                                            }

                                            bMouseCursorOnEitherToolBarOrShrinkBox = true;
                                        }
                                    }
                                }

                                // qGN receives the hover result when both PTi() and QT9() are
                                // true, using the stored handle comparison or computing it now if
                                // no earlier branch did.
                                if (wi.PTi() && wi.QT9())
                                {
                                    wi.qGN((isMouseOverTargetWindow ?? (isMouseOverTargetWindow = CursorTracker.GetHandle() == wi.s8t())) == true);
                                }
                            }
                            else
                            {
                                // When the cursor is outside the item, qGN(false) clears the hover
                                // state for items that use it.
                                if (wi.PTi() && wi.QT9())
                                {
                                    wi.qGN(false);
                                }
                            }
                        }
                    }

                    // fCz runs for every item that was not skipped, on every pass, whatever the
                    // hover outcome.
                    wi.fCz();
                    if (bTimeToDoSomething)
                    {
                        wi.iCO();
                    }
                }
            }

            // The stopwatch restarts only after the loop, so every item received iCO in this pass.
            if (bTimeToDoSomething)
            {
                periodicStopwatch.Restart();
            }
            if (bIsToolBarHovered)
            {
                // Toolbar hover that is not on the shrink box, or that J01() reports, resets the
                // hover flag and leaves the toolbar as it is.
                if (isMouseHoveringShrinkBox == false || GetToolbar().J01())
                {
                    toolbarHoverStarted = false;
                    return;
                }

                // The stopwatch restarts only when this hover begins, so the delay is measured
                // from the first pass on the shrink box.
                if (toolbarHoverStarted == false)
                {
                    toolbarHoverStopwatch.Restart();
                    toolbarHoverStarted = true;
                }

                // After HoverTime milliseconds, the toolbar window is shown when it is hidden or
                // bound to a different item than currentWindow.
                if (toolbarHoverStopwatch.Elapsed.TotalMilliseconds >= WindowTop.Settings.hff().ToolBar.HoverTime
                    && (GetToolbarWindow().D4u() == false
                        || GetToolbarWindow().O4B() != GetCurrentWindow()))
                {
                    UiThread.UiDispatcher.RunInUiThread2(() =>
                               {
                                   if (GetToolbarWindow().O4B() != GetCurrentWindow())
                                   {
                                       GetToolbarWindow().k4R(GetCurrentWindow());
                                   }

                                   // The toolbar window gets L46(true). C4l and B4D receive f29()
                                   // and f29()+V2g(); u48 and A4N receive b2O() and b2O()+O2y().
                                   // For example, f29()=200 and V2g()=300 give 200 and 500.
                                   GetToolbarWindow().L46(true);
                                   GetToolbarWindow().C4l(GetToolbar().f29());
                                   GetToolbarWindow().B4D(GetToolbar().f29() + GetToolbar().V2g());
                                   GetToolbarWindow().u48(GetToolbar().b2O());
                                   GetToolbarWindow().A4N(GetToolbar().b2O() + GetToolbar().O2y());

                                   GetToolbarWindow().HKv();
                               }, false, 1000, DispatcherPriority.ApplicationIdle, null);
                }
            }

            else if (bMouseCursorOnEitherToolBarOrShrinkBox)
            {
                // don't show the toolbar for shrink icon until for xxx ms
                if (shrinkHoverStopwatch.IsRunning)
                {
                    // Shows the toolbar window for the shrink band once HoverTime has passed and
                    // it is hidden; stopping the stopwatch first prevents a second queue on the
                    // next pass.
                    if (shrinkHoverStopwatch.Elapsed.TotalMilliseconds >= WindowTop.Settings.hff().ToolBar.HoverTime && shrinkHoverStopwatch.IsRunning == true &&
                        GetToolbarWindow().D4u() == false)
                    {
                        if (shrinkHoverStopwatch.Elapsed.TotalMilliseconds >= WindowTop.Settings.hff().ToolBar.HoverTime)
                        {
                            shrinkHoverStopwatch.Stop();

                            UiThread.UiDispatcher.RunInUiThread2(() =>
                                       {
                                           if (GetToolbarWindow().O4B() != GetCurrentWindow())
                                           {
                                               GetToolbarWindow().k4R(GetCurrentWindow());
                                           }

                                           GetToolbarWindow().L46(false);
                                           // Both horizontal arguments take the cursor's fmau. The
                                           // vertical arguments run from F8G() to F8G()+UTW()+4,
                                           // so F8G()=100 and UTW()=30 give 100 to 134.
                                           var cursorLeft = CursorTracker.GetNativeState().fmau;
                                           GetToolbarWindow().B4D(cursorLeft);
                                           GetToolbarWindow().C4l(cursorLeft);
                                           GetToolbarWindow().u48(GetCurrentWindow().F8G());
                                           GetToolbarWindow().A4N(GetCurrentWindow().F8G() + GetCurrentWindow().UTW() + 4);

                                           GetToolbarWindow().HKv();
                                       }, false, 1000, DispatcherPriority.ApplicationIdle, null);
                        }
                    }
                }
            }
            else
            {
                // With no hover at all, the flag is reset, T2D is queued only if the toolbar is
                // shown, l2p(null) unbinds it at once, and a running shrink stopwatch is stopped.
                toolbarHoverStarted = false;
                if (GetToolbar().M25())
                {
                    UiThread.UiDispatcher.RunInUiThread2(GetToolbar().T2D, false, 1000,
                                                         DispatcherPriority.ApplicationIdle, null);
                    GetToolbar().l2p(null);
                }

                if (shrinkHoverStopwatch.IsRunning)
                {
                    shrinkHoverStopwatch.Stop();
                }
            }
        }

        /// <summary>
        /// Clears the flag under the lock, optionally writes it to settings and notifies, then
        /// broadcasts ToolbarDisabledMessage and stops the listener when imP() is true, or the
        /// client when bm6() is true.
        /// </summary>
        public static void DisableToolbar(bool bChangeConfig, bool bShowNotification = true)
        {
            lock (AppHost.AppContext.cm4())
            {
                toolbarEnabled = false;
                if (bChangeConfig)
                {
                    WindowTop.Settings.hff().ToolBar.Enabled = toolbarEnabled;
                }

                if (bShowNotification)
                {
                    AppHost.AppContext.KmA()
                       .yA6(NotificationType.Information,
                               Tx.T("Toolbar disabled"), Tx.T("The toolbar will no longer show when moving the mouse to the title bar of windows"));
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(ToolbarDisabledMessage));

            if (AppHost.AppContext.imP())
            {
                StopAdminHelperListener();
            }
            else if (AppHost.AppContext.bm6())
            {
                StopAdminHelperClient();
            }
        }

        /// <summary>
        /// The mirror of DisableToolbar: it sets the flag, broadcasts ToolbarEnabledMessage, and
        /// starts the listener when imP() is true or the client when bm6() is true.
        /// </summary>
        public static void EnableToolbar(bool bChangeConfig, bool bShowNotification = true)
        {
            lock (AppHost.AppContext.cm4())
            {
                toolbarEnabled = true;
                if (bChangeConfig)
                {
                    WindowTop.Settings.hff().ToolBar.Enabled = toolbarEnabled;
                }

                if (bShowNotification)
                {
                    AppHost.AppContext.KmA()
                       .yA6(NotificationType.Information,
                               Tx.T("Toolbar enabled"), Tx.T("The toolbar will now show when moving the mouse to the title bar of windows"));
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(ToolbarEnabledMessage));

            if (AppHost.AppContext.imP())
            {
                StartAdminHelperListener();
            }
            else if (AppHost.AppContext.bm6())
            {
                StartAdminHelperClient();
            }
        }

        /// <summary>
        /// The nested lock in the called method is re-entered by the same thread, so it does not
        /// block. Passing false twice leaves the saved setting unchanged and shows no notification.
        /// </summary>
        public static void ToggleToolbar()
        {
            lock (AppHost.AppContext.cm4())
            {
                if (toolbarEnabled)
                {
                    DisableToolbar(false, false);
                }
                else
                {
                    EnableToolbar(false, false);
                }
            }
        }

        /// <summary>
        /// A linear search that returns -1 when no item's s8t() matches the handle.
        /// </summary>
        public static int FindWindowIndex(IntPtr windowHandler)
        {
            for (var index = 0; index < Windows.Count; index++)
            {
                var window = Windows[index];
                if (window.s8t() == windowHandler)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns null when no item matches; it takes no lock itself, so callers such as
        /// GetWindowAtCursor hold it.
        /// </summary>
        public static WindowTargets.AnchorWindowItem FindWindowByHandle(IntPtr hWnd)
        {
            return Windows.FirstOrDefault(windowItem => windowItem.s8t() == hWnd);
        }

        /// <summary>
        /// Prefers the item under the cursor handle, but only if its wiH() is non-null; otherwise
        /// it looks up the handle returned by Rmm1. A tTF() item whose kik().auI() is true is
        /// redirected to the item for its OuL() window, which may be null if that handle is not
        /// listed.
        /// </summary>
        public static WindowTargets.AnchorWindowItem GetWindowAtCursor()
        {
            lock (AppHost.AppContext.cm4())
            {
                if (CursorTracker.GetHandle() != IntPtr.Zero)
                {
                    var item = FindWindowByHandle(CursorTracker.GetHandle());
                    if (item?.wiH() != null)
                    {
                        return item;
                    }
                }

                var windowItem = FindWindowByHandle(NativeApi.NativeMethods.Rmm1());

                if (windowItem == null)
                {
                    return null;
                }

                if (windowItem.tTF()
                    && windowItem.kik()
                                 .auI()
                    && windowItem.kik()
                                 .OuL() != null)
                {
                    windowItem = FindWindowByHandle(windowItem.kik()
                                               .OuL()
                                               .GetWindowHandle());
                }

                return windowItem;
            }
        }

        /// <summary>
        /// Returns the first item whose s8t() equals the cursor tracker's handle, or null when
        /// there is none.
        /// </summary>
        public static WindowTargets.AnchorWindowItem GetActiveWindowItem()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (CursorTracker.GetHandle() == windowItem.s8t())
                    {
                        return windowItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// BlackList releases and removes every item whose h8u() equals an exclusion entry,
        /// checking each entry against the whole list. WhiteList releases all items. Any other mode
        /// changes nothing locally. All three modes broadcast ExclusionModeChangedMessage.
        /// </summary>
        public static void ApplyExclusionMode()
        {
            lock (AppHost.AppContext.cm4())
            {
                switch (WindowTop.Settings.hff()
                           .Exclusions.ExclusionMode)
                {
                    case WindowTop.Settings.nHU.ExclusionModeType.BlackList:
                    {
                        foreach (var item in WindowTop.Settings.hff()
                                                      .Exclusions.Items)
                        {
                            for (var index = 0; index < Windows.Count;)
                            {
                                if (item == Windows[index]
                                            .h8u())
                                {
                                    Windows[index]
                                        .cG0(true);
                                    Windows.RemoveAt(index);
                                }
                                else
                                {
                                    index++;
                                }
                            }
                        }

                        break;
                    }
                    case WindowTop.Settings.nHU.ExclusionModeType.WhiteList:
                    {
                        ReleaseAllWindows();
                        break;
                    }
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(ExclusionModeChangedMessage));
        }

        /// <summary>
        /// The HighLight setting is read for each item: SGD is called when it is on, MGC when it is
        /// off.
        /// </summary>
        public static void UpdateWindowHighlights()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (WindowTop.Settings.hff()
                        .Features.SetTop.HighLight)
                    {
                        windowItem.SGD();
                    }
                    else
                    {
                        windowItem.MGC();
                    }
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(HighlightChangedMessage));
        }

        /// <summary>
        /// Reading entries by key inside the foreach does not modify the dictionary, so the
        /// enumeration stays valid; the broadcast is sent even when there are no entries.
        /// </summary>
        public static void ApplyOpacityLevels()
        {
            if (GetOpacityEffects() != null
                && GetOpacityEffects()
                   .Count > 0)
            {
                foreach (var pair in GetOpacityEffects())
                {
                    GetOpacityEffects()[pair.Key]
                        .Drq(WindowTop.Settings.hff()
                                      .Features.OpacityMode.OpacityLevel);
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(OpacityLevelChangedMessage));
        }

        public static Dictionary<string, WindowTargets.AnchorWindowItem.OpacityEffect> GetOpacityEffects()
        {
            return opacityEffects;
        }

        /// <summary>
        /// Sorts if needed so that list positions follow z-order, then gives each item its index
        /// through sTn where h8z() differs, and calls eG1 on changed items without wiH(). qC5 runs
        /// on every item and adds to the overlap count.
        /// </summary>
        public static void UpdateAnchorPositions()
        {
            lock (AppHost.AppContext.cm4())
            {
                SortWindowsIfNeeded();

                var overlapingCount = 0;
                for (var index = 0; index < Windows.Count; index++)
                {
                    var windowItem = Windows[index];
                    if (windowItem.h8z() != index)
                    {
                        windowItem.sTn(index);

                        if (windowItem.wiH() == null)
                        {
                            windowItem.eG1();
                        }
                    }
                    
                    // RegisterAnchorItem and UnregisterAnchorItem are passed as callbacks so that
                    // the item can add or remove its anchor in ActiveAnchors.
                    windowItem.qC5(ref overlapingCount, RegisterAnchorItem, UnregisterAnchorItem);
                }

                // Dynamic opacity runs only with at least one overlap, which also keeps the
                // division in ApplyDynamicOpacity away from zero.
                if (WindowTop.Settings.hff().Features.Anchor.DynamicOpacity
                    && overlapingCount > 0)
                {
                    ApplyDynamicOpacity(overlapingCount);
                }
            }
        }

        private static void RegisterAnchorItem(AnchorItem.AnchorItemWindow item)
        {
            if (AppHost.AppContext.PmS().fmK0() == false)
                {
                    return;
                }

            // The indexer overwrites any earlier anchor stored under the same handle instead of
            // throwing.
            ActiveAnchors[item.GetWindowHandle()] = item;
        }

        private static void UnregisterAnchorItem(AnchorItem.AnchorItemWindow item)
        {
            if (AppHost.AppContext.PmS().fmK0() == false)
                {
                    return;
                }

            if (ActiveAnchors.ContainsKey(item.GetWindowHandle()))
                {
                    ActiveAnchors.Remove(item.GetWindowHandle());
                }
        }

        /// <summary>
        /// Activates the target of the anchor under the cursor when GetNativeHandle() equals
        /// GetSecondaryHandle() and the cursor's handle is a registered anchor; the activation is
        /// queued to the UI thread.
        /// </summary>
        private static void ProcessAnchorDragEvents()
        {
            if (CursorTracker.GetNativeHandle() != CursorTracker.GetSecondaryHandle() || ActiveAnchors.TryGetValue(CursorTracker.GetHandle(), out var value) == false)
            {
                return;
            }

            logger.Info("ManuallyProcessAnchorsDragEvents - Drag event detected");
            UiThread.UiDispatcher.RunInUiThread2(value.ActivateTargetWindow, true, 1000,
                                                 DispatcherPriority.ApplicationIdle, null);
        }

        /// <summary>
        /// The main pass, with its own interval for each kind of work: item updates every second,
        /// list refresh every two seconds, game-mode checks every five seconds, then the cursor
        /// reset and hover evaluation on every call.
        /// </summary>
        public static void ProcessPeriodicUpdates()
        {
            if (itemUpdateStopwatch.Elapsed.TotalSeconds >= 1f)
            {
                lock (AppHost.AppContext.cm4())
                {
                    foreach (var windowItem in Windows)
                    {
                        // When bm6() is false, only items whose B8Y() is true get wGB, uCh and
                        // pCI; when it is true, every item does.
                        if (!windowItem.B8Y() && AppHost.AppContext.bm6() == false)
                        {
                            continue;
                        }

                        windowItem.wGB();
                        windowItem.uCh();
                        windowItem.pCI();
                    }
                }

                // nuN runs once per second after the item updates, whether or not any item was
                // updated.
                ShrinkItems.ShrinkController.nuN();
                itemUpdateStopwatch.Restart();
            }

            // When bm6() is true, the list is refreshed only while the handle dictionary has
            // entries.
            if (AppHost.AppContext.bm6() == false || GetWindowsByHandle().Any())
            {
                if (listRefreshStopwatch.Elapsed.TotalSeconds >= 2.0)
                {
                    RefreshWindowList();

                    if (GetAnchorManager()
                       ?.IsDisplayed() == true)
                    {
                        GetAnchorManager()
                           .Dock();
                    }

                    // With anchors on, positions and indexes are updated together; with anchors
                    // off but entries in the handle dictionary, ReindexWindows renumbers every
                    // item.
                    if (anchorEnabled)
                    {
                        UpdateAnchorPositions();
                    }
                    else if (GetWindowsByHandle().Any())
                    {
                        ReindexWindows();
                    }

                    listRefreshStopwatch.Restart();
                }
            }

            if (WindowTop.Settings.hff().Exclusions.DisableOnGameMode)
            {
                if (gameModeStopwatch.Elapsed.TotalSeconds >= 5)
                {
                    UpdateGameModeState();
                    gameModeStopwatch.Restart();
                }
            }

            // The tracker is reset right before UpdateWindowStates so that the hover logic reads
            // fresh cursor data.
            CursorTracker.Reset();

            UpdateWindowStates();

            if (anchorEnabled && AppHost.AppContext.PmS().fmK0())
            {
                ProcessAnchorDragEvents();
            }
        }

        /// <summary>
        /// Does nothing unless IsUserBusy differs from the current state. On a change, hotkeys are
        /// always unloaded and reloaded only when leaving game mode, so they stay unloaded while
        /// game mode lasts.
        /// </summary>
        private static void UpdateGameModeState()
        {
            var isBusy = WindowHelpers.WindowUtilities.IsUserBusy();
            if (isBusy == gameModeActive)
            {
                return;
            }

            lock (AppHost.AppContext.cm4())
            {
                gameModeActive = isBusy;
                HotKeys.HotKeyManager.UnloadHotKeys();
                if (gameModeActive == false)
                {
                    HotKeys.HotKeyManager.LoadHotKeys(false);
                }
            }
        }

        /// <summary>
        /// The first qualifying item is the most opaque. With an overlap count of 4 and
        /// MinimumOpacity 0.2, the items get 4/4×0.8+0.2=1.0, then 0.8, 0.6 and 0.4. Results above
        /// 1.0 are capped at 1.0.
        /// </summary>
        private static void ApplyDynamicOpacity(int overlappingCount)
        {
            var count = 0;
            foreach (var windowItem in Windows)
            {
                // Items whose pGk() is false keep their opacity and do not advance the count.
                if (windowItem.pGk() == false)
                {
                    continue;
                }

                count++;
                var num = (overlappingCount - count + 1) / (double)overlappingCount *
                          (1.0 - WindowTop.Settings.hff()
                                          .Features.Anchor.MinimumOpacity);
                num += WindowTop.Settings.hff()
                                .Features.Anchor.MinimumOpacity;
                if (num > 1.0)
                {
                    num = 1.0;
                }

                windowItem.tiK()
                          .SetRestingOpacityAsync(num);
            }
        }

        /// <summary>
        /// Called from the host window's message hook; uG2 runs on every item through the
        /// dispatcher, under the lock.
        /// </summary>
        private static void HandleMonitorsChanged()
        {
            logger.j5x("HandleMonitorsChangedEvent()");
            UiThread.UiDispatcher.DispatchInvoke(() =>
                        {
                            lock (AppHost.AppContext.cm4())
                            {
                                foreach (var windowItem in Windows)
                                {
                                    windowItem.uG2();
                                }
                            }
                        }, true, false);
        }

        /// <summary>
        /// NGG is called only for items whose xin() is true, then IconVisibilityChangedMessage is
        /// broadcast.
        /// </summary>
        public static void ApplyIconVisibility()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.xin())
                    {
                        windowItem.NGG();
                    }
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(IconVisibilityChangedMessage));
        }

        /// <summary>
        /// Unlike RefreshWindowList, it does not prune first, and it sorts every time instead of
        /// only clearing isSorted.
        /// </summary>
        public static void RescanWindows()
        {
            lock (AppHost.AppContext.cm4())
            {
                var calculatedWindowsAsList = Windows;
                ScanWindows(ref calculatedWindowsAsList, true, true, true, onNewWindowAdded);
                SortWindows();
            }
        }

        /// <summary>
        /// YG3 runs for items that have an anchor, then anchors are turned off, tracker ownership
        /// is updated and GroupedWindows is cleared, all on the UI thread under the lock.
        /// </summary>
        public static void ScheduleAnchorDisable()
        {
            UiThread.UiDispatcher.RunOnUiThread(() =>
                        {
                            lock (AppHost.AppContext.cm4())
                            {
                                foreach (var windowItem in Windows)
                                {
                                    if (windowItem.tiK() != null)
                                    {
                                        windowItem.YG3();
                                    }
                                }

                                anchorEnabled = false;
                                UpdateCursorTrackerOwnership();
                                GroupedWindows.Clear();
                            }
                        }, true, false);
        }

        /// <summary>
        /// The anchor state is captured before disabling so that it can be restored. The manager
        /// must be disposed and nulled first, because CreateAnchorManager returns early while one
        /// exists. Re-enabling passes false, so o0B is not called again.
        /// </summary>
        public static void ScheduleAnchorRecreate()
        {
            UiThread.UiDispatcher.RunOnUiThread(() =>
                        {
                            var anchorsEnabled = IsAnchorEnabled();
                            if (anchorsEnabled)
                            {
                                ScheduleAnchorDisable();
                            }

                            GetAnchorManager()
                               ?.Dispose();
                            anchorManager = null;

                            CreateAnchorManager();

                            if (anchorsEnabled)
                            {
                                EnableAnchorsAndRefresh(false);
                            }
                        }, true, false);
        }

        /// <summary>
        /// o0B is called first unless the caller passes false; the flags and tracker ownership are
        /// then updated on the UI thread.
        /// </summary>
        public static void EnableAnchorsAndRefresh(bool bReciveWindowsPosBeforeStart = true)
        {
            if (bReciveWindowsPosBeforeStart)
            {
                H0t.AnchorSetup.o0B();
            }

            UiThread.UiDispatcher.RunOnUiThread(() =>
                        {
                            lock (AppHost.AppContext.cm4())
                            {
                                anchorPaused = false;
                                anchorEnabled = true;
                                UpdateCursorTrackerOwnership();
                            }
                        }, true, false);
        }

        /// <summary>
        /// Sets the resting opacity of every item that has an anchor back to 1.0.
        /// </summary>
        public static void ResetOpacityForAll()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.tiK()
                              ?.SetRestingOpacityAsync(1.0);
                }
            }
        }

        /// <summary>
        /// When the duplicate-title option is on, RCV is called on every item with an anchor. When
        /// it is off, the groups are dropped, and if ShowOnlyWindowIcon is set their previews are
        /// first restored with HidePreview(false).
        /// </summary>
        public static void UpdateDuplicateIconTitles()
        {
            lock (AppHost.AppContext.cm4())
            {
                if (WindowTop.Settings.hff().Features.Anchor.ShowTitleForDuplicateIcons)
                {
                    foreach (var windowItem in Windows)
                    {
                        if (windowItem.tiK() != null)
                        {
                            windowItem.RCV();
                        }
                    }
                }
                else
                {
                    if (WindowTop.Settings.hff().Features.Anchor.ShowOnlyWindowIcon)
                    {
                        foreach (var kvp in GroupedWindows)
                        {
                            foreach (var windowItem in kvp.Value)
                            {
                                windowItem?.tiK()
                                          .HidePreview(false);
                            }
                        }
                    }

                    GroupedWindows.Clear();
                }
            }
        }

        /// <summary>
        /// Items with a kik() controller get Quq when AutoPosition is on and Vuk when it is off.
        /// </summary>
        public static void UpdateShrinkPositions()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.kik() != null)
                    {
                        if (WindowTop.Settings.hff()
                            .Features.Shrink.AutoPosition)
                        {
                            windowItem.kik()
                                       .Quq();
                        }
                        else
                        {
                            windowItem.kik()
                                       .Vuk();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// RefreshMainControl is called on every item's anchor; items without one are skipped.
        /// </summary>
        public static void RefreshAnchorPositions()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.tiK()
                              ?.RefreshMainControl();
                }
            }
        }

        /// <summary>
        /// gGW runs only for items that have an anchor.
        /// </summary>
        public static void UpdateAnchorVisuals()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.tiK() != null)
                    {
                        windowItem.gGW();
                    }
                }
            }
        }

        /// <summary>
        /// YGK runs only for items that have an anchor.
        /// </summary>
        public static void RefreshAnchorIcons()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.tiK() != null)
                    {
                        windowItem.YGK();
                    }
                }
            }
        }

        /// <summary>
        /// Every item gets the current DisableWhenMouseAbove value through KTL, then
        /// OpacityHoverChangedMessage is broadcast.
        /// </summary>
        public static void ApplyOpacityHoverSettings()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.KTL(WindowTop.Settings.hff()
                                              .Features.OpacityMode.DisableWhenMouseAbove);
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(OpacityHoverChangedMessage));
        }

        /// <summary>
        /// SG4 runs on every item, then OpacityStateChangedMessage is broadcast.
        /// </summary>
        public static void RefreshOpacityState()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.SG4();
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo(OpacityStateChangedMessage));
        }

        /// <summary>
        /// Does nothing when bm6() is true. Turning anchors off sets the pause flag at once, then
        /// updates positions and clears anchorEnabled on the UI thread. Turning them on requires
        /// dmQ().emWn() and happens immediately.
        /// </summary>
        public static void ToggleDynamicAnchorMode()
        {
            if (AppHost.AppContext.bm6())
            {
                return;
            }

            if (anchorEnabled)
            {
                anchorPaused = true;
                UiThread.UiDispatcher.DispatchInvoke(() =>
                            {
                                UpdateAnchorPositions();
                                anchorEnabled = false;
                                UpdateCursorTrackerOwnership();
                            }, true, false);
            }
            else
            {
                if (AppHost.AppContext.dmQ().emWn())
                {
                    anchorPaused = false;
                    anchorEnabled = true;
                    UpdateCursorTrackerOwnership();
                }
            }
        }

        /// <summary>
        /// Anchors that are shown are kept on top, and zuQ is called on each tTF() item that has a
        /// kik() controller.
        /// </summary>
        public static void ResetAnchorLayouts()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.tiK()
                                  ?.IsShown() == true)
                    {
                        windowItem.tiK()
                                  .KeepOnTop();
                    }

                    if (windowItem.tTF()
                        && windowItem.kik() != null)
                    {
                        windowItem.kik()
                                   .zuQ();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike UpdateAnchorPositions, it always sorts and calls sTn and eG1 for every item,
        /// whether or not the index changed.
        /// </summary>
        private static void ReindexWindows()
        {
            lock (AppHost.AppContext.cm4())
            {
                SortWindows();
                for (var i = 0; i < Windows.Count; i++)
                {
                    var windowItem = Windows[i];
                    windowItem.sTn(i);
                    windowItem.eG1();
                }
            }
        }

        /// <summary>
        /// Does nothing while anchors are off; otherwise ReindexWindows is queued to the UI thread.
        /// </summary>
        public static void ReindexWindowsIfAnchored(WindowTargets.AnchorWindowItem windowItem)
        {
            if (!anchorEnabled)
            {
                return;
            }

            UiThread.UiDispatcher.RunOnUiThread(ReindexWindows, false, false);
        }

        /// <summary>
        /// Turns click-through on for items where PTi() is true and KTZ() is false, and reports how
        /// many changed.
        /// </summary>
        public static void EnableClickThrough()
        {
            var count = 0;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (!windowItem.PTi() || windowItem.KTZ())
                    {
                        continue;
                    }

                    windowItem.aGb(true);
                    count++;
                }
            }

            AppHost.AppContext.KmA()
                .yA6(NotificationType.Success,
                     Tx.T("Click-Through enabled"), string.Format(Tx.T("Click Through mode enabled for X windows"), count));
        }

        /// <summary>
        /// Turns click-through off only for items whose KTZ() is true; the notification reports the
        /// number changed, which may be zero.
        /// </summary>
        public static void DisableClickThrough()
        {
            var count = 0;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (!windowItem.KTZ())
                    {
                        continue;
                    }

                    windowItem.aGb(false);
                    count++;
                }
            }

            AppHost.AppContext.KmA()
                .yA6(NotificationType.Success,
                     Tx.T("Click-Through disabled"), string.Format(Tx.T("Click Through mode disabled for X windows"), count));
        }

        /// <summary>
        /// uGu is called on items that have no wiH(), and whose E8V() and tTF() are both false; the
        /// count is reported.
        /// </summary>
        public static void EnableShrinkMode()
        {
            var count = 0;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (windowItem.wiH() == null && !windowItem.E8V() && !windowItem.tTF())
                    {
                        windowItem.uGu();
                        count++;
                    }
                }
            }

            AppHost.AppContext.KmA()
                .yA6(NotificationType.Success, Tx.T("Shrink mode enabled"),
                        string.Format(Tx.T("Enabled Shrink for X windows"), count));
        }

        public static void ToggleShrinkForCurrentWindow()
        {
            // uGJ is called on the item that GetWindowAtCursor picks, if there is one.
            GetWindowAtCursor()?.uGJ();
        }

        /// <summary>
        /// Items are skipped when B8Y() is true and KTZ() is false; the first remaining item whose
        /// bounds contain the cursor is chosen. This loop runs under the lock. If no item matches, the
        /// method falls back to GetWindowAtCursor.
        /// </summary>
        public static void FocusWindowUnderCursor()
        {
            WindowTargets.AnchorWindowItem windowItem = null;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var item in Windows)
                {
                    if (!item.KTZ()
                        && item.B8Y())
                    {
                        continue;
                    }

                    if (CursorTracker.GetNativeState().fmau < item.f8j()
                        || CursorTracker.GetNativeState().fmau > item.f8j() + item.g8i()
                        || CursorTracker.GetNativeState().wmac < item.F8G()
                        || CursorTracker.GetNativeState().wmac > item.F8G() + item.o8p())
                    {
                        continue;
                    }

                    windowItem = item;
                    break;
                }
            }

            if (windowItem == null)
            {
                windowItem = GetWindowAtCursor();
            }

            windowItem?.VG9();
        }

        public static void ToggleCurrentWindowPinned()
        {
            GetWindowAtCursor()?.YGO();
        }

        public static void ToggleCurrentWindowGlass()
        {
            GetWindowAtCursor()?.HGp();
        }

        public static void ToggleCurrentWindowOpacityMode()
        {
            GetWindowAtCursor()?.zGo();
        }

        /// <summary>
        /// When the item has a wiH() target, gGF is called on that target instead of on the item
        /// itself.
        /// </summary>
        public static void ToggleCurrentWindowEffects()
        {
            var windowItem = GetWindowAtCursor();
            if (windowItem == null)
            {
                return;
            }
            
            if (windowItem.wiH() != null)
            {
                windowItem = windowItem.wiH();
            }

            windowItem.gGF();
        }

        public static void ToggleActiveWindowPin()
        {
            // Uses the item under the cursor's handle rather than the bounds search, and calls hGX
            // on it.
            GetActiveWindowItem()?.hGX();
        }

        /// <summary>
        /// Sends a command to the other side through Nm3E. When both PmS().fmK0() and imP() are
        /// false, each window is first sent as an AddWindowMessage so the receiver knows about it.
        /// An exception is logged, shown through JAd and returned as a result carrying the message,
        /// instead of being thrown.
        /// </summary>
        private static Results.OperationResult<zm3Y.ElevationReply> SendElevatedCommand(List<WindowTargets.AnchorWindowItem> windowsList, Toolbars.ToolbarMode command,
                                                string reason, int extraParam = 0,
                                                bool blocking = true)
        {
            try
            {
                logger.Info($"Elevating windows request command {command}");

                var elevationData = new NativeHandles.NativeHandleInfo
                {
                    Index = (int)command, Tag = extraParam
                };

                if (AppHost.AppContext.PmS().fmK0() == false
                    && AppHost.AppContext.imP() == false)
                {
                    foreach (var window in windowsList)
                    {
                        AppHost.AppContext.ems()
                           .Nm3E(new NativeHandles.NativeHandleInfo
                            {
                                Index = AddWindowMessage,
                                Handle = window.s8t()
                            },
                                 false);
                    }

                    return new Results.OperationResult<zm3Y.ElevationReply>(AppHost.AppContext.ems()
                        .Nm3E(elevationData, blocking));
                }

                return new Results.OperationResult<zm3Y.ElevationReply>(AppHost.AppContext.ems()
                    .Nm3E(elevationData, blocking));
            }
            catch (Exception e)
            {
                logger.S50(string.Format("Failed to elevate privilege to {0}. Error: {1}", reason, e), false);
                var msg = "Failed to elevate privilege to " + reason + ". Error: " + e.Message;

                AppHost.AppContext.KmA()
                    .JAd(msg);

                return new Results.OperationResult<zm3Y.ElevationReply>(msg, null);
            }
        }

        /// <summary>
        /// Only tTF() items are minimized here, skipping the item with the same s8t() as
        /// excludedWindow; a zero count gets its own notification.
        /// </summary>
        public static void MinimizeOtherWindows(WindowTargets.AnchorWindowItem excludedWindow = null)
        {
            var count = 0;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (!windowItem.tTF())
                    {
                        continue;
                    }

                    if (excludedWindow == null || excludedWindow.s8t() != windowItem.s8t())
                    {
                        windowItem.P8f();
                        count++;
                    }
                }
            }

            if (count == 0)
            {
                AppHost.AppContext.KmA()
                    .Show(NotificationType.Information, Tx.T("Nothing to minimize"));
                return;
            }

            AppHost.AppContext.KmA()
                .yA6(NotificationType.Success, "",
                        $"{Tx.T("Minimized")} {count} {Tx.T("windows")}");
        }

        /// <summary>
        /// Items are split under the lock: while imP() is true, items whose B8Y() is false go to
        /// the elevated list; other items without wiH() are un-topped locally if uT5() and tTO()
        /// are both true. The count reported by the other side is added on success. The method
        /// returns count as it stands when RunInUiThread2 returns.
        /// </summary>
        public static int UntopAllWindows()
        {
            logger.Info("Untop all windows event");
            var count = 0;

            UiThread.UiDispatcher.RunInUiThread2(() =>
                       {
                           lock (AppHost.AppContext.cm4())
                           {
                               var elevatedList = new List<WindowTargets.AnchorWindowItem>();
                               foreach (var windowItem in Windows)
                               {
                                   if (AppHost.AppContext.imP() && !windowItem.B8Y())
                                   {
                                       elevatedList.Add(windowItem);
                                   }
                                   else if (windowItem.wiH() == null
                                            && windowItem.uT5()
                                            && windowItem.tTO())
                                   {
                                       windowItem.EGl(false);
                                       count++;
                                   }
                               }

                               if (elevatedList.Count > 0)
                               {
                                   var ret = SendElevatedCommand(elevatedList, Toolbars.ToolbarMode.UntopAllWindows,
                                                 "un-top all windows");
                                   if (!ret.HasError())
                                   {
                                       count += ret.Value.Pm3B;
                                   }
                               }
                           }

                           // No notification is shown when bm6() is true.
                           if (AppHost.AppContext.bm6())
                           {
                               return;
                           }

                           if (count > 0)
                           {
                               AppHost.AppContext.KmA()
                                   .yA6(NotificationType.Success,
                                           string.Format(Tx.T("windows were untoped"), count),
                                           string.Format(Tx.T("Successfully disabled SET-TOP mode for X windows"), count));
                           }
                           else
                           {
                               AppHost.AppContext.KmA()
                                   .yA6(NotificationType.Information,
                                           Tx.T("Nothing was changed"), Tx.T("Nothing to change_ no window was set on top before"));
                           }
                       }, true, 1000, DispatcherPriority.ApplicationIdle, null);

            return count;
        }

        /// <summary>
        /// While imP() is true, items whose B8Y() is false are left to the other side. A single
        /// blocking UnshrinkAllMessage is then sent, and its Pm3B is added to the count. When bm6()
        /// is true, the count is returned without a notification.
        /// </summary>
        public static int UnshrinkAllWindows()
        {
            logger.Info("Unshrink all windows event");
            var count = 0;
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    if (AppHost.AppContext.imP() && !windowItem.B8Y())
                    {
                        continue;
                    }

                    if (!windowItem.tTF())
                    {
                        continue;
                    }

                    windowItem.qGc();
                    count++;
                }

                // Optimization - Send message only for elevated windows
                if (AppHost.AppContext.imP())
                {
                    var reply =
                        AppHost.AppContext.ems()
                           .Nm3E(new NativeHandles.NativeHandleInfo(UnshrinkAllMessage),
                                 true);

                    if (reply != null)
                    {
                        count += reply.Pm3B;
                    }
                }
            }

            if (AppHost.AppContext.bm6())
            {
                return count;
            }

            if (count > 0)
            {
                AppHost.AppContext.KmA()
                   .yA6(NotificationType.Success,
                           string.Format(Tx.T("Shrink mode disabled for X windows"), count),
                           string.Format(Tx.T("Successfully disabled Shrink mode for X windows"), count));
            }
            else
            {
                AppHost.AppContext.KmA()
                   .yA6(NotificationType.Information, Tx.T("Nothing was changed"),
                           Tx.T("Nothing to change_ no window was shrank before"));
            }

            return count;
        }

        /// <summary>
        /// Local items are minimized with P8f when tTF() is false, wiH() is null and E8V() is
        /// false. While imP() is true, items whose B8Y() is false are collected and sent in one
        /// elevated command instead.
        /// </summary>
        public static int MinimizeAllWindows()
        {
            logger.Info("Minimize all windows event");
            var count = 0;

            lock (AppHost.AppContext.cm4())
            {
                var elevatedList = new List<WindowTargets.AnchorWindowItem>();

                foreach (var windowItem in Windows)
                {
                    if (AppHost.AppContext.imP() && windowItem.B8Y() == false)
                    {
                        elevatedList.Add(windowItem);
                        continue;
                    }

                    if (windowItem.tTF() == false
                        && windowItem.wiH() == null
                        && windowItem.E8V() == false)
                    {
                        windowItem.P8f();
                        count++;
                    }
                }

                if (elevatedList.Count > 0)
                {
                    var reply = SendElevatedCommand(elevatedList, Toolbars.ToolbarMode.MinimizeAllWindows, "minimize all elevated windows");
                    if (!reply.HasError())
                    {
                        count += reply.Value.Pm3B;
                    }
                }
            }

            if (AppHost.AppContext.bm6())
            {
                return count;
            }

            if (count > 0)
            {
                AppHost.AppContext.KmA()
                   .yA6(NotificationType.Success, string.Format(Tx.T("windows minimized"), count),
                           $"{Tx.T("Minimized")} {count} {Tx.T("windows")}");
            }
            else
            {
                AppHost.AppContext.KmA()
                   .yA6(NotificationType.Information, Tx.T("Nothing was changed"),
                        Tx.T("Nothing to change_ all windows are already minimized"));
            }

            return count;
        }

        /// <summary>
        /// The inverse selection of MinimizeAllWindows: only tTF() items are minimized locally. The
        /// work runs inside RunInUiThread2, and count is returned as it stands when that call
        /// returns.
        /// </summary>
        public static int MinimizeAllShrunkWindows()
        {
            logger.Info("Minimize all shrunk windows event");
            var count = 0;

            UiThread.UiDispatcher.RunInUiThread2(() =>
                       {
                           lock (AppHost.AppContext.cm4())
                           {
                               var elevatedList = new List<WindowTargets.AnchorWindowItem>();

                               foreach (var windowItem in Windows)
                               {
                                   if (AppHost.AppContext.imP()
                                       && windowItem.B8Y() == false)
                                   {
                                       elevatedList.Add(windowItem);
                                       continue;
                                   }

                                   if (windowItem.tTF())
                                   {
                                       windowItem.P8f();
                                       count++;
                                   }
                               }

                               if (elevatedList.Count > 0)
                               {
                                   var reply = SendElevatedCommand(elevatedList, Toolbars.ToolbarMode.MinimizeShrunkWindows,
                                                   "minimize shrank windows");
                                   if (!reply.HasError())
                                   {
                                       count += reply.Value.Pm3B;
                                   }
                               }
                           }

                           if (AppHost.AppContext.bm6())
                           {
                               return;
                           }

                           if (count > 0)
                           {
                               AppHost.AppContext.KmA()
                                   .yA6(NotificationType.Success,
                                           string.Format("{0} {1}", count, Tx.T("windows minimized")),
                                           Tx.T("Minimized only windows that had shrink mode enabled"));
                           }
                           else
                           {
                               AppHost.AppContext.KmA()
                                   .yA6(NotificationType.Information,
                                           Tx.T("Nothing was changed"), Tx.T("Nothing to change_ none of the windows have shrink mode enabled"));
                           }
                       }, true, 1000, DispatcherPriority.ApplicationIdle, null);

            return count;
        }

        /// <summary>
        /// aGn runs on every item under the lock; CKD is then called on the toolbar window outside
        /// the lock.
        /// </summary>
        public static void ResetAllWindowAnchors()
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.aGn();
                }
            }

            GetToolbarWindow()?.CKD();
        }

        /// <summary>
        /// Every item gets the same flag through kGm, and the broadcast carries it in Tag as 1 or
        /// 0.
        /// </summary>
        public static void SetWindowsDisplayMode(bool bShowTitleAndTime = false)
        {
            lock (AppHost.AppContext.cm4())
            {
                foreach (var windowItem in Windows)
                {
                    windowItem.kGm(bShowTitleAndTime);
                }
            }

            AppHost.AppContext.ems()
              ?.Sm3q(new NativeHandles.NativeHandleInfo { Index = DisplayModeChangedMessage, Tag = bShowTitleAndTime ? 1 : 0 });
        }
    }
}
