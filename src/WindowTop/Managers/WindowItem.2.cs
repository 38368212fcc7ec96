/*
 * Wraps one top-level window handle, caching its process identity, geometry, styles and the state
 * of per-window features: topmost, opacity, click-through, dark and glass rendering, shrink boxes,
 * a highlight border and anchors. The constructor reads the window's current topmost flag and
 * opacity. It then fills geometry through UpdateWinPosAndStyle and applies global or saved
 * per-process settings through ReloadSettings. Periodic callers drive UpdateWinPosAndStyle,
 * EnsureState, ProcessShrinkFeature, ProcessAnchorVisibility and HandleFailuresEvents, and
 * detected changes refresh the highlighter and caption-button data. Most feature toggles hop off
 * the UI thread and serialize on the shared WindowManager.Windows lock. Dark, glass and opacity
 * modes turn each other off before starting, and OnWindowUnlisted or the finalizer undoes what the
 * user applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using NLog;
using Notifications.Wpf;
using WindowTop.Cache;
using WindowTop.Helpers;
using WindowTop.Helpers.PackageHelper;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Features.Anchor;
using WindowTop.UI.Features.HighlighterBox;
using WindowTop.UI.Features.ShrinkBox;
using static WindowTop.Helpers.Win32Native;
using static WindowTop.Helpers.Win32Wrapper;
using VirtualDesktopManager = WindowTop.Helpers.VirtualDesktopManager;

namespace WindowTop.Managers
{
    public class WindowItem
    {
        /// <summary>
        /// Used as the ProcessName of items created for shrink boxes, so settings lookups and
        /// per-process tables key those items under this title instead of a real executable name.
        /// </summary>
        public const string SHRINK_BOX_WINTITLE = "WT_SHRINKBOX";

        public IntPtr Hwnd { get; }
        /// <summary>
        /// Resolved lazily through GetUwpPackage; the lookup runs once and its result, null
        /// included, is kept for later reads.
        /// </summary>
        public PackageHelper.AppxPackage UwPackage => GetUwpPackage();
        public string? ProcessName { get; private set; } = null;
        /// <summary>
        /// Computed on every read by GetProgramId; anchor bookkeeping keys
        /// WindowManager.VisibleAnchorsPerProcess by this value, so windows of the same package or
        /// executable share one list.
        /// </summary>
        public string ProgramId => GetProgramId();
        public int ProcessId { get; private set; } = 0;
        /// <summary>
        /// Loaded on first read by GetWindowIcon and then cached, including a null result.
        /// </summary>
        public Icon? WindowIcon => GetWindowIcon();
        /// <summary>
        /// Never null once the constructor finishes: either the saved per-process entry or a fresh
        /// unsaved one built from ProcessName.
        /// </summary>
        public Settings.WindowSettingsType? WindowSettings { get; private set; } = null;

        /// <summary>
        /// X, Y, XSize and YSize are set only by UpdateWinPosAndStyle and hold the window rectangle
        /// clipped to the monitor work area, or to the whole monitor when fullscreen; all four are
        /// zero while the window is minimized.
        /// </summary>
        public int X { get; private set; } = 0;
        public int Y { get; private set; } = 0;
        public int XSize { get; private set; } = 0;
        public int YSize { get; private set; } = 0;
        public bool IsFullscreen { get; private set; } = false;
        /// <summary>
        /// Refreshed from GetDpiForWindow only when UpdateWinPosAndStyle sees a resize, and a
        /// change triggers OnWindowDpiChanged.
        /// </summary>
        public int Dpi { get; set; } = 0;
        public int ZOrder { get; set; } = 0;
        /// <summary>
        /// Cached after the first read; false on systems older than Windows 11 regardless of window
        /// style.
        /// </summary>
        public bool IsRoundedCorners => GetIsRoundedCorners();

        public bool HaveVisibleMinimizeButton { get; private set; } = false;
        /// <summary>
        /// Height in screen pixels that IsMouseAboveMinimizeButton and the minimize-button probes
        /// use as the vertical extent of the caption buttons; filled by
        /// UpdateTitlebarMinimizeButtonHeightProperty.
        /// </summary>
        public int TitleBarMinimizeButtonHeight { get; private set; } = 0;
        /// <summary>
        /// Estimated width of one caption button, derived from the SM_CXSIZE metric for the
        /// window's DPI; zero until UpdateCaptionButtonsSysMetrics runs.
        /// </summary>
        public double CaptionButtonDefaultWidth { get; private set; } = 0;
        public bool IsCustomTitlebar => GetIsCustomTitlebar();
        /// <summary>
        /// Only maintained on Windows 11 while the highlighter is active; the highlighter uses it
        /// to choose square corners for snapped windows.
        /// </summary>
        public bool IsSnapped { get; private set; } = false;

        public bool IsOnCurrentVirtualDesktop { get; private set; } = true;
        public bool HaveSpecificSettings { get; private set; } = false;

        public bool IsShrinkMode { get; private set; } = false;
        /// <summary>
        /// True while a shrink or unshrink is in progress; UpdateWinPosAndStyle and
        /// ProcessShrinkFeature return early while it is set, so geometry is not overwritten
        /// mid-transition.
        /// </summary>
        public bool ShrinkStateChanging { get; private set; } = false;

        public bool IsDarkMode { get; private set; } = false;
        public bool DarkModeFilterImages { get; private set; } = false;
        public bool DarkModeAutoDisable { get; private set; } = false;

        public bool IsOpacityMode { get; private set; } = false;
        public bool IsClickThrough { get; private set; } = false;
        /// <summary>
        /// When true, other code may lift opacity while the mouse is above the window; this class
        /// only stores the flag.
        /// </summary>
        public bool IsOpacityWhenMouseAway { get; set; } = false;

        /// <summary>
        /// IsSetTopMode mirrors whether the window is topmost, even if something else made it so;
        /// IsTopByUser is only set through SetTop, and the highlighter, EnsureState and cleanup
        /// require both.
        /// </summary>
        public bool IsTopByUser { get; private set; } = false;
        public bool IsSetTopMode { get; private set; } = false;

        public bool HighlightMode { get; private set; } = false;

        public bool IsChromiumBrowserWindow { get; private set; } = false;

        /// <summary>
        /// Non-null only for items that stand for a shrink box; such items skip
        /// LoadFixedWindowProperties, anchors, highlighting, closing and minimizing.
        /// </summary>
        public WindowItem? ShrinkParentWindow { get; }
        public ShrinkManagerItem? ShrinkManagerItem { get; private set; } = null;
        public AnchorItem? AnchorItem { get; private set; } = null;
        public bool IsGlassMode { get; private set; } = false;
        public bool GlassModeFilterImages { get; set; } = false;
        public double GlassBackgroundLevel { get; private set; } = 0;
        public uint WindowStyle { get; private set; } = 0;
        public uint WindowExStyle { get; private set; } = 0;
        public IntPtr Monitor { get; private set; }

        /// <summary>
        /// Guarded by a lock on App.Instance because the count is changed from the failure handler
        /// and from the enable and disable paths, which can run on different threads.
        /// </summary>
        private int RendererCrashCount { 
            get {
                lock (App.Instance) {
                    return _rendererCrashCount;
                }
            }
            set {
                lock (App.Instance) {
                    _rendererCrashCount = value;
                }
            }
        }
        /// <summary>
        /// Starts at the global opacity setting; the constructor replaces it with the window's real
        /// alpha when the window is already translucent.
        /// </summary>
        public byte OpacityLevel { get; private set; } = Settings.Values.Features.OpacityMode.OpacityLevel;

        public int GlassBlurLevel { get; private set; } = 1;
        public double GlassBrightnessLevel { get; private set; } = 0.75;
        public bool GlassIsDarkBackground { get; private set; } = true;
        public double GlassImagesLevel { get; private set; } = 1;
        public double GlassTextsLevel { get; private set; } = 1;

        /// <summary>
        /// Set from the taskbar-button check in LoadFixedWindowProperties; shrink box items keep
        /// the default true.
        /// </summary>
        public bool WindowShouldHaveTaskbar { get; set; } = true;
        /// <summary>
        /// A single instance filled in place by GetMonitorInfo on each position change, so readers
        /// see the monitor of the window's centre point as of the last update.
        /// </summary>
        public MONITORINFO MonitorInfo { get; } = new MONITORINFO();

        private int _rendererCrashCount;
        private RendererManager? _rendererManager = null;
        private HighlighterBox? highlighterBox = null;
        /// <summary>
        /// Set by SetOpacityLevel; EnsureState and OnWindowUnlisted only enforce or undo opacity
        /// the user applied, not transparency the window had on its own.
        /// </summary>
        private bool isOpacityByUser = false;
        private byte originalOpacityLevel = 255;
        /// <summary>
        /// Counts attempts to unhide the original window in ProcessShrinkFeature; capped at two and
        /// reset when shrink mode ends.
        /// </summary>
        private int shrinkVisibilityRecoverAttempts = 0;
        /// <summary>
        /// Separate flag so a null icon result is cached and not looked up again.
        /// </summary>
        private bool windowIconLoaded = false;
        private Icon? windowIcon = null;
        /// <summary>
        /// Separate flag so a failed or non-UWP package lookup is not repeated.
        /// </summary>
        private bool getUwpPackageCalled = false;
        private PackageHelper.AppxPackage? uwpPackage = null;
        private Process? process = null;
        private string? programId = null;
        private bool? isRoundedCorners = null;
        /// <summary>
        /// Callback run by the debounce timer once the window is confirmed snapped; only the first
        /// callback of a burst is kept.
        /// </summary>
        private Action? snappedPropertySnappedAction = null;
        /// <summary>
        /// Debounce timer, set to 500 ms in the constructor, for rechecking the snapped state after
        /// a move settles.
        /// </summary>
        private readonly DispatcherTimer snappedPropertyTimer = new();
        private bool? isCustomTitlebar = null;
        /// <summary>
        /// Child handles already probed by UpdateHaveVisibleMinimizeButtonProperty, so the
        /// expensive hit-test probing runs at most once per child handle.
        /// </summary>
        private readonly HashSet<IntPtr> updateHasVisibleMinBtn_checkedHwnds = new();
        /// <summary>
        /// Shared by every window of the same process through
        /// WindowManager.WindowSettingsPerProcess, so an opacity level set on one window becomes
        /// the default for its siblings.
        /// </summary>
        private readonly DefaultSettingsOfWindowProcess? defaultSettingsOfProcess;
        /// <summary>
        /// rect is the latest raw window rectangle; oldRect is the one last processed, used to
        /// detect moves and resizes.
        /// </summary>
        private Win32Native.RECT rect, oldRect;
        private bool originalSetTop = false;
        /// <summary>
        /// Extended style captured right after the first UpdateWinPosAndStyle;
        /// OpacitySetClickThrough checks its WS_EX_LAYERED bit.
        /// </summary>
        private readonly UInt32 originalWindowExStyle;
        /// <summary>
        /// These flags record that dark or glass mode was switched off only for shrinking, so
        /// unshrinking turns it back on; opacityTempDisabled marks opacity lifted by
        /// TempDisableOpacity.
        /// </summary>
        private bool darkModeTempDisabled = false;
        private bool glassModeTempDisabled = false;
        private bool opacityTempDisabled = false;
        /// <summary>
        /// Extended style saved before WS_EX_TRANSPARENT is added; zero means nothing is saved yet,
        /// and DisableClickThrough writes it back.
        /// </summary>
        private uint clickThroughOldExStyle = 0;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Per-process defaults shared through WindowManager.WindowSettingsPerProcess; a new
        /// instance starts at the global opacity level.
        /// </summary>
        public class DefaultSettingsOfWindowProcess
        {
            public byte OpacityLevel { get; set; } = Settings.Values.Features.OpacityMode.OpacityLevel;

        }

        /// <summary>
        /// windowOpacity of -1 means read the current alpha from the window; passing a shrink
        /// parent creates the item for that parent's shrink box.
        /// </summary>
        public WindowItem(IntPtr hwnd, WindowItem? shrinkParentWindow = null, int windowOpacity = -1, bool lostWindow = false)
        {
            Hwnd = hwnd;
            // Only real windows query their owning process; a shrink box item takes a fixed
            // process name so the settings lookups below still have a key.
            if (shrinkParentWindow == null)
            {
                LoadFixedWindowProperties();
            }
            else
            {
                ProcessName = SHRINK_BOX_WINTITLE;
                ShrinkParentWindow = shrinkParentWindow;
            }

            // A saved entry marks the window as having specific settings; otherwise a fresh entry
            // is built but not stored until SaveWindowConfig or SaveSettings adds it.
            WindowSettings = Settings.Values.GetWindowSettings(ProcessName);
            if (WindowSettings != null)
            {
                HaveSpecificSettings = true;
            }
            else
            {
                WindowSettings = new Settings.WindowSettingsType(ProcessName);
            }

            // The first window of a process registers the shared defaults object; later windows of
            // that process reuse the same instance.
            if (WindowManager.WindowSettingsPerProcess.ContainsKey(ProcessName))
            {
                defaultSettingsOfProcess = WindowManager.WindowSettingsPerProcess[ProcessName];
            }
            else
            {
                defaultSettingsOfProcess = new DefaultSettingsOfWindowProcess();
                WindowManager.WindowSettingsPerProcess[ProcessName] = defaultSettingsOfProcess;
            }

            // Each tick rechecks the snapped state; SetFutureUpdateIsSnappedProperty restarts the
            // timer so a burst of moves yields one recheck 500 ms after the last.
            snappedPropertyTimer.Interval = TimeSpan.FromMilliseconds(500);
            snappedPropertyTimer.Tick += HandleFutureUpdateIsSnappedProperty;

            IsSetTopMode = Win32Wrapper.IsWindowTopMost(Hwnd);
            // -1 is the sentinel for no caller-supplied opacity.
            if (windowOpacity == -1)
            {
                windowOpacity = Win32Wrapper.GetWindowOpacity(Hwnd);
            }
            // 255 is fully opaque, so opacity mode stays off and the level falls back to the
            // global default; any lower alpha, e.g. 200, is taken as the window already being in
            // opacity mode at that level.
            if (windowOpacity == 255)
            {
                OpacityLevel = Settings.Values.Features.OpacityMode.OpacityLevel;
                IsOpacityMode = false;
            }
            else
            {
                OpacityLevel = (byte)windowOpacity;
                IsOpacityMode = true;
            }
            originalSetTop = IsSetTopMode;
            originalOpacityLevel = OpacityLevel;

            // Must run before originalWindowExStyle is read, because WindowExStyle is only filled
            // here.
            UpdateWinPosAndStyle();
            originalWindowExStyle = WindowExStyle;

            // Runs last so ReloadSettings sees the opacity state, process defaults and geometry
            // set above.
            ReloadSettings();
        }

        /// <summary>
        /// Skipped after application exit; otherwise it performs the full removal cleanup,
        /// marshalled to the UI thread.
        /// </summary>
        ~WindowItem()
        {
            if (App.Exited) return;

            OnWindowUnlisted(isRemovedCase: true);
        }

        /// <summary>
        /// isRemovedCase true means the window is gone for good: the anchor is closed and user
        /// effects are undone; false only hides the anchor and closes the highlighter.
        /// </summary>
        public void OnWindowUnlisted(bool isRemovedCase)
        {
            WpfHelpers.RunInUiThread(() =>
            {
                if (highlighterBox != null)
                {
                    highlighterBox.Close();
                    highlighterBox = null;
                }

                if (AnchorItem != null)
                {
                    // Closing the anchor also removes it from the duplicate-icon bookkeeping,
                    // while hiding keeps it for reuse.
                    if (isRemovedCase)
                    {
                        DisableAnchorItem();
                    }
                    else
                    {
                        HideAnchorItem();
                    }
                }

                if (isRemovedCase)
                {
                    if (IsShrinkMode)
                    {
                        ShrinkManagerItem?.Stop(false, false);

                        // The process leaves the shrink feature's tracked list once it has no
                        // shrink boxes left.
                        if (!ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
                        {
                            Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
                        }
                    }

                    if (IsDarkMode)
                    {
                        // Each effect is turned off asynchronously, so the UI thread blocks on an
                        // event for at most 5000 ms per effect; if the callback never fires,
                        // cleanup continues after the timeout.
                        AutoResetEvent resetEvent = new AutoResetEvent(false);

                        DisableDarkMode(() =>
                        {
                            resetEvent.Set();
                        }, showNotification: false);

                        resetEvent.WaitOne(5000);
                    }

                    if (IsGlassMode)
                    {
                        AutoResetEvent resetEvent = new AutoResetEvent(false);

                        DisableGlassMode(() =>
                        {
                            resetEvent.Set();
                        }, showNotification: false);

                        resetEvent.WaitOne(5000);
                    }

                    // Opacity is only reset when this code applied it, so windows that were
                    // translucent on their own keep their alpha.
                    if (IsOpacityMode && isOpacityByUser)
                    {
                        AutoResetEvent resetEvent = new AutoResetEvent(false);

                        DisableOpacity(() =>
                        {
                            resetEvent.Set();
                        }, showNotification: false);

                        resetEvent.WaitOne(5000);
                    }

                    // Topmost is only cleared when SetTop set it, without showing a notification.
                    if (IsSetTopMode && IsTopByUser)
                    {
                        _ = SetTop(false, false);
                    }
                }
            }, enableCustomSwitchFrame: false);
        }

        /// <summary>
        /// Reads process-bound data once: the process object, the executable name with ".exe"
        /// appended, the process id and whether the window has a taskbar button.
        /// </summary>
        private void LoadFixedWindowProperties()
        {
            process = GetProcessByHwnd(Hwnd);
            ProcessName = process.ProcessName + ".exe";
            ProcessId = process.Id;
            WindowShouldHaveTaskbar = IsWindowHaveTaskbarButton(Hwnd);

            // A fixed set of executable names marks the window as a Chromium browser window, which
            // OnWindowPickedFromAnchor uses to signal an extra show-windows event.
            switch(ProcessName)
            {
                case "msedge.exe":
                case "AvastBrowser.exe":
                case "chrome.exe":
                case "brave.exe":
                case "slimbrowser.exe":
                case "vivaldi.exe":
                case "dragon.exe":
                case "epic.exe":

                    IsChromiumBrowserWindow = true;
                    break;

                default:
                    IsChromiumBrowserWindow = false;
                    break;
            }
        }

        /// <summary>
        /// Polled refresh of geometry, styles, DPI and virtual-desktop membership; each handler
        /// runs only when its value changed, and geometry is frozen while shrinking.
        /// </summary>
        public void UpdateWinPosAndStyle()
        {
            if (IsShrinkMode || ShrinkStateChanging) return;

            GetWindowRect(Hwnd, ref rect);
            // A move or a size change counts as a position change; comparing widths and heights
            // rather than right and bottom edges keeps isResized below limited to real size
            // changes.
            bool winPosChanged = rect.Left != oldRect.Left || rect.Top != oldRect.Top
                || rect.Right - rect.Left != oldRect.Right - oldRect.Left
                || rect.Bottom - rect.Top != oldRect.Bottom - oldRect.Top;
            bool isResized = rect.Right - rect.Left != oldRect.Right - oldRect.Left
                || rect.Bottom - rect.Top != oldRect.Bottom - oldRect.Top;
            bool dpiChanged = false;

            int left = 0;
            int top = 0;
            int width = 0;
            int height = 0;

            bool styleChanged = false;
            uint style = GetWindowStyle(Hwnd);
            // A zero style is treated as a failed read and leaves the cached style and the change
            // flag untouched; the extended style below is handled the same way.
            if (style != 0)
            {
                styleChanged = WindowStyle != style;
                if (styleChanged)
                {
                    WindowStyle = style;
                }
            }

            bool exStyleChanged = false;
            uint exStyle = GetWindowExStyle(Hwnd);
            if (exStyle != 0)
            {
                exStyleChanged = WindowExStyle != exStyle;
                if (exStyleChanged)
                {
                    WindowExStyle = exStyle;
                }
            }

            if (winPosChanged)
            {
                // DPI is only rechecked on resize, so a pure move keeps the previous Dpi value.
                if (isResized)
                {
                    int dpi = GetDpiForWindow(Hwnd);
                    dpiChanged = dpi != Dpi;
                    if (dpiChanged)
                    {
                        Dpi = dpi;
                    }
                }

                // Geometry and monitor data are only computed for a window that is not minimized,
                // because a minimized window reports a rectangle off the desktop.
                if ((WindowStyle & WS_MINIMIZE) == 0)
                {
                    left = rect.Left;
                    top = rect.Top;
                    width = rect.Right - rect.Left;
                    height = rect.Bottom - rect.Top;

                    // The monitor is picked from the window's centre, e.g. rect 100,50 to 900,650
                    // gives the point 500,350.
                    int medX = left + width / 2;
                    int medY = top + height / 2;

                    var medPoint = new POINT(medX, medY);

                    Monitor = MonitorFromPoint(medPoint, MonitorOptions.MONITOR_DEFAULTTONEAREST);

                    bool haveMonitorInfo = false;
                    if (Monitor != null)
                    {
                        haveMonitorInfo = GetMonitorInfo(Monitor, MonitorInfo);
                    }

                    if (haveMonitorInfo)
                    {
                        // Fullscreen means the rectangle matches the monitor bounds exactly,
                        // taskbar area included.
                        IsFullscreen = rect.Left == MonitorInfo.rcMonitor.Left
                                            && rect.Top == MonitorInfo.rcMonitor.Top
                                            && rect.Right == MonitorInfo.rcMonitor.Right
                                            && rect.Bottom == MonitorInfo.rcMonitor.Bottom;

                        if (!IsFullscreen)
                        {
                            // Clipping works in order: top first, then height against the new top.
                            // Work area 0 to 1040 and window top -8 with height 1056 gives top 0
                            // and height 1040 - 0 = 1040.
                            if (top < MonitorInfo.rcWork.Top) top = MonitorInfo.rcWork.Top;
                            if ((top + height) > MonitorInfo.rcWork.Bottom) height = MonitorInfo.rcWork.Bottom - top;
                            if (left < MonitorInfo.rcWork.Left) left = MonitorInfo.rcWork.Left;
                            if ((left + width) > MonitorInfo.rcWork.Right) width = MonitorInfo.rcWork.Right - left;
                        }
                        else
                        {
                            // When fullscreen, clipping uses the full monitor rectangle, and an
                            // overflow sets the size to the whole monitor's height or width.
                            if (top < MonitorInfo.rcMonitor.Top) top = MonitorInfo.rcMonitor.Top;
                            if ((top + height) > MonitorInfo.rcMonitor.Bottom) height = MonitorInfo.rcMonitor.Bottom - MonitorInfo.rcMonitor.Top;
                            if (left < MonitorInfo.rcMonitor.Left) left = MonitorInfo.rcMonitor.Left;
                            if ((left + width) > MonitorInfo.rcMonitor.Right) width = MonitorInfo.rcMonitor.Right - MonitorInfo.rcMonitor.Left;
                        }
                    }
                }
                else
                {
                    // Minimized windows report zero geometry and are never fullscreen.
                    height = width = left = top = 0;
                    IsFullscreen = false;
                }

                X = left;
                Y = top;
                XSize = width;
                YSize = height;

                // Listeners run after X, Y, XSize and YSize hold the new values; oldRect is stored
                // afterwards so the next call compares against this rectangle.
                OnWindowPosChanged();

                oldRect.Left = rect.Left;
                oldRect.Top = rect.Top;
                oldRect.Right = rect.Right;
                oldRect.Bottom = rect.Bottom;
            }
            if (dpiChanged)
            {
                OnWindowDpiChanged();
            }
            if (styleChanged || exStyleChanged)
            {
                OnWindowStylesChanged(styleChanged, exStyleChanged);
            }
            // Checked on every call, not only on moves, because switching desktops does not move
            // the window.
            bool onCurrentVirtualDesktop = WindowManager.VirtualDesktopManager.IsWindowOnCurrentVirtualDesktop(Hwnd);
            if (onCurrentVirtualDesktop != IsOnCurrentVirtualDesktop)
            {
                IsOnCurrentVirtualDesktop = onCurrentVirtualDesktop;
                OnCurrentVirtualDesktopPropertyChanged();
            }
        }

        /// <summary>
        /// The highlighter is shown or hidden by ProcessHighlighter, which checks
        /// IsOnCurrentVirtualDesktop itself.
        /// </summary>
        private void OnCurrentVirtualDesktopPropertyChanged()
        {
            if (HighlightMode)
            {
                ProcessHighlighter();
            }
        }

        /// <summary>
        /// The highlighter is repositioned immediately; on Windows 11 the snapped state is also
        /// rechecked, and if a snap is only confirmed later the border is redrawn again from the
        /// debounce callback.
        /// </summary>
        private void OnWindowPosChanged()
        {
            if (HighlightMode)
            {
                if (WindowManager.IsWindows11OrLater)
                {
                    UpdateIsSnappedProperty(() =>
                    {
                        ProcessHighlighter();
                    });
                }
                ProcessHighlighter();
            }
        }

        /// <summary>
        /// Caption-button height and width are only needed for the show-on-minimize-hover toolbar,
        /// so both are recomputed only when that option is on.
        /// </summary>
        private void OnWindowDpiChanged()
        {
            if (Settings.Values.ToolBar.ShowOnMinimizeHover)
            {
                UpdateCaptionButtonsInfo();
                UpdateCaptionButtonsSysMetrics();
            }
        }

        /// <summary>
        /// A style change can add or remove caption buttons, so only the button height is
        /// refreshed; the width depends on DPI alone.
        /// </summary>
        private void OnWindowStylesChanged(bool styleChanged, bool exStyleChanged)
        {
            if (Settings.Values.ToolBar.ShowOnMinimizeHover)
            {
                UpdateCaptionButtonsInfo();
            }
        }

        /// <summary>
        /// Re-reads global settings, then on activated installs overrides them with the saved
        /// per-process settings and starts every feature those settings enable.
        /// </summary>
        public void ReloadSettings()
        {
            // A window already in opacity mode keeps its level; otherwise it takes the level last
            // used by a window of the same process.
            if (!IsOpacityMode)
            {
                OpacityLevel = defaultSettingsOfProcess.OpacityLevel;
            }
            IsOpacityWhenMouseAway = Settings.Values.Features.OpacityMode.DisableWhenMouseAbove;

            HighlightMode = Settings.Values.Features.SetTop.HighLight;

            // Dark and glass options and saved per-window settings only apply on activated
            // installs; otherwise the previous values stay.
            if (App.ActivationManager.IsActivated)
            {
                DarkModeFilterImages = Settings.Values.Features.DarkMode.FilterImages;
                DarkModeAutoDisable = Settings.Values.Features.DarkMode.AutoDisable;
                GlassModeFilterImages = Settings.Values.Features.GlassMode.FilterImages;

                // Saved values replace the global ones just read, including the opacity level and
                // click-through flag.
                if (HaveSpecificSettings)
                {
                    DarkModeAutoDisable = WindowSettings.FeaturesSettings.DarkMode.AutoDisable;
                    DarkModeFilterImages = WindowSettings.FeaturesSettings.DarkMode.FilterImages;

                    GlassBackgroundLevel = WindowSettings.FeaturesSettings.GlassMode.BackgroundLevel;
                    GlassBlurLevel = WindowSettings.FeaturesSettings.GlassMode.BlurLevel;
                    GlassBrightnessLevel = WindowSettings.FeaturesSettings.GlassMode.BrightnessLevel;
                    GlassIsDarkBackground = WindowSettings.FeaturesSettings.GlassMode.DarkBackground;
                    GlassImagesLevel = WindowSettings.FeaturesSettings.GlassMode.ImagesLevel;
                    GlassTextsLevel = WindowSettings.FeaturesSettings.GlassMode.TextsLevel;
                    GlassModeFilterImages = WindowSettings.FeaturesSettings.GlassMode.FilterImages;

                    OpacityLevel = WindowSettings.FeaturesSettings.Opacity.OpacityLevel;
                    IsClickThrough = WindowSettings.FeaturesSettings.Opacity.EnableClickThrough;
                    IsOpacityWhenMouseAway = WindowSettings.FeaturesSettings.Opacity.DisableWhenMouseAbove;

                    // Features are started off the UI thread because they can start renderer
                    // processes and wait on Win32 calls; click-through is only enabled after
                    // opacity.
                    WpfHelpers.EnsureRunNotInUiThread(() =>
                    {
                        if (WindowSettings.FeaturesSettings.SetTop.Enable)
                        {
                            SetTop(true);
                        }
                        if (WindowSettings.FeaturesSettings.DarkMode.Enable)
                        {
                            EnableDarkMode(null, null, resetCrashCount: true);
                        }
                        if (WindowSettings.FeaturesSettings.GlassMode.Enable)
                        {
                            EnableGlassMode(null, null, resetCrashCount: true);
                        }
                        if (WindowSettings.FeaturesSettings.Opacity.Enable)
                        {
                            EnableOpacity();
                            if (WindowSettings.FeaturesSettings.Opacity.EnableClickThrough)
                            {
                                EnableClickThrough();
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Re-applies a user's opacity when the window lost it, and otherwise restores topmost if
        /// it was dropped; shrunk windows are left alone.
        /// </summary>
        public void EnsureState()
        {
            if (IsShrinkMode) return;

            // The else branch means a window with user opacity active never gets its topmost flag
            // restored here.
            if (IsOpacityMode && isOpacityByUser && !opacityTempDisabled)
            {
                if (GetWindowOpacity(Hwnd) != OpacityLevel)
                {
                    SetWindowOpacity(Hwnd, OpacityLevel);
                }
            }
            else if (IsSetTopMode && IsTopByUser && IsWindowTopMost(Hwnd) == false)
            {
                // Bringing the window to the foreground before setting it topmost again.
                SetForegroundWindow(Hwnd);
                SetWindowOnTop(Hwnd, true);
            }
        }

        /// <summary>
        /// True when the global mouse position is over the window's minimize button. Custom
        /// titlebars are asked through WM_NCHITTEST; standard titlebars use a geometric estimate.
        /// </summary>
        public bool IsMouseAboveMinimizeButton()
        {
            if (!PointIsHoveredWnd(Hwnd, WindowManager.MousePos)) return false;

            // The window under the cursor may be a child that draws the caption, so the hit-test
            // goes to that window rather than to Hwnd.
            if (IsCustomTitlebar)
            {
                var hoverWin = WindowFromPoint(WindowManager.MousePos);
                IntPtr result = SendMessage(hoverWin, WM_NCHITTEST, IntPtr.Zero, MAKELPARAM(WindowManager.MousePos.X, WindowManager.MousePos.Y));
                return result == INT_HTMINBUTTON;
            }
            else
            {
                // The estimate places the minimize button third from the right edge: X=100,
                // XSize=800 and width 46 give 762 to 808, and only the top
                // TitleBarMinimizeButtonHeight pixels count.
                var res = (WindowStyle & (WS_SYSMENU | WS_MINIMIZEBOX)) != 0
                    && WindowManager.MousePos.Y <= Y + TitleBarMinimizeButtonHeight;
                if (res == false)
                {
                    return false;
                }
                else
                {
                    var minLeftXPos = X + XSize - CaptionButtonDefaultWidth * 3;
                    var minRightXPos = minLeftXPos + CaptionButtonDefaultWidth;
                    return WindowManager.MousePos.X >= minLeftXPos
                        && WindowManager.MousePos.X <= minRightXPos;
                }
            }
        }

        /// <summary>
        /// The shrink manager is created on first use and reused later. Dark and glass rendering
        /// are turned off before shrinking and marked temporarily disabled so unshrinking restores
        /// them.
        /// </summary>
        public void ShrinkWindow(Action? onSuccess = null, Action<string>? onFailure = null)
        {
            if (ShrinkManagerItem == null)
            {
                ShrinkManagerItem = new ShrinkManagerItem(this);
            }

            if (highlighterBox != null)
            {
                highlighterBox.Close();
                highlighterBox = null;
            }

            if (IsDarkMode)
            {
                DisableDarkMode(null);
                darkModeTempDisabled = true;
            }

            if (IsGlassMode)
            {
                DisableGlassMode(null);
                glassModeTempDisabled = true;
            }

            // Set before Start so the polled refresh and shrink processing skip this window until
            // the callback clears it.
            ShrinkStateChanging = true;
            ShrinkManagerItem.Start(() =>
            {
                IsShrinkMode = true;

                Values.ShrinkFeature.AddProcessIfNotExists(ProcessName);

                if (onSuccess != null) onSuccess();

                // Cleared on the UI thread after the success callback.
                WpfHelpers.RunInUiThread(() =>
                {
                    ShrinkStateChanging = false;
                }, enableCustomSwitchFrame: false);
            }, (errorMessage) =>
            {
                // On failure the temporarily disabled effects are restarted and the error is shown
                // before the caller's failure callback runs.
                if (darkModeTempDisabled)
                {
                    EnableDarkMode();
                    darkModeTempDisabled = false;
                }

                if (glassModeTempDisabled)
                {
                    EnableGlassMode();
                    glassModeTempDisabled = false;
                }

                App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to shrink window due to error") + ": " + errorMessage);

                if (onFailure != null) onFailure(errorMessage);

                ShrinkStateChanging = false;
            }, true);
        }

        /// <summary>
        /// Expects ShrinkManagerItem to exist, so it is only valid after ShrinkWindow or a
        /// recovered shrink box.
        /// </summary>
        public void UnShrinkWindow(Action? onDisabled = null)
        {
            ShrinkStateChanging = true;

            // The shrink box is stopped before the temporarily disabled effects are restarted and
            // the highlighter is redrawn.
            ShrinkManagerItem.Stop(false, false);
            IsShrinkMode = false;

            if (darkModeTempDisabled)
            {
                EnableDarkMode();
                darkModeTempDisabled = false;
            }

            if (glassModeTempDisabled)
            {
                EnableGlassMode();
                glassModeTempDisabled = false;
            }

            if (HighlightMode)
            {
                ProcessHighlighter();
            }

            shrinkVisibilityRecoverAttempts = 0;
            ShrinkStateChanging = false;

            // Same tracked-process rule as in OnWindowUnlisted: the process is dropped once it has
            // no shrink boxes left.
            if (!ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
            {
                Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
            }

            if (onDisabled != null)
            {
                onDisabled();
            }
        }

        /// <summary>
        /// Called by the shrink manager to report its state; with updatePropertyOnly false, ending
        /// shrink mode also restarts temporarily disabled effects and resets the recovery counter.
        /// </summary>
        public void NotifyShrinkEnabled(bool enabled, bool updatePropertyOnly = false)
        {
            IsShrinkMode = enabled;

            if (!updatePropertyOnly)
            {
                if (!IsShrinkMode)
                {
                    if (darkModeTempDisabled)
                    {
                        EnableDarkMode();
                        darkModeTempDisabled = false;
                    }

                    if (glassModeTempDisabled)
                    {
                        EnableGlassMode();
                        glassModeTempDisabled = false;
                    }

                    shrinkVisibilityRecoverAttempts = 0;
                }
            }
        }

        /// <summary>
        /// Runs off the UI thread under the WindowManager.Windows lock, so it cannot interleave
        /// with other renderer starts or stops for any window.
        /// </summary>
        public void EnableDarkMode(Action? onSuccess = null, Action? onFailure = null, bool resetCrashCount = true)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (WindowManager.Windows)
                {
                    // The crash counter is reset before the already-on check, so a repeat call
                    // still clears it.
                    if (resetCrashCount)
                    {
                        RendererCrashCount = 0;
                    }

                    if (IsDarkMode) return;

                    // Opacity and glass are turned off, and full alpha is written directly,
                    // because dark mode rendering starts from an opaque window.
                    if (IsOpacityMode)
                    {
                        DisableOpacity();
                    }

                    // One renderer manager is created per window and reused by dark and glass
                    // mode.
                    _rendererManager ??= new RendererManager(Hwnd);
                    if (IsGlassMode)
                    {
                        DisableGlassMode();
                    }
                    SetWindowOpacity(Hwnd, 255);

                    // StartDarkMode's boolean result decides IsDarkMode; on failure an error toast
                    // is shown and only onFailure runs.
                    if (_rendererManager.StartDarkMode(Settings.Values.Features.DarkMode.EnableGpuAcceleration, DarkModeFilterImages, DarkModeAutoDisable))
                    {
                        IsDarkMode = true;
                        if (onSuccess != null) onSuccess();
                    }
                    else
                    {

                        App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to start the _rendererManager process"));
                        if (onFailure != null) onFailure();
                    }
                }
            });
        }

        /// <summary>
        /// Stops the renderer process whenever one exists, without checking IsDarkMode, and resets
        /// the crash counter; showNotification is not read here.
        /// </summary>
        public void DisableDarkMode(Action? onDisabled = null, bool showNotification = true)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (WindowManager.Windows)
                {
                    // Without a renderer manager the call returns early and onDisabled never runs,
                    // so callers waiting on it rely on their own timeout.
                    if (_rendererManager == null) return;

                    _rendererManager.StopProcess();
                    RendererCrashCount = 0;

                    IsDarkMode = false;
                    if (onDisabled != null) onDisabled();
                }
            });
        }

        /// <summary>
        /// Restarts dark mode with the new image-filter option; if the restart fails the flag flips
        /// back to its previous value.
        /// </summary>
        public void DarkModeSetFilterImages(bool enable)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsDarkMode)
                {
                    DisableDarkMode();
                }

                DarkModeFilterImages = enable;
                // Dark mode is started even when it was off before, so changing this option also
                // turns it on.
                EnableDarkMode(onFailure: () =>
                {
                    DarkModeFilterImages = !enable;
                }, resetCrashCount: true);
            });
        }

        /// <summary>
        /// Returns false without touching state when the topmost change fails; on success
        /// IsSetTopMode and IsTopByUser both follow enable.
        /// </summary>
        public bool SetTop(bool enable, bool showNotification = true)
        {
            if (!SetWindowOnTop(Hwnd, enable))
            {
                if (showNotification)
                {
                    App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to set window on top_ Please try to run WindowTop as admin and try again"));
                }
                return false;
            }

            IsSetTopMode = enable;
            IsTopByUser = enable;

            // With highlighting off nothing else is needed; with it on, enabling draws the border
            // and disabling closes it.
            if (!HighlightMode) return true;
            if (enable)
            {
                if (HighlightMode)
                {
                    ProcessHighlighter();
                }
            }
            else
            {
                highlighterBox?.Close();
                highlighterBox = null;
            }

            return true;
        }

        /// <summary>
        /// Places the highlighter window directly above the target in z-order; requires
        /// highlighterBox to be non-null.
        /// </summary>
        private void UpdateHigherZPos()
        {
            ZOrderWindowAboveWindow(highlighterBox.Hwnd, Hwnd);
        }

        /// <summary>
        /// The border is drawn immediately only when the window is already topmost by the user.
        /// </summary>
        public void EnableHighlighter()
        {
            HighlightMode = true;

            if (IsSetTopMode && IsTopByUser)
            {
                ProcessHighlighter();
            }
        }

        public void DisableHighlighter()
        {
            if (highlighterBox != null)
            {
                highlighterBox.Close();
                highlighterBox = null;
            }

            HighlightMode = false;
        }

        public void OnHighlighterSettingsChanged()
        {
            highlighterBox?.UpdateBorderSettings();
        }

        /// <summary>
        /// Rounded corners are used only for a non-maximized, non-snapped window whose style has
        /// rounded corners; requires highlighterBox to be non-null.
        /// </summary>
        private void ProcessHighlighterCorners()
        {
            if ((WindowStyle & WS_MAXIMIZE) == 0 
                && IsRoundedCorners
                && IsSnapped == false)
            {
                if (highlighterBox.IsRoundedBorder == false)
                {
                    highlighterBox.SetRoundedBorder();
                }
            }
            else if (highlighterBox.IsRoundedBorder)
            {
                highlighterBox.SetSquareBorder();
            }
        }

        /// <summary>
        /// Runs on the UI thread at Render priority. The border exists only while every condition
        /// below holds, and is closed as soon as one fails.
        /// </summary>
        private void ProcessHighlighter()
        {
            WpfHelpers.RunInUiThread(() => {
                // Visible, non-minimized, user-topmost, unshrunk real windows on the current
                // desktop get a border; shrink box items never do.
                if (IsOnCurrentVirtualDesktop
                    && IsSetTopMode
                    && IsTopByUser
                    && IsShrinkMode == false
                    && ShrinkParentWindow == null
                    && (WindowStyle & WS_MINIMIZE) == 0
                    && IsWindowVisible(Hwnd))
                {
                    if (highlighterBox == null)
                    {
                        highlighterBox = new HighlighterBox();
                        // On Windows 11 the snapped state and corner shape are settled before
                        // showing, and Show is deferred to idle priority so the border appears
                        // with its final corners.
                        if (WindowManager.IsWindows11OrLater)
                        {
                            UpdateIsSnappedProperty();
                            ProcessHighlighterCorners();
                            highlighterBox.Dispatcher.InvokeAsync(highlighterBox.Show, DispatcherPriority.ApplicationIdle);
                        }
                        else
                        {
                            highlighterBox.Show();
                        }
                    }
                    else
                    {
                        if (WindowManager.IsWindows11OrLater)
                        { 
                            ProcessHighlighterCorners();
                        }
                    }

                    // Uses the rectangle without the drop shadow so the border hugs the visible
                    // frame.
                    Win32Native.RECT rect = new();
                    WpfHelpers.GetWindowRectWithoutShadow(Hwnd, ref rect);

                    // A maximized, non-fullscreen window extends past the work area, so its
                    // rectangle is clipped to the work area first.
                    if ((WindowStyle & WS_MAXIMIZE) != 0
                        && IsFullscreen == false)
                    {
                        if (rect.Left < MonitorInfo.rcWork.Left) rect.Left = MonitorInfo.rcWork.Left;
                        if (rect.Right > MonitorInfo.rcWork.Right) rect.Right = MonitorInfo.rcWork.Right;
                        if (rect.Top < MonitorInfo.rcWork.Top) rect.Top = MonitorInfo.rcWork.Top;
                        if (rect.Bottom > MonitorInfo.rcWork.Bottom) rect.Bottom = MonitorInfo.rcWork.Bottom;
                    }

                    // Screen pixels are converted to WPF units; width and height add one pixel so
                    // the border covers the right and bottom edge pixels, e.g. 100 to 900 gives
                    // 801.
                    highlighterBox.Left = WpfHelpers.DpiXConvertToVirtual(rect.Left);
                    highlighterBox.Top = WpfHelpers.DpiYConvertToVirtual(rect.Top);
                    highlighterBox.Width = WpfHelpers.DpiXConvertToVirtual(rect.Right - rect.Left + 1);
                    highlighterBox.Height = WpfHelpers.DpiYConvertToVirtual(rect.Bottom - rect.Top + 1);
                    UpdateHigherZPos();
                }
                else if (highlighterBox != null)
                {
                    highlighterBox?.Close();
                    highlighterBox = null;
                }
            }, enableCustomSwitchFrame: false, priority: DispatcherPriority.Render);
        }

        /// <summary>
        /// Applies the current level, or the global level when the current one is fully opaque,
        /// since 255 would leave the window opaque.
        /// </summary>
        public void EnableOpacity(Action? onSuccess = null, Action? onFailure = null)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                var level = OpacityLevel;
                if (level == 255)
                {
                    level = Settings.Values.Features.OpacityMode.OpacityLevel;
                }
                SetOpacityLevel(level, onSuccess, () => {
                    App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to enable opacity for the window_ Please try to run WindowTop as admin and try again"));
                    if (onFailure != null) onFailure();
                });
            });
        }

        /// <summary>
        /// Lifts opacity to 255 or restores OpacityLevel without changing IsOpacityMode; the flag
        /// makes repeated calls in the same direction no-ops.
        /// </summary>
        public void TempDisableOpacity(bool setTempDisabled)
        {
            if (IsOpacityMode)
            {
                if (setTempDisabled)
                {
                    if (opacityTempDisabled == false)
                    {
                        SetWindowOpacity(Hwnd, 255);
                        opacityTempDisabled = true;
                    }
                }
                else
                {
                    if (opacityTempDisabled == true)
                    {
                        SetWindowOpacity(Hwnd, OpacityLevel);
                        opacityTempDisabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes full alpha and clears IsOpacityMode; on failure the mode stays on and onDisabled
        /// is not called.
        /// </summary>
        public void DisableOpacity(Action? onDisabled = null, bool showNotification = true)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (!SetWindowOpacity(Hwnd, 255))
                {
                    if (showNotification)
                    {
                        App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to disable opacity for the window"));
                    }
                    return;
                }

                IsOpacityMode = false;
                onDisabled?.Invoke();
            });
        }

        /// <summary>
        /// Marks the opacity as user-applied before running; dark and glass rendering are turned
        /// off first because they cannot run with opacity.
        /// </summary>
        public void SetOpacityLevel(byte level, Action? onSuccess = null, Action? onFailure = null)
        {
            isOpacityByUser = true;

            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassMode)
                {
                    DisableGlassMode();
                }
                if (IsDarkMode) 
                {
                    DisableDarkMode();
                }

                if (SetWindowOpacity(Hwnd, level) == false)
                {
                    onFailure?.Invoke();
                    return;
                }

                OpacityLevel = level;
                // Setting 255 counts as turning opacity off; any lower level also becomes the
                // shared default for other windows of the same process.
                IsOpacityMode = level < 255;
                if (IsOpacityMode)
                {
                    defaultSettingsOfProcess!.OpacityLevel = OpacityLevel;
                }
                onSuccess?.Invoke();
            });
        }

        /// <summary>
        /// Enabling requires opacity to be on, so it tries to enable opacity first and gives up if
        /// the mode is still off.
        /// </summary>
        public void SetOpacityWhenMouseAway(bool enabled)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (enabled)
                {
                    if (IsOpacityMode == false)
                    {
                        EnableOpacity(null, null);
                    }

                    // EnableOpacity runs its work through EnsureRunNotInUiThread; this check only
                    // sees opacity as on if that work has finished by now.
                    if (IsOpacityMode == false)
                    {
                        log.Error("Can't continue with SetOpacityWhenMouseAway because opacity failed to enabled");
                        return;
                    }
                }

                IsOpacityWhenMouseAway = enabled;
            });
        }

        /// <summary>
        /// Adds WS_EX_TRANSPARENT to the saved extended style so mouse input passes through the
        /// window; a zero read is treated as failure.
        /// </summary>
        private bool EnableClickThrough()
        {
            log.Info("Enabling click through mode");
            // The saved style is only captured once, so enabling twice keeps the style from before
            // the first enable.
            if (clickThroughOldExStyle == 0)
            {
                clickThroughOldExStyle = GetWindowExStyle(Hwnd);
                if (clickThroughOldExStyle == 0)
                {
                    clickThroughOldExStyle = 0;
                    App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.GetWindowExStyle(Hwnd) failed");
                    return false;
                }
            }

            // SetWindowExStyle returning zero is treated as failure.
            if (SetWindowExStyle(Hwnd, clickThroughOldExStyle | WS_EX_TRANSPARENT) == 0)
            {
                App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed");
                return false;
            }

            IsClickThrough = true;
            return true;
        }
        /// <summary>
        /// Writes back the style saved before click-through and clears the saved copy so the next
        /// enable captures a fresh one.
        /// </summary>
        private bool DisableClickThrough()
        {
            log.Info("Disabling click through mode");
            if (SetWindowExStyle(Hwnd, clickThroughOldExStyle) == 0)
            {
                App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed");
                return false;
            }

            clickThroughOldExStyle = 0;
            IsClickThrough = false;
            return true;
        }
        /// <summary>
        /// Enabling needs a translucent, topmost window: opacity is enabled unless the window was
        /// layered from the start, and a click-through failure undoes opacity and topmost.
        /// </summary>
        public void OpacitySetClickThrough(bool enable, Action? onSuccess = null, Action? onFailure = null)
        {
            log.Info("Setting click through for opacity effect");

            if (enable)
            {
                WpfHelpers.EnsureRunNotInUiThread(() =>
                {
                    // A window created with WS_EX_LAYERED is taken to already support
                    // transparency, so opacity is not forced on for it.
                    if ((originalWindowExStyle & WS_EX_LAYERED) == 0)
                    {
                        EnableOpacity();
                        if (!IsOpacityMode)
                        {
                            onFailure?.Invoke();
                            return;
                        }
                    }

                    if (!SetTop(true))
                    {
                        onFailure?.Invoke();
                        return;
                    }

                    if (!EnableClickThrough())
                    {
                        DisableOpacity();
                        SetTop(false);
                        onFailure?.Invoke();
                        return;
                    }

                    onSuccess?.Invoke();
                });
            }
            else
            {
                // Disabling runs on the calling thread and leaves opacity and topmost as they are.
                if (!DisableClickThrough())
                {
                    onFailure?.Invoke();
                    return;
                }

                onSuccess?.Invoke();
            }
        }

        /// <summary>
        /// Same locking and renderer reuse as EnableDarkMode. force restarts the renderer even when
        /// glass mode is already on, which the crash handler uses.
        /// </summary>
        public void EnableGlassMode(Action? onSuccess = null, Action? onFailure = null, bool force = false, bool resetCrashCount = true)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (WindowManager.Windows)
                {
                    if (resetCrashCount)
                    {
                        RendererCrashCount = 0;
                    }

                    // Without force a repeat call reports success without restarting.
                    if (!force)
                    {
                        if (IsGlassMode)
                        {
                            if (onSuccess != null) onSuccess();
                            return;
                        }
                    }

                    if (IsDarkMode)
                    {
                        DisableDarkMode();
                    }

                    if (IsOpacityMode)
                    {
                        DisableOpacity();
                    }

                    _rendererManager ??= new RendererManager(Hwnd);
                    if (_rendererManager.StartGlassMode(
                            Settings.Values.Features.GlassMode.EnableGpuAcceleration,
                            GlassModeFilterImages,
                            GlassBackgroundLevel,
                            GlassBrightnessLevel,
                            GlassImagesLevel,
                            GlassTextsLevel,
                            GlassBlurLevel,
                            GlassIsDarkBackground
                        ))
                    {
                        IsGlassMode = true;
                        if (onSuccess != null) onSuccess();
                    }
                    else
                    {
                        App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to enable glass mode") + " Error: Failed to start the _rendererManager process");

                        // A failed start may have left the window's alpha changed, so it is
                        // compared with OpacityLevel and written back.
                        if (GetWindowOpacity(Hwnd) != OpacityLevel)
                        {
                            log.Warn("Opacity level was changed by the _rendererManager process. Restoring now");
                            SetWindowOpacity(Hwnd, OpacityLevel);
                        }
                        if (onFailure != null) onFailure();
                    }
                }
            });
        }
        /// <summary>
        /// Returns early, without calling onDisabled, when glass mode is off or no renderer manager
        /// exists.
        /// </summary>
        public void DisableGlassMode(Action? onDisabled = null, bool showNotification = true)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                lock (WindowManager.Windows)
                {
                    if (IsGlassMode == false) return;
                    if (_rendererManager == null) return;

                    _rendererManager.StopProcess();
                    RendererCrashCount = 0;

                    // If the alpha no longer matches OpacityLevel after stopping, the window is
                    // reset to full opacity through DisableOpacity.
                    if (GetWindowOpacity(Hwnd) != OpacityLevel)
                    {
                        DisableOpacity();
                    }

                    IsGlassMode = false;
                    if (onDisabled != null) onDisabled();
                }
            });
        }

        /// <summary>
        /// Restarts glass mode with the new image-filter option, reverting the flag if the restart
        /// fails; glass mode is started even if it was off.
        /// </summary>
        public void GlassModeSetFilterImages(bool enable)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning())
                {
                    DisableGlassMode();
                }

                GlassModeFilterImages = enable;
                EnableGlassMode(onFailure: () =>
                {
                    GlassModeFilterImages = !enable;
                });
            });
        }

        /// <summary>
        /// True only when glass mode is on and its renderer process is still alive.
        /// </summary>
        private bool IsGlassEffectRunning()
        {
            return IsGlassMode && _rendererManager != null && _rendererManager.IsStillRunning();
        }

        /// <summary>
        /// Refreshes the toolbar's glass button only when the toolbar is open for this window, then
        /// shows the error.
        /// </summary>
        private void OnGlassRequestFailure(string errorMessage)
        {
            WpfHelpers.RunInUiThread(() =>
            {
                if (WindowManager.ToolBarMenu.IsShown && WindowManager.ToolBarMenu.Hwnd == Hwnd)
                {
                    WindowManager.ToolBarMenu.UpdateGlassButtonUI();
                }

                App.ToastManager.ShowError(Unclassified.TxLib.Tx.T("Operation failed_ Error") + " " + errorMessage);
            }, enableCustomSwitchFrame: false);
        }

        /// <summary>
        /// The glass setters share one pattern: without a live renderer the value is stored and
        /// glass mode started with it; with one, the value is sent live and stored only if
        /// accepted.
        /// </summary>
        public void GlassSetBlur(int level)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassBlurLevel = level;
                    EnableGlassMode();
                }
                else if (_rendererManager.SetBlurLevel(level))
                {
                    GlassBlurLevel = level;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to set blur level"));
                }
            }, enableCustomSwitchFrame: false);
        }

        /// <summary>
        /// Same pattern as GlassSetBlur for the brightness level.
        /// </summary>
        public void GlassSetBrightness(double level)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassBrightnessLevel = level;
                    EnableGlassMode();
                }
                else if(_rendererManager.SetBrightnessLevel(level))
                {
                    GlassBrightnessLevel = level;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to set brightness level"));
                }
            }, enableCustomSwitchFrame: false);
        }
        /// <summary>
        /// Same pattern, sending the background level through the renderer's SetOpacityLevel.
        /// </summary>
        public void GlassSetBackground(double level)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassBackgroundLevel = level;
                    EnableGlassMode();
                }
                else if (_rendererManager.SetOpacityLevel(level))
                {
                    GlassBackgroundLevel = level;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to set opacity level"));
                }
            }, enableCustomSwitchFrame: false);
        }
        /// <summary>
        /// Same pattern for the dark background switch.
        /// </summary>
        public void GlassSetDarkBackground(bool enable)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassIsDarkBackground = enable;
                    EnableGlassMode();
                }
                else if (_rendererManager.SetDarkBackground(enable))
                {
                    GlassIsDarkBackground = enable;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to enable dark background mode"));
                }
            }, enableCustomSwitchFrame: false);
        }
        /// <summary>
        /// Same pattern for the images level.
        /// </summary>
        public void GlassSetImageLevel(double level)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassImagesLevel = level;
                    EnableGlassMode();
                }
                else if (_rendererManager.SetImagesLevel(level))
                {
                    GlassImagesLevel = level;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to configure opacity level for images"));
                }
            }, enableCustomSwitchFrame: false);
        }
        /// <summary>
        /// Same pattern, sending the texts level through SetExtraTextBrightness.
        /// </summary>
        public void GlassSetTextLevel(double level)
        {
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                if (IsGlassEffectRunning() == false)
                {
                    GlassTextsLevel = level;
                    EnableGlassMode();
                }
                else if (_rendererManager.SetExtraTextBrightness(level))
                {
                    GlassTextsLevel = level;
                }
                else
                {
                    // Revert changes made in UI
                    OnGlassRequestFailure(Unclassified.TxLib.Tx.T("Failed to configure opacity level for texts"));
                }
            }, enableCustomSwitchFrame: false);
        }

        /// <summary>
        /// Shrink box items ignore the request; a shrunk window is closed through its shrink
        /// manager, other windows receive WM_CLOSE.
        /// </summary>
        public void CloseWindow()
        {
            if (ShrinkParentWindow != null) return;

            if (IsShrinkMode)
            {
                ShrinkManagerItem?.CloseWindow();
                return;
            }
            _ = SendMessage(Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// A shrunk window is minimized by stopping its shrink box with both flags set instead of
        /// minimizing Hwnd directly.
        /// </summary>
        public void MinimizeWindow()
        {
            if (ShrinkParentWindow != null) return;

            if (IsShrinkMode)
            {
                ShrinkManagerItem?.Stop(true, true);
                return;
            }
            _ = ShowWindow(Hwnd, SW_MINIMIZE);
        }

        /// <summary>
        /// Reads the cached style, so the answer is only as fresh as the last UpdateWinPosAndStyle.
        /// </summary>
        public bool IsMinimized()
        {
            return (WindowStyle & WS_MINIMIZE) != 0;
        }

        /// <summary>
        /// For a shrink box item the toolbar window takes the foreground.
        /// </summary>
        public void OnToolbarShownEvent()
        {
            if (ShrinkParentWindow != null)
            {
                SetForegroundWindow(WindowManager.ToolBarMenu.Hwnd);
            }
        }

        /// <summary>
        /// Copies the live feature state into WindowSettings, then adds the entry or saves the
        /// existing one, so later windows of this process start the same way. Requires activation.
        /// </summary>
        public void SaveWindowConfig()
        {
            if (!App.ActivationManager.IsActivated)
            {
                YesNoDialog.ShowNotActivatedYesNoDialog();
                return;
            }

            // Autosave is paused so the many property writes below do not each trigger a save.
            Settings.DisableAutoSave();

            WindowSettings.FeaturesSettings.SetTop.Enable = IsSetTopMode;

            WindowSettings.FeaturesSettings.DarkMode.Enable = IsDarkMode;
            WindowSettings.FeaturesSettings.DarkMode.AutoDisable = DarkModeAutoDisable;
            WindowSettings.FeaturesSettings.DarkMode.FilterImages = DarkModeFilterImages;

            WindowSettings.FeaturesSettings.GlassMode.Enable = IsGlassMode;
            WindowSettings.FeaturesSettings.GlassMode.BackgroundLevel = GlassBackgroundLevel;
            WindowSettings.FeaturesSettings.GlassMode.BlurLevel = GlassBlurLevel;
            WindowSettings.FeaturesSettings.GlassMode.BrightnessLevel = GlassBrightnessLevel;
            WindowSettings.FeaturesSettings.GlassMode.DarkBackground = GlassIsDarkBackground;
            WindowSettings.FeaturesSettings.GlassMode.ImagesLevel = GlassImagesLevel;
            WindowSettings.FeaturesSettings.GlassMode.TextsLevel = GlassTextsLevel;
            WindowSettings.FeaturesSettings.GlassMode.FilterImages = GlassModeFilterImages;

            if (ShrinkManagerItem != null) 
            {
                WindowSettings.FeaturesSettings.ShrinkMode.KeepResizeRatio = ShrinkManagerItem.KeepResizeRatio;
                WindowSettings.FeaturesSettings.ShrinkMode.EnableLivePreview = ShrinkManagerItem.IsLivePreviewMode;
            }

            WindowSettings.FeaturesSettings.Opacity.Enable = IsOpacityMode;
            WindowSettings.FeaturesSettings.Opacity.OpacityLevel = OpacityLevel;
            WindowSettings.FeaturesSettings.Opacity.EnableClickThrough = IsClickThrough;

            Settings.EnableAutoSave();
            // A new entry is added to the settings; an existing one is already the object just
            // edited and only needs saving.
            if (Settings.Values.GetWindowSettings(ProcessName) == null)
            {
                Settings.Values.AddWindowSettings(WindowSettings);
            }
            else
            {
                Settings.Save();
            }

            HaveSpecificSettings = true;

            App.ToastManager.Show(type: NotificationType.Information, title: Unclassified.TxLib.Tx.T("Configuration saved"), message: string.Format(Unclassified.TxLib.Tx.T("Configuration saved for window X"), GetTitleWithProcessName()));
        }

        /// <summary>
        /// Removes the saved entry and reloads, so global settings take over again; features
        /// already running are not switched off.
        /// </summary>
        public void DeleteWindowConfig()
        {
            if (!HaveSpecificSettings) return;

            Settings.Values.DeleteWindowSettings(ProcessName);
            HaveSpecificSettings = false;

            ReloadSettings();

            App.ToastManager.Show(type: NotificationType.Information, title: Unclassified.TxLib.Tx.T("Configuration deleted"), message: string.Format(Unclassified.TxLib.Tx.T("Configuration deleted for window X"), GetTitleWithProcessName()));
        }

        /// <summary>
        /// Adds the entry only if none exists for this process name; nothing is saved otherwise.
        /// </summary>
        public void SaveSettings()
        {
            if (Settings.Values.GetWindowSettings(ProcessName) == null)
            {
                Settings.Values.AddWindowSettings(WindowSettings);
            }
        }

        /// <summary>
        /// Produces the title in quotes followed by the process name in parentheses, e.g. "Notes"
        /// (notepad.exe).
        /// </summary>
        public string GetTitleWithProcessName()
        {
            return '"' + GetWindowText(Hwnd) + '"' + " (" + ProcessName + ")";
        }

        public string GetTitle()
        {
            return GetWindowText(Hwnd);
        }

        /// <summary>
        /// A non-null programId field takes priority; otherwise the UWP package full name is used
        /// when a package was found, else ProcessName.
        /// </summary>
        private string GetProgramId()
        {
            if (programId != null)
            {
                return programId;
            }

            if (UwPackage == null)
            {
                return ProcessName;
            }
            else
            {
                return UwPackage.FullName;
            }
        }

        /// <summary>
        /// Prefers the UWP package icon and falls back to the process icon; shrink box items have
        /// no process and get null.
        /// </summary>
        private Icon? GetWindowIcon()
        {
            if (windowIconLoaded)
            {
                return windowIcon;
            }
            // Marked as loaded before the lookups so a failure is not retried on every read.
            windowIconLoaded = true;
            if (process == null)
            {
                return null;
            }

            windowIcon = UwpHelpers.GetIconFromUwpApp(UwPackage);
            if (windowIcon != null) return windowIcon;

            windowIcon = GetProcessIcon(process);
            return windowIcon;
        }

        /// <summary>
        /// Timer tick: one final check that never schedules another, after which the timer stops.
        /// </summary>
        private void HandleFutureUpdateIsSnappedProperty(object? sender, EventArgs e)
        {
            UpdateIsSnappedProperty(snappedPropertySnappedAction, setFutureUpdate: false);
            snappedPropertyTimer.Stop();
        }

        /// <summary>
        /// The first call in a burst stores the callback and starts the timer; later calls restart
        /// the countdown and keep the stored callback.
        /// </summary>
        private void SetFutureUpdateIsSnappedProperty(Action? onSnapped = null)
        {
            if (!snappedPropertyTimer.IsEnabled)
            {
                snappedPropertySnappedAction = onSnapped;
                snappedPropertyTimer.Start();
            }
            else
            {
                snappedPropertyTimer.Stop();
                snappedPropertyTimer.Start();
            }
        }

        /// <summary>
        /// A window counts as snapped when its rectangle differs from the restore position in its
        /// placement. Windows clearly inside the work area or maximized are not snapped, and get a
        /// delayed recheck when setFutureUpdate is true.
        /// </summary>
        private void UpdateIsSnappedProperty(Action? onSnapped = null, bool setFutureUpdate = true)
        {
            if ((WindowStyle & WS_MAXIMIZE) != 0)
            {
                IsSnapped = false;
                if (setFutureUpdate)
                {
                    SetFutureUpdateIsSnappedProperty(onSnapped);
                }
                return;
            }

            // At 96 DPI the cached geometry is used; at other scales the DWM frame bounds are
            // read, since they match the work area coordinates.
            if (WpfHelpers.Dpi == 96)
            {
                if (X > MonitorInfo.rcWork.Left
                    && Y > MonitorInfo.rcWork.Top
                    && X + XSize < MonitorInfo.rcWork.Right
                    && Y + YSize < MonitorInfo.rcWork.Bottom)
                {
                    IsSnapped = false;
                    if (setFutureUpdate)
                    {
                        SetFutureUpdateIsSnappedProperty(onSnapped);
                    }
                    return;
                }
            }
            else
            {
                RECT dwmRect = new();
                if (DwmGetWindowRect(Hwnd, ref dwmRect)
                        && dwmRect.Left > MonitorInfo.rcWork.Left
                        && dwmRect.Top > MonitorInfo.rcWork.Top
                        && dwmRect.Right < MonitorInfo.rcWork.Right
                        && dwmRect.Bottom < MonitorInfo.rcWork.Bottom)
                {
                    IsSnapped = false;
                    if (setFutureUpdate)
                    {
                        SetFutureUpdateIsSnappedProperty(onSnapped);
                    }
                    return;
                }
            }

            var windowRect = new RECT();
            if (GetWindowRect(Hwnd, ref windowRect) == false)
            {
                return;
            }

            var windowPlacement = new WINDOWPLACEMENT();
            if (GetWindowPlacement(Hwnd, ref windowPlacement) == false)
            {
                return;
            }

            // Any difference in left, top, width or height between the restore rectangle and the
            // current rectangle counts as snapped.
            IsSnapped = windowPlacement.NormalPosition.Left != windowRect.Left
                || windowPlacement.NormalPosition.Top != windowRect.Top
                || (windowPlacement.NormalPosition.Right - windowPlacement.NormalPosition.Left)
                    != (windowRect.Right - windowRect.Left)
                || (windowPlacement.NormalPosition.Bottom - windowPlacement.NormalPosition.Top)
                    != (windowRect.Bottom - windowRect.Top);
            // A snapped result only runs the callback from the delayed check; the immediate check
            // leaves the redraw to its caller.
            if (IsSnapped == false)
            {
                if (setFutureUpdate)
                {
                    SetFutureUpdateIsSnappedProperty(onSnapped);
                }
            }
            else if (setFutureUpdate == false && onSnapped != null)
            {
                onSnapped();
            }
        }

        /// <summary>
        /// Only the button height is refreshed here; the width comes from
        /// UpdateCaptionButtonsSysMetrics.
        /// </summary>
        private void UpdateCaptionButtonsInfo()
        {
            UpdateTitlebarMinimizeButtonHeightProperty();
        }

        /// <summary>
        /// Scales the SM_CXSIZE metric for the window's DPI by 1.26, e.g. a metric of 40 gives an
        /// estimated button width of 50.4.
        /// </summary>
        private void UpdateCaptionButtonsSysMetrics()
        {
            CaptionButtonDefaultWidth = Win32Native.GetSystemMetricsForDpi(
                Win32Native.SysMetric.SM_CXSIZE, (uint)Win32Native.GetDpiForWindow(Hwnd)) * 1.26;
        }
        
        private void UpdateTitlebarMinimizeButtonHeightProperty()
        {
            Win32Native.RECT retRect = new();

            // On windows 11 when not minimized, this can retrieve 0 height for the 
            // area of caption buttons. In that case we try the other methods
            if (DwmGetWindowTitlebarCaptionButtonBounds(Hwnd, ref retRect))
            {
                int result = retRect.Bottom - retRect.Top;
                if (result > 0)
                {
                    TitleBarMinimizeButtonHeight = result;
                    return;
                }
            }

            // Index 2 of the TITLEBARINFOEX rectangles is the minimize button; a zero-height
            // rectangle falls through to the whole titlebar height.
            Win32Native.RECT minimizeButtonRect = GetTitleBarInfoEx(Hwnd).rgrect[2];
            if (minimizeButtonRect.Bottom - minimizeButtonRect.Top > 0)
            {
                TitleBarMinimizeButtonHeight = minimizeButtonRect.Bottom - minimizeButtonRect.Top;
                return;
            }

            Win32Native.TITLEBARINFO titlebarInfo = new();
            if (GetTitleBarInfo(Hwnd, ref titlebarInfo))
            {
                int result = titlebarInfo.rcTitleBar.Bottom - titlebarInfo.rcTitleBar.Top;
                if (result > 0)
                {
                    TitleBarMinimizeButtonHeight = result;
                    return;
                }
            }

            {
                // Last fallback: the system caption height for the window's DPI.
                int dpi = Win32Native.GetDpiForWindow(Hwnd);
                TitleBarMinimizeButtonHeight = Win32Native.GetSystemMetricsForDpi(
                    Win32Native.SysMetric.SM_CYCAPTION, (uint)dpi);
            }
        }
        
        /// <summary>
        /// Latching check: once a visible minimize button is found the property stays true and
        /// later calls return at once.
        /// </summary>
        public void UpdateHaveVisibleMinimizeButtonProperty(IntPtr childWinAtPoint)
        {
            // this only supports titlebar buttons located on top of a window. 
            // We don't support a window that have those buttons
            // on the left or right side.
            
            if (childWinAtPoint == IntPtr.Zero) return;
            if (HaveVisibleMinimizeButton) return;

            // A positive result is accepted directly for standard titlebars, but custom titlebars
            // also need a hit-test under the cursor.
            bool res = MayHaveVisibleMinimizeButton(childWinAtPoint);
            if (res)
            {
                if (IsCustomTitlebar == false)
                {
                    HaveVisibleMinimizeButton = true;
                    return;
                }
                else
                {
                    if (IsMouseAboveMinimizeButton())
                    {
                        HaveVisibleMinimizeButton = true;
                        return;
                    }
                }
            }
            
            // A child already probed is not probed again, whatever the outcome was.
            if (updateHasVisibleMinBtn_checkedHwnds.Contains(childWinAtPoint))
            {
                return;
            }

            Win32Native.RECT rectTmp = new();
            // The DWM frame bounds are tried first, with GetWindowRect as fallback.
            var success = DwmGetWindowRect(childWinAtPoint, ref rectTmp);
            if (!success)
            {
                success = GetWindowRect(childWinAtPoint, ref rectTmp);
            }

            if (success)
            {
                //  This is assuming the minimize button is positioned close to the right side edge where 
                //  the close button is located, each button of width around system scroll bar width.
                //  It would be better to just use the logical position, but in some examples from old versions of 
                //  Windows, they are not positioned properly compared to new ones.

                {
                    // Probe points sit 3.4 times SM_CXSIZE in from an edge, e.g. metric 40 gives
                    // 136 pixels, at the minimize button's height below the top.
                    int dpi = Win32Native.GetDpiForWindow(Hwnd);
                    double xmin1CoordFromR1 = Win32Native.GetSystemMetricsForDpi(
                        Win32Native.SysMetric.SM_CXSIZE, (uint)dpi) * 3.4;
                    // The probe point is hit-tested on whichever window of this root lies under
                    // it; it returns HTMINBUTTON only where a minimize button is.
                    var point = new POINT((int)(rectTmp.Right - xmin1CoordFromR1), rectTmp.Top + TitleBarMinimizeButtonHeight);
                    var hoverWin = childWinAtPoint;

                    var winAtPoint = WindowFromPoint(point);
                    if (winAtPoint != IntPtr.Zero 
                        && winAtPoint != childWinAtPoint
                        && GetAncestor(winAtPoint, GA_ROOT) == Hwnd)
                    {
                        hoverWin = winAtPoint;
                    }
                    if ((hoverWin == childWinAtPoint && res)
                            || MayHaveVisibleMinimizeButton(hoverWin))
                    {
                        if (SendMessage(hoverWin, WM_NCHITTEST, IntPtr.Zero,
                            MAKELPARAM((long)(rectTmp.Right - xmin1CoordFromR1), rectTmp.Top + TitleBarMinimizeButtonHeight)) == INT_HTMINBUTTON)
                        {
                            HaveVisibleMinimizeButton = true;
                            return;
                        }
                    }

                    // Same probe mirrored from the left edge, for windows whose caption buttons
                    // are on the left.
                    hoverWin = childWinAtPoint;
                    point.X = (int)(rectTmp.Left + xmin1CoordFromR1);
                    point.Y = rectTmp.Top + TitleBarMinimizeButtonHeight;
                    winAtPoint = WindowFromPoint(point);
                    if (winAtPoint != IntPtr.Zero
                        && winAtPoint != childWinAtPoint
                        && GetAncestor(winAtPoint, GA_ROOT) == Hwnd)
                    {
                        hoverWin = winAtPoint;
                    }
                    if ((hoverWin == childWinAtPoint && res)
                            || MayHaveVisibleMinimizeButton(hoverWin))
                    {
                        if (SendMessage(hoverWin, WM_NCHITTEST, IntPtr.Zero,
                            MAKELPARAM(point.X, point.Y)) == INT_HTMINBUTTON)
                        {
                            HaveVisibleMinimizeButton = true;
                            return;
                        }
                    }


                    // Sometimes above methods doesn't cover the cases (as in Youtube while in full screen mode)
                    // However with full screen mode, the titlebar is usually invisible when the mouse is not 
                    // above its valid area, the approach below that loop all pixels from minBtnWidth to minBtnHeight
                    // of the top window titlebar and se if there is a minimize button

                    if ((rectTmp.Bottom - rectTmp.Top) > TitleBarMinimizeButtonHeight)
                    {
                        rectTmp.Bottom = rectTmp.Top + TitleBarMinimizeButtonHeight;
                    }

                    // We don't need max and min to cover all the window width, since in most cases only 
                    // the title visible in the top window has a lower height, and the caption buttons has 
                    // almost all titlebar height, which is larger than starting point of xCoord below
                    // So, we restrict checking to that area between caption button width and titlebar height
                    int xStart = (int)(rectTmp.Right - xmin1CoordFromR1);
                    if (xStart < rectTmp.Left) xStart = rectTmp.Left;
                    // Only runs when the child may have a minimize button. The pixel-by-pixel scan
                    // runs on a background thread and sets the property when found; this method
                    // does not wait for it.
                    if (res)
                    {
                        WpfHelpers.RunInNonUiThread(() =>
                        {
                            bool found = false;
                            for (int yCord = rectTmp.Top; yCord <= rectTmp.Bottom; yCord++)
                            {
                                for (int xCord = xStart; xCord <= rectTmp.Right; xCord++)
                                {
                                    if (SendMessage(childWinAtPoint, WM_NCHITTEST, IntPtr.Zero,
                                        MAKELPARAM(xCord, yCord)) == INT_HTMINBUTTON)
                                    {
                                        HaveVisibleMinimizeButton = true;
                                        found = true;
                                        break;
                                    }
                                }
                                if (found) break;
                            }
                        });
                    }
                }
            }

            // Recorded even when a background scan is still running, so the child is not scanned
            // twice.
            updateHasVisibleMinBtn_checkedHwnds.Add(childWinAtPoint);
        }

        /// <summary>
        /// Computed once and cached; false on systems older than Windows 11.
        /// </summary>
        private bool GetIsRoundedCorners()
        {
            if (isRoundedCorners == null)
            {
                isRoundedCorners = WindowManager.IsWindows11OrLater && IsWindowHaveRoundedCornersStyle(Hwnd);
            }
            return (bool)isRoundedCorners;
        }

        /// <summary>
        /// Computed once and cached.
        /// </summary>
        private bool GetIsCustomTitlebar()
        {
            if (isCustomTitlebar == null)
            {
                isCustomTitlebar = Win32Wrapper.IsCustomTitlebar(Hwnd);
            }
            return isCustomTitlebar == true;
        }

        /// <summary>
        /// Any exception during the lookup is swallowed and leaves the package null; a process id
        /// of zero or less means no UWP host process.
        /// </summary>
        private AppxPackage? GetUwpPackage()
        {
            if (!getUwpPackageCalled)
            {
                try
                {
                    int uwpProcessId = UwpHelpers.GetActualUwpProcessFromWindow(Hwnd);
                    if (uwpProcessId > 0)
                    {
                        uwpPackage = AppxPackage.FromProcess(uwpProcessId);
                    }
                }
                catch (System.Exception)
                { }

                getUwpPackageCalled = true;
            }

            return uwpPackage;
        }

        /// <summary>
        /// Polled crash check for glass mode. A dead renderer is restarted with force while keeping
        /// the crash count; the fifth consecutive crash turns glass mode off and restores the
        /// window's alpha.
        /// </summary>
        public void HandleFailuresEvents()
        {
            if (IsGlassMode && _rendererManager != null)
            {
                if (_rendererManager.IsStillRunning() == false)
                {
                    RendererCrashCount++;

                    // Counts 1 to 4 retry; reaching 5 stops retrying and resets the counter.
                    if (RendererCrashCount < 5)
                    {
                        EnableGlassMode(null, null, force: true, resetCrashCount: false);
                    }
                    else
                    {
                        log.Error("RendererManager crashed {0} times. Disabling glass mode feature", 5);

                        if (GetWindowOpacity(Hwnd) != OpacityLevel)
                        {
                            log.Warn("The opacity level was not restored. Restoring");
                            SetWindowOpacity(Hwnd, OpacityLevel);
                        }

                        IsGlassMode = false;
                        RendererCrashCount = 0;
                        App.ToastManager.ShowError(string.Format("Failed to restart dark mode effect more than {0} times.", 5));
                    }
                }
            }
        }

        /// <summary>
        /// Keeps an open, visible highlighter directly above its window after z-order changes.
        /// </summary>
        public void ProcessHighlighterFeature()
        {
            if (highlighterBox != null && highlighterBox.IsVisible == true)
            {
                UpdateHigherZPos();
            }
        }

        /// <summary>
        /// When several visible anchors share a ProgramId, all of them keep their title text shown;
        /// only active when anchors show icons only and duplicate titles are enabled.
        /// </summary>
        public void ProcessAnchorTextVisibilityForDuplicateIcons()
        {
            if (AnchorItem == null) return;
            if (!Settings.Values.Features.Anchor.ShowOnlyWindowIcon || !Settings.Values.Features.Anchor.ShowTitleForDuplicateIcons)
            {
                return;
            }

            // A shown anchor joins its ProgramId list; once there are two or more, every anchor in
            // the list shows its text.
            if (AnchorItem.IsShown)
            {
                if (WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId) == false)
                {
                    WindowManager.VisibleAnchorsPerProcess[ProgramId] = new List<WindowItem> { this };
                }
                else
                {
                    var items = WindowManager.VisibleAnchorsPerProcess[ProgramId];

                    // Already in the list means the text was handled before, so nothing is redone.
                    if (items.Contains(this)) return;
                    items.Add(this);

                    foreach (var item in items)
                    {
                        if (item.AnchorItem != null)
                        {
                            item.AnchorItem.MainControl.ShowTextAnywayAfterMouseLeave = true;
                            item.AnchorItem.AnimateShowText();
                        }
                    }

                }
            }
            else
            {
                // A hidden anchor leaves the list; if one anchor remains its text is hidden, and
                // an empty list is removed.
                AnchorItem.MainControl.ShowTextAnywayAfterMouseLeave = false;

                if (WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId) == false)
                {
                    return;
                }
                    
                var items = WindowManager.VisibleAnchorsPerProcess[ProgramId];

                if (items.Contains(this))
                {
                    items.Remove(AnchorItem.WindowItem);
                }

                if (items.Count == 1)
                {
                    var item = items.FirstOrDefault();
                    if (item != null)
                    {
                        item.AnchorItem.AnimateHideText();
                    }
                }
                else if (items.Count <= 0)
                {
                    WindowManager.VisibleAnchorsPerProcess.Remove(ProgramId);
                }
            }
        }

        /// <summary>
        /// Shows or hides this window's anchor. windowIndex is this window's position in
        /// WindowManager.Windows, and anchorCount counts anchors shown so far in the pass and
        /// increases when this one is kept.
        /// </summary>
        public void ProcessAnchorVisibility(int windowIndex, ref int anchorCount)
        {
            if (ShrinkParentWindow != null) return;

            // The anchor stays only when the window is on the current desktop, under
            // AnchorMaxCount (0 means no limit), not shrunk, not minimized and fully covered by
            // windows earlier in the list, and anchors are not in hidden mode.
            if (!(IsOnCurrentVirtualDesktop
                    && (Settings.Values.Features.Anchor.AnchorMaxCount == 0
                    || (anchorCount + 1) <= Settings.Values.Features.Anchor.AnchorMaxCount)
                    && IsShrinkMode == false
                    && IsWindowMinimized(Hwnd) == false
                    && IsWindowFullyCoveredByOtherWindows(windowIndex))
                    || WindowManager.IsAnchorsHiddenMode)
            {
                if (AnchorItem != null && AnchorItem.IsShown)
                {
                    // The anchor is removed from auto-move tracking before hiding so the mover
                    // does not reposition it.
                    Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
                    Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteStaticScreenElementHwnd(AnchorItem.NativeHwnd);

                    WpfHelpers.RunInUiThread(() =>
                    {
                        if (AnchorItem != null && AnchorItem.IsShown)
                        {
                            // The screen element is kept in hidden mode so the anchor returns to
                            // the same element when anchors reappear.
                            if (WindowManager.IsAnchorsHiddenMode == false)
                            {
                                AnchorItem.ScreenElement = null;
                            }
                            AnchorItem.Hide();
                            ProcessAnchorTextVisibilityForDuplicateIcons();
                        }
                    }, enableCustomSwitchFrame: false);
                }
            }
            else
            {
                // The count is copied because a ref parameter cannot be captured by the lambda.
                int anchorCountCached = anchorCount;
                WpfHelpers.RunInUiThread(() =>
                {
                    bool shownAnchor = false;
                    bool firstCreated = false;
                    if (AnchorItem == null)
                    {
                        // A new anchor starts far off screen so it is not seen at a wrong spot
                        // before positioning; clearing AnchorItem on Closed lets the next pass
                        // create a fresh one.
                        AnchorItem = new AnchorItem(this) { Left = -9999, Top = -9999 };
                        AnchorItem.Closed += (object? sender, EventArgs args) =>
                        {
                            AnchorItem = null;
                        };
                        firstCreated = true;
                    }

                    // To ensure better responsive animation, its called before .Show()
                    // since when its shown, it starts introduction animation 
                    AnchorItem.MainControl.ProcessEmphasis(anchorCountCached, forceProcess: false);

                    // Only a hidden anchor is shown, and only then are its placement and auto-move
                    // registration done.
                    if (AnchorItem.Visibility != Visibility.Visible)
                    {
                        shownAnchor = true;
                        AnchorItem.Show();
                        ProcessAnchorTextVisibilityForDuplicateIcons();
                    }
                    AnchorItem.UpdateText();

                    // Placement waits until the dispatcher is idle and then moves to a background
                    // thread, so the intro animation can run first.
                    if (shownAnchor)
                    {
                        // Ensure other actions below are delayed until intro animation is finished 
                        App.Instance.Dispatcher.BeginInvoke(() =>
                        {
                            WpfHelpers.RunInNonUiThread(() =>
                            {
                                if (AnchorItem == null) return;
                                AnchorItem.UpdateCurrentRect();

                                int virtualXSize = AnchorItem.VirtualXSize;
                                int virtualYSize = AnchorItem.VirtualYSize;

                                int startXCoord, startYCoord;

                                // A new anchor starts at the configured side of the work area or
                                // centred on the window horizontally, and is always centred
                                // vertically.
                                if (firstCreated)
                                {
                                    switch (Settings.Values.Features.Anchor.PreferredLocation)
                                    {
                                        case UI.Features.AutoMove.PreferredLocation.Left:
                                            startXCoord = MonitorInfo.rcWork.Left;
                                            break;
                                        case UI.Features.AutoMove.PreferredLocation.Right:
                                            startXCoord = MonitorInfo.rcWork.Right - virtualXSize;
                                            break;
                                        default:
                                            startXCoord = X + XSize / 2 - virtualXSize / 2;
                                            break;
                                    }
                                    startYCoord = Y + YSize / 2 - virtualYSize / 2;
                                }
                                else
                                {
                                    // in this case, EnsurePositionThreadSafe will return it to 
                                    // the previous position
                                    startYCoord = AnchorItem.VirtualY;
                                    startXCoord = AnchorItem.VirtualX;
                                }

                                // Ensure that below, there is enough space for this window 
                                // or otherwise move other windows down
                                lock (WindowManager.Windows)
                                {
                                    // Pushes the start point below any overlapping shown anchor
                                    // and rescans, e.g. an anchor at Y 200 with height 60 moves
                                    // this one to Y 261, until nothing overlaps.
                                    while (true)
                                    {
                                        var fail = false;
                                        foreach (var anchorWindow in WindowManager.Windows)
                                        {
                                            if (anchorWindow != this 
                                                && anchorWindow.AnchorItem != null 
                                                && anchorWindow.AnchorItem.IsShown)
                                            {
                                                anchorWindow.AnchorItem.UpdateCurrentRect();

                                                if (startXCoord <= anchorWindow.AnchorItem.VirtualX + anchorWindow.AnchorItem.VirtualXSize
                                                        && (startXCoord + virtualXSize) >= anchorWindow.AnchorItem.VirtualX
                                                        && startYCoord <= anchorWindow.AnchorItem.VirtualY + anchorWindow.AnchorItem.VirtualYSize
                                                        && (startYCoord + virtualYSize) >= anchorWindow.AnchorItem.VirtualY)
                                                {
                                                    startYCoord = anchorWindow.AnchorItem.VirtualY + anchorWindow.AnchorItem.VirtualYSize + 1;
                                                    fail = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (fail == false)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // ensure auto-moved position (if exists) doesn't go beyond monitor bottom
                                if (startYCoord > MonitorInfo.rcWork.Bottom)
                                {
                                    startYCoord = MonitorInfo.rcWork.Bottom - virtualYSize;
                                }

                                AnchorItem.VirtualEnsurePositionThreadSafe(startXCoord, startYCoord);

                                // With auto-move the anchor is registered as movable (reusing its
                                // element if it had one); without it the anchor's handle is
                                // registered as a static screen element.
                                if (Settings.Values.Features.Anchor.EnableAutoMove)
                                {
                                    if (AnchorItem.ScreenElement == null)
                                    {
                                        AnchorItem.ScreenElement = Managers.AutoMovableWinsManager.AutoMovableWinsManager.AddAutoMoveableWindow(
                                                AnchorItem, AnchorItem, AnchorItem.NativeHwnd, startXCoord, startYCoord, animateToStart: !Settings.Values.Features.Anchor.KeepLocation);
                                    }
                                    else
                                    {
                                        Managers.AutoMovableWinsManager.AutoMovableWinsManager.AddWpfScreenElement(AnchorItem.ScreenElement);
                                    }
                                }
                                else
                                {
                                    Managers.AutoMovableWinsManager.AutoMovableWinsManager.AddScreenStaticElementHwnd(AnchorItem.NativeHwnd);
                                }
                            }, enableCustomSwitchFrame: true);
                        }, DispatcherPriority.ApplicationIdle);
                    }
                }, enableCustomSwitchFrame: false);
                // Counts the anchor at once, although it is shown asynchronously, so later windows
                // in the same pass see the right count.
                anchorCount++;
            }

        }

        /// <summary>
        /// Polled shrink maintenance, skipped during transitions and for windows never shrunk.
        /// </summary>
        public void ProcessShrinkFeature()
        {
            if (ShrinkStateChanging || ShrinkManagerItem == null) return;
            
            if (IsShrinkMode)
            {
                // In live preview the original window is hidden again when the mouse interacts and
                // its visibility was restored.
                if (ShrinkManagerItem.IsLivePreviewMode
                    && ShrinkManagerItem.IsMouseInteract
                    && ShrinkManagerItem.IsVisibilityRestored())
                {
                    ShrinkManagerItem.ReHideOriginalWindow();
                }

                ShrinkManagerItem.Process();
            }
            else
            {
                // When not shrunk and no mouse button is held, an original window whose visibility
                // was not restored gets up to two unhide attempts, skipped while dark or glass
                // rendering runs.
                bool isMonitorMouse = System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.None && IsMinimized() == false;
                if (isMonitorMouse && IsGlassMode == false && IsDarkMode == false 
                        && ShrinkManagerItem.IsVisibilityRestored() == false)
                {
                    if (++shrinkVisibilityRecoverAttempts <= 2)
                    {
                        ShrinkManagerItem.UnHideOriginalWindow();
                    }
                }
            }
        }

        public void Process()
        {
        }

        /// <summary>
        /// The mismatch is measured before any settings are reloaded, so a dark mode running with
        /// different options gets restarted.
        /// </summary>
        public void OnActivationStateChanged()
        {
            ShrinkManagerItem?.OnActivationStateChanged();

            bool restartDarkModeRequired = DarkModeFilterImages != Settings.Values.Features.DarkMode.FilterImages
                || DarkModeAutoDisable != Settings.Values.Features.DarkMode.AutoDisable;

            if (App.ActivationManager.IsActivated)
            {
                ReloadSettings();
                if (IsDarkMode && restartDarkModeRequired)
                {
                    DisableDarkMode(() =>
                    {
                        EnableDarkMode(resetCrashCount: true);
                    }, showNotification: true);
                }
            }
            else
            {
                // Without activation the premium options are cleared and glass mode and the anchor
                // are turned off.
                DarkModeFilterImages = DarkModeAutoDisable = false;
                if (IsDarkMode && restartDarkModeRequired)
                {
                    DisableDarkMode(() =>
                    {
                        EnableDarkMode(resetCrashCount: true);
                    }, showNotification: true);
                }

                if (IsGlassMode)
                {
                    DisableGlassMode();
                }

                if (AnchorItem != null)
                {
                    DisableAnchorItem();
                }
            }
        }

        /// <summary>
        /// When not shrunk, the shrink manager drops its default settings; when shrunk, updated
        /// global settings are applied only if asked.
        /// </summary>
        public void OnShrinkSettingsChanged(bool reloadSomeSettingsNow)
        {
            if (ShrinkManagerItem == null) return;

            if (!IsShrinkMode)
            {
                ShrinkManagerItem.UnloadDefaultSettings();
                return;
            }

            if (reloadSomeSettingsNow)
            {
                ShrinkManagerItem.ApplyUpdatedGlobalSettings();
            }
        }

        /// <summary>
        /// Runs on the UI thread when the window first appears, recovering a shrink box left from
        /// an earlier run.
        /// </summary>
        public void OnWindowAdded()
        {
            if (ShrinkParentWindow != null) return;

            WpfHelpers.EnsureRunInUiThread(() =>
            {
                // A recovered shrink box resets opacity to the global default and restarts
                // shrinking for this window.
                ShrinkManagerItem = ShrinkManagerItem.LoadLostShrinkBox(this);
                if (ShrinkManagerItem != null)
                {
                    OpacityLevel = Settings.Values.Features.OpacityMode.OpacityLevel;
                    IsOpacityMode = false;

                    ShrinkManagerItem.Start(null, (error) =>
                    {
                        App.ToastManager.ShowError("Failed to recover window " + GetTitleWithProcessName() + ". Error: " + error);
                    }, true);
                    IsShrinkMode = true;
                }
                // A visible window of a process tracked for shrinking is centred if it sits too
                // far off screen; a process with no boxes left is also dropped from the tracked
                // list.
                if (!IsShrinkMode && (WindowStyle & WS_MINIMIZE) == 0)
                {
                    if (ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
                    {
                        if (ShrinkManagerItem.IsWindowIsTooOffscreen(this))
                        {
                            Win32Wrapper.CenterWindow(Hwnd, Win32Native.GetDesktopWindow());
                        }
                    }
                    else if (Values.ShrinkFeature.Processes.Contains(ProcessName))
                    {
                        if (ShrinkManagerItem.IsWindowIsTooOffscreen(this))
                        {
                            Win32Wrapper.CenterWindow(Hwnd, Win32Native.GetDesktopWindow());
                        }
                        Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
                    }
                }
            });
        }

        /// <summary>
        /// Restores or focuses the window and briefly makes it topmost to raise it, dropping
        /// topmost again unless it is set by the user.
        /// </summary>
        public void PickWindow()
        {
            lock (WindowManager.Windows)
            {
                if (IsWindowMinimized(Hwnd))
                {
                    _ = ShowWindow(Hwnd, SW_RESTORE);
                }
                else
                {
                    SetForegroundWindow(Hwnd);
                }

                SetWindowOnTop(Hwnd, true);

                if (IsSetTopMode == false)
                {
                    SetWindowOnTop(Hwnd, false);
                }
                // WM_ACTIVATE with wParam 1 tells the window it was activated.
                SendMessage(Hwnd, WM_ACTIVATE, new IntPtr(1), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Starts from this window's area and subtracts an area for each overlapping, non-minimized
        /// window at a lower index on the current desktop, chosen by which of this window's corners
        /// fall inside it; covered when nothing is left.
        /// </summary>
        public bool IsWindowFullyCoveredByOtherWindows(int thisWindowIndex)
        {
            int pixelsCoveredByOtherWindows = XSize * YSize;

            // Worked case: this window at 0,0 sized 100x100 has area 10000; a window at 50,0 sized
            // 100x100 contains the right corners, so 100 * (100 - 50) = 5000 is subtracted,
            // leaving 5000.
            for (int secondWindowIndex = thisWindowIndex - 1; secondWindowIndex >= 0; secondWindowIndex--)
            {
                var secondWindow = WindowManager.Windows[secondWindowIndex];

                bool IsPointInSecondWindow(int x, int y) => x >= secondWindow.X && x <= (secondWindow.X + secondWindow.XSize)
                        && y >= secondWindow.Y && y <= (secondWindow.Y + secondWindow.YSize);

                if (secondWindow.IsOnCurrentVirtualDesktop
                    && (secondWindow.IsMinimized() == false))
                {
                    bool topLeft = IsPointInSecondWindow(X, Y);
                    bool topRight = IsPointInSecondWindow(X + XSize, Y);
                    bool bottomLeft = IsPointInSecondWindow(X, Y + YSize);
                    bool bottomRight = IsPointInSecondWindow(X + XSize, Y + YSize);

                    int w;
                    if (topLeft && topRight && bottomLeft && bottomRight)
                    {
                        w = secondWindow.XSize * secondWindow.YSize;
                    }
                    else if (topLeft && topRight)
                    {
                        w = secondWindow.XSize * (secondWindow.Y + secondWindow.YSize - Y);
                    }
                    else if (bottomLeft && bottomRight)
                    {
                        w = secondWindow.XSize * (Y + YSize - secondWindow.Y);
                    }
                    else if (topLeft && bottomLeft)
                    {
                        w = secondWindow.YSize * (secondWindow.X + secondWindow.XSize - X);
                    }
                    else if (topRight && bottomRight)
                    {
                        w = secondWindow.YSize * (X + XSize - secondWindow.X);
                    }
                    else if (topLeft)
                    {
                        w = (secondWindow.X + secondWindow.XSize - X) * (secondWindow.Y + secondWindow.YSize - Y);
                    }
                    else if (topRight)
                    {
                        w = (X + XSize - secondWindow.X) * (secondWindow.Y + secondWindow.YSize - Y);
                    }
                    else if (bottomLeft)
                    {
                        w = (secondWindow.X + secondWindow.XSize - X) * (Y + YSize - secondWindow.Y);
                    }
                    else if (bottomRight)
                    {
                        w = (X + XSize - secondWindow.X) * (Y + YSize - secondWindow.Y);
                    }
                    else
                    {
                        continue;
                    }

                    pixelsCoveredByOtherWindows -= w;

                    if (pixelsCoveredByOtherWindows <= 0)
                    {
                        break;
                    }
                }
            }

            if (pixelsCoveredByOtherWindows <= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops auto-moving the anchor, raises the window and reorders the top elements; the
        /// anchor is then hidden on the UI thread.
        /// </summary>
        public void OnWindowPickedFromAnchor()
        {
            AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
            PickWindow();

            // ensure toolbar is on top while anchor is on top 
            Managers.WindowManager.OnWindowsZOrderChanged();
            // previous action could make some elements (toolbar included) go below anchor item so we do this again
            Managers.WindowManager.EnsureAllTopElementsOnTop();

            // The anchor's tracking is removed again here because it may have been re-added while
            // the window was being raised.
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                if (AnchorItem != null)
                {
                    AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
                    AutoMovableWinsManager.AutoMovableWinsManager.DeleteStaticScreenElementHwnd(AnchorItem.NativeHwnd);

                    AnchorItem.ScreenElement = null;
                    AnchorItem?.Hide();
                    ProcessAnchorTextVisibilityForDuplicateIcons();
                }
                if (IsChromiumBrowserWindow)
                {
                    // hacky trick that resolves some window elements required on chromium based windows after 
                    // some operations done by the UWP (for a example, after using the UWP volume slider)
                    WindowManager.SignalShowWindowsEvent();
                }
            });
        }

        /// <summary>
        /// True while the anchor window exists and is visible.
        /// </summary>
        public bool IsShowingAnchor()
        {
            return AnchorItem != null
                && AnchorItem.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Removes the anchor from the duplicate-icon list and auto-move tracking, then closes its
        /// native window; the Closed handler clears AnchorItem.
        /// </summary>
        public void DisableAnchorItem()
        {
            if (AnchorItem == null) return;

            if (WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId))
            {
                var items = WindowManager.VisibleAnchorsPerProcess[ProgramId];
                if (items.Contains(this))
                {
                    items.Remove(this);
                }
                if (items.Any() == false)
                {
                    WindowManager.VisibleAnchorsPerProcess.Remove(ProgramId);
                }
            }

            Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
            SendMessage(AnchorItem.NativeHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Stops auto-moving and hides the anchor but keeps it for reuse.
        /// </summary>
        public void HideAnchorItem()
        {
            if (AnchorItem == null) return;

            Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
            if (AnchorItem.IsShown)
            {
                WpfHelpers.EnsureRunInUiThread(AnchorItem.Hide);
            }
        }

        /// <summary>
        /// Moves the anchor from auto-move tracking to the static element list.
        /// </summary>
        public void OnAnchorAutoMoveDisabled()
        {
            if (AnchorItem == null) return;

            Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteWindowElement(AnchorItem);
            Managers.AutoMovableWinsManager.AutoMovableWinsManager.AddScreenStaticElementHwnd(AnchorItem.NativeHwnd);
        }

        /// <summary>
        /// Registers the anchor for auto-move starting centred on this window, computed before
        /// switching to the UI thread.
        /// </summary>
        public void OnAnchorAutoMoveEnabled()
        {
            if (AnchorItem == null) return;

            Managers.AutoMovableWinsManager.AutoMovableWinsManager.DeleteStaticScreenElementHwnd(AnchorItem.NativeHwnd);
            int xStart = (int)(X + XSize / 2 - AnchorItem.ActualWidth / 2);
            int yStart = (int)(Y + YSize / 2 - AnchorItem.ActualHeight / 2);

            WpfHelpers.EnsureRunInUiThread(() => {
                if (AnchorItem == null) return;

                if (Settings.Values.Features.Anchor.EnableAutoMove)
                {
                    AnchorItem.ScreenElement = Managers.AutoMovableWinsManager.AutoMovableWinsManager.AddAutoMoveableWindow(
                            AnchorItem, AnchorItem, AnchorItem.NativeHwnd, xStart, yStart, animateToStart: !Settings.Values.Features.Anchor.KeepLocation);
                }
            });
        }

        /// <summary>
        /// Computes the caption-button data needed by the show-on-minimize-hover toolbar; skipped
        /// while minimized because the geometry is not valid then.
        /// </summary>
        public void OnShowOnMinimizeButtonEnabled()
        {
            if (IsMinimized()) return;

            UpdateCaptionButtonsInfo();
            UpdateCaptionButtonsSysMetrics();
        }
    }
}
