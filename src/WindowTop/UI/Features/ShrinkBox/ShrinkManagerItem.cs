/*
 * Shrinks a target window into a small box window (ShrinkBoxItem) and restores it later, with one
 * instance per WindowItem. Start records the window's placement and monitor, sizes and positions
 * the box, and shows it. It then hides the original window in one of two ways: by minimizing and
 * hiding it, or, in live preview mode, by making it fully transparent and parking it near the
 * bottom edge of the screen. Stop undoes this through UnHideOriginalWindow or
 * RestoreWindowAndMinimize. The state is also written as properties on the target window, so
 * LoadLostShrinkBox can rebuild an instance in recovery mode, while two static box lists and the
 * parking position are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using NLog;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.UI.Dialogs.Helpers;

namespace WindowTop.UI.Features.ShrinkBox
{
    using Settings = WindowTop.Settings;

    public class ShrinkManagerItem
    {
        /// <summary>
        /// Show commands passed to ShowWindow and to Win32Wrapper.ShowWindowNoAnimation.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_MAXIMIZE = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// SetWindowPos flags, combined below to move a window without resizing, reordering or
        /// activating it.
        /// </summary>
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_NOSENDCHANGING = 0x0400;

        /// <summary>
        /// Window style bits, tested against a window's style to learn whether it is maximized or
        /// minimized.
        /// </summary>
        private const uint WS_MAXIMIZE = 0x01000000u;
        private const uint WS_MINIMIZE = 0x20000000u;

        /// <summary>
        /// Sent synchronously by CloseWindow to ask the target window to close.
        /// </summary>
        private const int WM_CLOSE = 0x0010;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every box currently shown by any instance: Start adds a box only after it is shown
        /// successfully, and Stop removes it. CalculatePosition reads this list to avoid stacking
        /// boxes, and IsProcessHaveShrinkBoxes searches it.
        /// </summary>
        private static readonly List<ShrinkBoxItem> shrinkBoxItems = new List<ShrinkBoxItem>();

        /// <summary>
        /// Subset of the shown boxes whose window is a Chromium browser window; only its count is
        /// read, by PatchChromiumShrinkBoxesLivePreview.
        /// </summary>
        private static readonly List<ShrinkBoxItem> chromiumShrinkBoxItems = new List<ShrinkBoxItem>();

        /// <summary>
        /// Parking coordinates computed by UpdateNearOffscreenPos and shared by all instances;
        /// EnsureNearOffscreenPosition moves hidden live-preview windows to one pixel right of X
        /// and one pixel above Y.
        /// </summary>
        private static int nearOffscreenX;

        private static int nearOffscreenY;

        /// <summary>
        /// Whether the original window was maximized when it was first hidden; decides whether
        /// unhiding maximizes it again. It is saved to and loaded from the window properties.
        /// </summary>
        private bool wasMaximized;

        /// <summary>
        /// Set after the first CalculatePosition so that later Starts keep the stored box position
        /// unless that position lies on no monitor.
        /// </summary>
        private bool positionCalculated;

        /// <summary>
        /// True while rebuilding from window properties. Start then skips reading the placement,
        /// recalculating the position, hiding the window and saving the properties, and it clears
        /// the flag after a successful show.
        /// </summary>
        private bool recoveryMode;

        /// <summary>
        /// Lets Start skip LoadDefaultSettings when the constructor has already run it;
        /// UnloadDefaultSettings clears it.
        /// </summary>
        private bool defaultSettingsLoaded;

        /// <summary>
        /// Box size and top-left corner, filled from settings, from window properties or from the
        /// last shown box, and passed to ShrinkBoxItem.Show.
        /// </summary>
        private int shrinkXSize;
        private int shrinkYSize;
        private int shrinkXPos;
        private int shrinkYPos;
        /// <summary>
        /// Smallest edge the box may have; SetMinimumSize turns it into MinWidth and MinHeight.
        /// </summary>
        private int shrinkMinimumXYSize;

        /// <summary>
        /// The window's restored (non-maximized) rectangle, used to put the window back and to find
        /// its monitor.
        /// </summary>
        private Win32Native.RECT originalNonResizeWinRect;
        /// <summary>
        /// Monitor the box was last on. It starts empty, takes the window's monitor when a new box
        /// gets its default size, and takes the box's monitor in Stop.
        /// </summary>
        private Win32Native.MONITORINFO shrinkLastMonitorInfoEx = new Win32Native.MONITORINFO();
        /// <summary>
        /// Monitor the original window was on when Start ran; compared with shrinkLastMonitorInfoEx
        /// to decide whether positions must be carried to another monitor.
        /// </summary>
        private Win32Native.MONITORINFO originalWindowMonitor;
        /// <summary>
        /// Last rectangle seen for the hidden live-preview window; any change from it is reported
        /// to the box.
        /// </summary>
        private Win32Native.RECT originalWinHiddenRectForLivePreview;

        /// <summary>
        /// Registration of the box with the auto move manager; it is null while auto position is
        /// off.
        /// </summary>
        private MovingElement _wpfWindowScreenElement;
        /// <summary>
        /// Thread that owns the target window; the interact hook is installed on it and target
        /// handles are posted to it.
        /// </summary>
        private uint windowThreadId;

        private ShrinkPIPElementsMapper elementsMapper;

        public WindowItem WindowItem { get; }

        public MovingElement Element => _wpfWindowScreenElement;

        public ShrinkBoxItem ShrinkBoxItem { get; private set; }

        public bool KeepResizeRatio { get; private set; }

        public bool IsLivePreviewMode { get; private set; }

        public int OriginalWindowXPos { get; private set; }

        public int OriginalWindowYPos { get; private set; }

        public int OriginalWindowXSize { get; private set; }

        public int OriginalWindowYSize { get; private set; }

        public bool IsMouseInteract { get; private set; }

        public bool IsOriginalWinFullyTransparent { get; private set; }

        public bool IsAutoMoveEnabled { get; private set; }

        public bool IsEnableTitlebar { get; set; }

        public bool AlwaysShowTitlebar { get; private set; }

        public bool IsEnableSmartDrag { get; set; }

        public bool InteractHookInstalled { get; private set; }

        /// <summary>
        /// Settings are loaded first so that, in recovery mode, LoadFromWindowProperties can
        /// overwrite live preview mode with the stored value. A recovery Start skips
        /// HideOriginalWindowForLivePreview, which is where the parking position is normally
        /// computed, so the position is computed here instead.
        /// </summary>
        public ShrinkManagerItem(WindowItem windowItem, bool recoveryMode = false)
        {
            WindowItem = windowItem;

            // Load defaults settings so we can reference them before the box is created
            LoadDefaultSettings();

            defaultSettingsLoaded = true;

            this.recoveryMode = recoveryMode;

            if (recoveryMode)
            {
                LoadFromWindowProperties();

                UpdateNearOffscreenPos();
            }
        }

        /// <summary>
        /// Returns null when the window carries no enabled marker, so callers can test any window.
        /// Otherwise it builds an instance in recovery mode from the stored properties; Start must
        /// still be called to show the box.
        /// </summary>
        public static ShrinkManagerItem LoadLostShrinkBox(WindowItem windowItem)
        {
            if (Win32Native.GetProp(windowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED") == IntPtr.Zero)
            {
                return null;
            }

            return new ShrinkManagerItem(windowItem, true);
        }

        /// <summary>
        /// Flags are stored as 1 or 0 and sizes as integer values. The taskbar and maximized
        /// markers are set only when true, so an absent marker reads as zero and therefore false in
        /// LoadFromWindowProperties. Box position and size are truncated from the box's double
        /// values. ShrinkBoxItem must be non-null.
        /// </summary>
        public void SaveWindowProperties()
        {
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED", new IntPtr(1));

            if (WindowItem.WindowShouldHaveTaskbar)
            {
                Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_TASKBAR_BUTTON", new IntPtr(1));
            }

            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_IS_LIVE_PREVIEW", new IntPtr(IsLivePreviewMode ? 1 : 0));

            if (wasMaximized)
            {
                Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_MAXIMIZED", new IntPtr(1));
            }

            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_POS", new IntPtr((int)ShrinkBoxItem.Left));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_POS", new IntPtr((int)ShrinkBoxItem.Top));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_SIZE", new IntPtr((int)ShrinkBoxItem.Width));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_SIZE", new IntPtr((int)ShrinkBoxItem.Height));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_POS", new IntPtr(OriginalWindowXPos));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_POS", new IntPtr(OriginalWindowYPos));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_SIZE", new IntPtr(OriginalWindowXSize));
            Win32Native.SetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_SIZE", new IntPtr(OriginalWindowYSize));
        }

        /// <summary>
        /// Reverse of SaveWindowProperties; a property that was never set reads as zero. The
        /// restored rectangle is rebuilt from the stored position plus size, e.g. position (100,
        /// 50) with size 800 by 600 gives Left 100, Top 50, Right 900 and Bottom 650.
        /// </summary>
        private void LoadFromWindowProperties()
        {
            IsLivePreviewMode = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_IS_LIVE_PREVIEW") != IntPtr.Zero;
            WindowItem.WindowShouldHaveTaskbar = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_TASKBAR_BUTTON") != IntPtr.Zero;

            OriginalWindowXPos = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_POS").ToInt32();
            OriginalWindowYPos = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_POS").ToInt32();
            OriginalWindowXSize = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_SIZE").ToInt32();

            // A zero or negative stored original size falls back to 400 so the restored rectangle
            // is never empty.
            if (OriginalWindowXSize <= 0)
            {
                OriginalWindowXSize = 400;
            }

            OriginalWindowYSize = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_SIZE").ToInt32();

            if (OriginalWindowYSize <= 0)
            {
                OriginalWindowYSize = 400;
            }

            originalNonResizeWinRect = new Win32Native.RECT
            {
                Left = OriginalWindowXPos,
                Top = OriginalWindowYPos,
                Right = OriginalWindowXPos + OriginalWindowXSize,
                Bottom = OriginalWindowYPos + OriginalWindowYSize
            };

            wasMaximized = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_MAXIMIZED") != IntPtr.Zero;

            shrinkXPos = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_POS").ToInt32();
            shrinkYPos = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_POS").ToInt32();
            shrinkXSize = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_SIZE").ToInt32();

            // A zero box size makes Start apply the default size from settings instead.
            if (shrinkXSize <= 0)
            {
                shrinkXSize = 0;
            }

            shrinkYSize = Win32Native.GetProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_SIZE").ToInt32();

            if (shrinkXSize <= 0)
            {
                shrinkYSize = 0;
            }
        }

        /// <summary>
        /// Removes every property written by SaveWindowProperties, so a later LoadLostShrinkBox
        /// returns null for this window.
        /// </summary>
        private void RemoveWindowProperties()
        {
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_ENABLED");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_TASKBAR_BUTTON");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_IS_LIVE_PREVIEW");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_MAXIMIZED");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_POS");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_POS");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_X_SIZE");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_WIN_Y_SIZE");

            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_POS");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_POS");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_X_SIZE");
            Win32Native.RemoveProp(WindowItem.Hwnd, "PROP_WINDOWTOP_SHRINK_GUI_Y_SIZE");
        }

        /// <summary>
        /// Nothing is loaded while the app is not activated, so the properties keep their current
        /// values, which are false for a new instance. Per-window settings override only live
        /// preview and keep ratio; all other flags come from the global shrink settings.
        /// </summary>
        private void LoadDefaultSettings()
        {
            if (App.ActivationManager.IsActivated)
            {
                if (WindowItem.HaveSpecificSettings)
                {
                    IsLivePreviewMode = WindowItem.WindowSettings.FeaturesSettings.ShrinkMode.EnableLivePreview;
                    KeepResizeRatio = WindowItem.WindowSettings.FeaturesSettings.ShrinkMode.KeepResizeRatio;
                }
                else
                {
                    IsLivePreviewMode = Settings.Values.Features.Shrink.EnableLivePreview;
                    KeepResizeRatio = Settings.Values.Features.Shrink.KeepResizeRatio;
                }

                IsMouseInteract = Settings.Values.Features.Shrink.EnableMouseInteract;
                IsAutoMoveEnabled = Settings.Values.Features.Shrink.AutoPosition;
                IsEnableTitlebar = Settings.Values.Features.Shrink.ShowTitlebar;
                AlwaysShowTitlebar = Settings.Values.Features.Shrink.AlwaysShowTitleBar;
                IsEnableSmartDrag = Settings.Values.Features.Shrink.EnableSmartDrag;
            }
        }

        /// <summary>
        /// Created on the first request and reused after that.
        /// </summary>
        public ShrinkPIPElementsMapper LoadElementsMapper()
        {
            if (elementsMapper != null)
            {
                return elementsMapper;
            }

            elementsMapper = new ShrinkPIPElementsMapper(WindowItem);

            return elementsMapper;
        }

        /// <summary>
        /// With a box shown, activation turns on live preview and keep ratio when the settings ask
        /// for them and they are off, and deactivation turns both off on the live box. Without a
        /// box only the flags change, ready for the next Start.
        /// </summary>
        public void OnActivationStateChanged()
        {
            if (App.ActivationManager.IsActivated)
            {
                if (ShrinkBoxItem is not null)
                {
                    if ((IsLivePreviewMode == false) && Settings.Values.Features.Shrink.EnableLivePreview)
                    {
                        EnableLivePreview();
                    }

                    if ((KeepResizeRatio == false) && Settings.Values.Features.Shrink.KeepResizeRatio)
                    {
                        EnableKeepScaleRatio();
                    }
                }
                else
                {
                    IsLivePreviewMode = Settings.Values.Features.Shrink.EnableLivePreview;
                    KeepResizeRatio = Settings.Values.Features.Shrink.KeepResizeRatio;
                }
            }
            else
            {
                if (ShrinkBoxItem is not null)
                {
                    if (IsLivePreviewMode)
                    {
                        DisableLivePreview();
                    }

                    if (KeepResizeRatio)
                    {
                        DisableKeepScaleRatio();
                    }
                }
                else
                {
                    IsLivePreviewMode = KeepResizeRatio = false;
                }
            }
        }

        /// <summary>
        /// Makes the next Start reload settings.
        /// </summary>
        public void UnloadDefaultSettings()
        {
            defaultSettingsLoaded = false;
        }

        /// <summary>
        /// Creates the shrink box window, assign settings and show it on the screen
        /// </summary>
        public void Start(Action onSuccess = null, Action<string> onFailure = null, bool updatePosition = true)
        {
            log.Info("Start shrinking WindowItem");

            // Grab the current position and size of the window before any changes are made
            originalWindowMonitor = WindowItem.MonitorInfo.Clone();

            // The window placement gives the restored rectangle even when the window is maximized;
            // in recovery the rectangle already came from the stored properties.
            if (!recoveryMode)
            {
                var placement = new Win32Native.WINDOWPLACEMENT();
                Win32Native.GetWindowPlacement(WindowItem.Hwnd, ref placement);

                originalNonResizeWinRect = placement.NormalPosition;
            }

            // Load defaults settings if not yet
            if (!defaultSettingsLoaded)
            {
                LoadDefaultSettings();
            }

            // Create the box with defaults settings if it's not yet sized and positioned
            if (ShrinkBoxItem is null)
            {
                // All remaining steps run only when no box exists, so calling Start while a box is
                // shown does nothing more and invokes neither callback.
                ShrinkBoxItem = new ShrinkBoxItem(this);

                // Alloc the shrink area if the window is anew
                if (shrinkXSize == 0 || shrinkYSize == 0)
                {
                    // Both edges get the same default size, so a new box starts square; its
                    // minimum edge is taken from the box's initial width.
                    shrinkXSize = shrinkYSize = Settings.Values.Features.Shrink.ShrinkDefaultSize;

                    shrinkMinimumXYSize = (int)ShrinkBoxItem.Width;

                    shrinkLastMonitorInfoEx = WindowItem.MonitorInfo.Clone();
                }

                if (recoveryMode)
                {
                    // In recovery the minimum edge is the box width converted to virtual units.
                    shrinkMinimumXYSize = (int)WpfHelpers.DpiXConvertToVirtual(ShrinkBoxItem.Width);
                }

                // When updatePosition is false the stored box position and size are kept as they
                // are, which EnableLivePreview relies on after Stop has saved them.
                if (updatePosition && !recoveryMode)
                {
                    // Calculate new size with same ratio for KeepResizeRatio, else update size with regualar scaling.
                    if (KeepResizeRatio)
                    {
                        // The size is recalculated only when the window's size differs from the
                        // one recorded at the last Start.
                        if (OriginalWindowXSize != WindowItem.XSize || OriginalWindowYSize != WindowItem.YSize)
                        {
                            CalculateSize();
                        }
                    }

                    // Check if not already calculated or if the position is outside the window area
                    bool calculate = !positionCalculated;

                    if (!calculate)
                    {
                        var rect = new Win32Native.RECT
                        {
                            Left = shrinkXPos,
                            Top = shrinkYPos,
                            Right = shrinkXPos + shrinkXSize,
                            Bottom = shrinkYPos + shrinkYSize
                        };

                        // MONITOR_DEFAULTTONULL returns zero when the stored rectangle touches no
                        // monitor, and the position is then recalculated.
                        if (Win32Native.MonitorFromRect(ref rect, Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
                        {
                            calculate = true;
                        }
                    }

                    if (calculate)
                    {
                        CalculatePosition();
                        positionCalculated = true;
                    }

                    // Recorded after positioning so that the next Start can compare the window's
                    // size against it.
                    OriginalWindowXPos = WindowItem.X;
                    OriginalWindowYPos = WindowItem.Y;
                    OriginalWindowXSize = WindowItem.XSize;
                    OriginalWindowYSize = WindowItem.YSize;
                }

                // Needs the final box sizes, because with keep ratio the minimums follow the box's
                // aspect ratio.
                SetMinimumSize();


                bool isLivePreview = IsLivePreviewMode;

                if (!recoveryMode)
                {
                    if (isLivePreview)
                    {
                        // Try to hide the window of preview mode and if failed
                        // fallback to non preview mode.
                        isLivePreview = HideOriginalWindowForLivePreview();

                        // The later steps read IsLivePreviewMode, so a failed hide turns the whole
                        // Start into non-live mode: the window is minimized and hidden after the
                        // box shows.
                        IsLivePreviewMode = isLivePreview;
                    }
                }

                // Example: the box was last on a monitor at Left 0 and the window is now on a
                // monitor at Left 1920, so a stored shrinkXPos of 1700 becomes 3620. With a
                // monitor Right of 3840 and a width of 300 it is then clamped to 3540. Left and
                // top are clamped before right and bottom, so a box larger than the monitor ends
                // aligned to the right and bottom edges.
                if (shrinkLastMonitorInfoEx.rcMonitor.Left != originalWindowMonitor.rcMonitor.Left ||
                    shrinkLastMonitorInfoEx.rcMonitor.Top != originalWindowMonitor.rcMonitor.Top)
                {
                    // Translate shrink position to follow the window on different monitor
                    shrinkXPos += originalWindowMonitor.rcMonitor.Left - shrinkLastMonitorInfoEx.rcMonitor.Left;
                    shrinkYPos += originalWindowMonitor.rcMonitor.Top - shrinkLastMonitorInfoEx.rcMonitor.Top;

                    if (shrinkXPos < originalWindowMonitor.rcMonitor.Left)
                    {
                        shrinkXPos = originalWindowMonitor.rcMonitor.Left;
                    }

                    if (shrinkYPos < originalWindowMonitor.rcMonitor.Top)
                    {
                        shrinkYPos = originalWindowMonitor.rcMonitor.Top;
                    }

                    if (shrinkXPos + shrinkXSize > originalWindowMonitor.rcMonitor.Right)
                    {
                        shrinkXPos = originalWindowMonitor.rcMonitor.Right - shrinkXSize;
                    }

                    if (shrinkYPos + shrinkYSize > originalWindowMonitor.rcMonitor.Bottom)
                    {
                        shrinkYPos = originalWindowMonitor.rcMonitor.Bottom - shrinkYSize;
                    }
                }

                // Try to show the shrink box and if it failed close and cancels all
                if (!ShrinkBoxItem.Show(shrinkXPos, shrinkYPos, shrinkXSize, shrinkYSize, out var errorMessage))
                {
                    // The box is closed and dropped before the callback runs. In non-live mode the
                    // window has not been hidden yet, while in live preview mode it was already
                    // made transparent and parked.
                    ShrinkBoxItem.Close();
                    ShrinkBoxItem = null;

                    onFailure?.Invoke(errorMessage);

                    return;
                }

                // If in non preview mode then we should minimize the window here
                if (!recoveryMode && !isLivePreview)
                {
                    // The non-live hide happens only after the box has shown successfully.
                    HideOriginalWindowForNonLivePreview();
                }

                WindowManager.LoadAutoMoveManagerIfNeeded();
                // The auto move manager is loaded first if needed, then the box is registered as a
                // non-moving element.
                WindowManager.AutoMoveManager.AddNonMovingElement(ShrinkBoxItem.Hwnd);

                if (IsAutoMoveEnabled)
                {
                    // EnableAutoPosition finishes asynchronously after a delay, so the box is not
                    // yet registered as moving when Start returns.
                    EnableAutoPosition();
                }

                if (IsEnableTitlebar)
                {
                    EnableTitlebar();

                    if (AlwaysShowTitlebar)
                    {
                        EnableAlwaysShowTitlebar();
                    }
                }

                // The mouse hook is installed only together with live preview.
                if (IsLivePreviewMode && IsMouseInteract)
                {
                    // Install the hook for mouse move
                    EnableMouseInteract();
                }

                shrinkBoxItems.Add(ShrinkBoxItem);

                if (WindowItem.IsChromiumBrowserWindow)
                {
                    chromiumShrinkBoxItems.Add(ShrinkBoxItem);
                }

                if (!recoveryMode)
                {
                    // In recovery the properties are already on the window.
                    SaveWindowProperties();
                }

                // Cleared so that later Stop and Start cycles behave as normal starts.
                recoveryMode = false;

                onSuccess?.Invoke();
            }
        }

        /// <summary>
        /// Compares each flag with the global settings and toggles only those that differ. The
        /// toggles call into ShrinkBoxItem, so a box must be shown.
        /// </summary>
        public void ApplyUpdatedGlobalSettings()
        {
            if (IsEnableTitlebar != Settings.Values.Features.Shrink.ShowTitlebar)
            {
                if (Settings.Values.Features.Shrink.ShowTitlebar)
                {
                    EnableTitlebar();
                }
                else
                {
                    DisableTitlebar();
                }
            }

            if (AlwaysShowTitlebar != Settings.Values.Features.Shrink.AlwaysShowTitleBar)
            {
                if (Settings.Values.Features.Shrink.AlwaysShowTitleBar)
                {
                    EnableAlwaysShowTitlebar();
                }
                else
                {
                    DisableAlwaysShowTitlebar();
                }
            }

            if (IsEnableSmartDrag != Settings.Values.Features.Shrink.EnableSmartDrag)
            {
                if (Settings.Values.Features.Shrink.EnableSmartDrag)
                {
                    EnableMouseInteractSmartDrag();
                }
                else
                {
                    DisableMouseInteractSmartDrag();
                }
            }

            if (IsLivePreviewMode != Settings.Values.Features.Shrink.EnableLivePreview)
            {
                if (Settings.Values.Features.Shrink.EnableLivePreview)
                {
                    EnableLivePreview();
                }
                else
                {
                    DisableLivePreview();
                }
            }
        }

        /// <summary>
        /// Each titlebar method sets its flag and then notifies the box, so ShrinkBoxItem must be
        /// non-null.
        /// </summary>
        public void EnableTitlebar()
        {
            IsEnableTitlebar = true;

            ShrinkBoxItem.OnTitlebarEnabled();
        }

        public void DisableTitlebar()
        {
            IsEnableTitlebar = false;

            ShrinkBoxItem.OnTitlebarDisabled();
        }

        public void EnableAlwaysShowTitlebar()
        {
            AlwaysShowTitlebar = true;

            ShrinkBoxItem.OnAlwaysShowTitlebarEnabled();
        }

        public void DisableAlwaysShowTitlebar()
        {
            AlwaysShowTitlebar = false;

            ShrinkBoxItem.OnAlwaysShowTitlebarDisabled();
        }

        /// <summary>
        /// Enables automove of the shrink box window when some notification display is shown
        /// </summary>
        public void EnableAutoPosition()
        {
            // The work runs off the UI thread. Activation is checked after the delay, and
            // IsAutoMoveEnabled stays unchanged when the app is not activated. Nothing is
            // registered when the box has closed in the meantime or is already registered, and the
            // registration starts at the stored shrinkXPos and shrinkYPos.
            WpfHelpers.RunInNonUiThread(
                () =>
                {
                    // Some windows like to move itself to the default place, which is the bottom right corner
                    // So as a workaround to this we wait 2 seconds before applying the auto position
                    Thread.Sleep(2000);

                    if (!App.ActivationManager.IsActivated)
                    {
                        return;
                    }

                    IsAutoMoveEnabled = true;

                    if (ShrinkBoxItem is null)
                    {
                        return;
                    }

                    if (_wpfWindowScreenElement is not null)
                    {
                        return;
                    }

                    _wpfWindowScreenElement = WindowManager.AutoMoveManager.AddMovingElement(
                        ShrinkBoxItem,
                        null,
                        ShrinkBoxItem.Hwnd,
                        shrinkXPos,
                        shrinkYPos);
                },
                true);
        }

        public void DisableAutoPosition()
        {
            // The flag is cleared even when no box or registration exists; the registration is
            // deleted only when both exist.
            WpfHelpers.RunInNonUiThread(
                () =>
                {
                    // Wait the same 2 seconds used when enabling the auto position
                    Thread.Sleep(2000);

                    IsAutoMoveEnabled = false;

                    if (_wpfWindowScreenElement is null)
                    {
                        return;
                    }

                    if (ShrinkBoxItem is null)
                    {
                        return;
                    }

                    WindowManager.AutoMoveManager.DeleteMovingElement(ShrinkBoxItem);

                    _wpfWindowScreenElement = null;
                },
                true);
        }

        /// <summary>
        /// Called while the box moves: it pauses auto moving and copies the box's real window
        /// rectangle into the element, so the manager's stored start, position and size match where
        /// the user put the box. OnPosChangeFinished resumes auto moving.
        /// </summary>
        public void OnPosChanging()
        {
            if (_wpfWindowScreenElement is not null)
            {
                // Update current stored xy position of the element based on the current shrink box window
                var rect = new Win32Native.RECT();
                Win32Native.GetWindowRect(ShrinkBoxItem.Hwnd, ref rect);

                _wpfWindowScreenElement.AutoMove = false;
                _wpfWindowScreenElement.StartX = rect.Left;
                _wpfWindowScreenElement.StartY = rect.Top;
                _wpfWindowScreenElement.X      = rect.Left;
                _wpfWindowScreenElement.Y      = rect.Top;
                _wpfWindowScreenElement.XSize  = rect.Right - rect.Left;
                _wpfWindowScreenElement.YSize  = rect.Bottom - rect.Top;
            }
        }

        /// <summary>
        /// Takes the top-left from the box's current rectangle and the size from its Width and
        /// Height truncated to int, so the next Start shows the box at the same spot.
        /// </summary>
        public void UpdateShrinkPosFromShrinkItem()
        {
            shrinkXPos  = ShrinkBoxItem.CurrentCurrentShrinkBoxRect.Left;
            shrinkYPos  = ShrinkBoxItem.CurrentCurrentShrinkBoxRect.Top;
            shrinkXSize = (int)ShrinkBoxItem.Width;
            shrinkYSize = (int)ShrinkBoxItem.Height;
        }

        /// <summary>
        /// Destroys the auto position enabled property and destroys the shrink box window
        /// </summary>
        public void Stop(bool minimizeWindow = false, bool notifyStopped = false)
        {
            if (ShrinkBoxItem is not null)
            {
                // The box leaves the auto move manager before it is closed.
                WindowManager.AutoMoveManager.DeleteNonMovingElement(ShrinkBoxItem.Hwnd);
                WindowManager.AutoMoveManager.DeleteMovingElement(ShrinkBoxItem);

                _wpfWindowScreenElement = null;

                // Position, size and monitor are saved before closing so that the next Start can
                // reuse them.
                UpdateShrinkPosFromShrinkItem();

                shrinkLastMonitorInfoEx = ShrinkBoxItem.CurrentMonitorInfoEx.Clone();

                shrinkBoxItems.Remove(ShrinkBoxItem);

                if (WindowItem.IsChromiumBrowserWindow)
                {
                    chromiumShrinkBoxItems.Remove(ShrinkBoxItem);
                }

                ShrinkBoxItem.Close();
                ShrinkBoxItem = null;
            }

            // The hook is removed even when no box was shown.
            if (InteractHookInstalled)
            {
                ShrinkInteractHook.UnInstallHookIfNeeded(windowThreadId);
                InteractHookInstalled = false;
            }

            // minimizeWindow chooses between bringing the window fully back and returning it to a
            // minimized, visible-in-taskbar state.
            if (!minimizeWindow)
            {
                UnHideOriginalWindow();
            }
            else
            {
                RestoreWindowAndMinimize();
            }

            // The properties are removed last, after the window has been handled.
            RemoveWindowProperties();

            if (notifyStopped)
            {
                WindowItem.NotifyShrinkEnabled(false, false);
            }
        }

        /// <summary>
        /// Example with keep ratio: a 300 by 200 box with a minimum of 100 gets MinHeight 100 and
        /// MinWidth 150, and a 200 by 300 box gets MinWidth 100 and MinHeight 150. Without keep
        /// ratio both minimums are 100.
        /// </summary>
        private void SetMinimumSize()
        {
            if (KeepResizeRatio)
            {
                if (shrinkXSize >= shrinkYSize)
                {
                    ShrinkBoxItem.MinHeight = shrinkMinimumXYSize;
                    ShrinkBoxItem.MinWidth = (shrinkXSize / (double)shrinkYSize) * shrinkMinimumXYSize;
                }
                else
                {
                    ShrinkBoxItem.MinWidth = shrinkMinimumXYSize;
                    ShrinkBoxItem.MinHeight = (shrinkYSize / (double)shrinkXSize) * shrinkMinimumXYSize;
                }
            }
            else
            {
                ShrinkBoxItem.MinHeight = ShrinkBoxItem.MinWidth = shrinkMinimumXYSize;
            }
        }

        // This only changes the shrinked box size with the ratio defined
        private void CalculateSize()
        {
            // With keep ratio the box copies the window's aspect ratio, preferring the DWM window
            // bounds when they can be read.
            if (KeepResizeRatio)
            {
                var winX = WindowItem.XSize;
                var winY = WindowItem.YSize;

                // Prefer the visible bounds of the window when they are available
                var rect = new Win32Native.RECT();

                if (Win32Wrapper.DwmGetWindowRect(WindowItem.Hwnd, ref rect))
                {
                    winX = rect.Right - rect.Left;
                    winY = rect.Bottom - rect.Top;
                }

                // Example: a 1600 by 900 window with a 300 by 300 box keeps height 300, and the
                // width becomes 300 / 900 * 1600 = 533. A 600 by 900 window keeps width 300, and
                // the height becomes 300 / 600 * 900 = 450.
                if (winX >= winY)
                {
                    shrinkYSize = shrinkXSize * shrinkYSize / shrinkXSize;
                    shrinkXSize = (int)((shrinkYSize / (double)winY) * winX);
                }
                else
                {
                    shrinkXSize = shrinkYSize * shrinkXSize / shrinkYSize;
                    shrinkYSize = (int)((shrinkXSize / (double)winX) * winY);
                }
            }
            else
            {
                // Convert from WPF virtual to real pixels
                // If the window is moved then the scaling factor should be updated here
                shrinkXSize = (int)WpfHelpers.DpiXConvertToReal(ShrinkBoxItem.Width);
                shrinkYSize = (int)WpfHelpers.DpiYConvertToReal(ShrinkBoxItem.Height);
            }
        }

        // Centers the shrink box on the window and shifts it while it sits exactly on another shrink box
        private void CalculatePosition()
        {
            // Centers the box on the window, e.g. a window at X 100 with width 800 puts the box at
            // 500 minus half the box width in real pixels.
            shrinkXPos = (int)(WindowItem.X + (WindowItem.XSize / 2) - WpfHelpers.DpiXConvertToReal(shrinkXSize / 2));
            shrinkYPos = (int)(WindowItem.Y + (WindowItem.YSize / 2) - WpfHelpers.DpiYConvertToReal(shrinkYSize / 2));

            var found = false;

            // If we're very unlucky the smart positioning might overlap another window
            do
            {
                // Each time the box's top-left exactly equals another shown box's top-left, both
                // coordinates move by 20 converted pixels and the scan starts again. The loop ends
                // once no other box shares that corner.
                found = false;

                var existingWinItems = shrinkBoxItems.Where(shrinkBoxRenderItem => shrinkBoxRenderItem != ShrinkBoxItem);

                foreach (var winItem in existingWinItems)
                {
                    if (shrinkXPos == winItem.CurrentCurrentShrinkBoxRect.Left && shrinkYPos == winItem.CurrentCurrentShrinkBoxRect.Top)
                    {
                        shrinkXPos += (int)WpfHelpers.DpiXConvertToReal(20);
                        shrinkYPos += (int)WpfHelpers.DpiXConvertToReal(20);

                        found = true;

                        break;
                    }
                }
            } while (found);
        }

        // Hides the original window again according to the current shrink mode
        public void ReHideOriginalWindow()
        {
            // Calling with reHide true keeps the recorded maximized state and restored rectangle
            // from the first hide.
            if (IsLivePreviewMode)
            {
                HideOriginalWindowForLivePreview(true);
            }
            else
            {
                HideOriginalWindowForNonLivePreview();
            }
        }

        public void UnHideOriginalWindow()
        {
            // If the shrink box ended on another monitor, move the original window to that monitor before unhide
            var monitorDifferent = false;

            // When the box ended on another monitor, CalculateCenter's result becomes the new
            // top-left of the restored rectangle, and the rectangle keeps its width and height.
            if (originalWindowMonitor.rcMonitor.Left != shrinkLastMonitorInfoEx.rcMonitor.Left ||
                originalWindowMonitor.rcMonitor.Top != shrinkLastMonitorInfoEx.rcMonitor.Top)
            {
                var point = Win32Wrapper.CalculateCenter(new Win32Native.RECT
                {
                    Left   = shrinkLastMonitorInfoEx.rcMonitor.Left,
                    Top    = shrinkLastMonitorInfoEx.rcMonitor.Top,
                    Right  = shrinkLastMonitorInfoEx.rcMonitor.Right,
                    Bottom = shrinkLastMonitorInfoEx.rcMonitor.Bottom
                }, originalNonResizeWinRect);

                originalNonResizeWinRect = new Win32Native.RECT
                {
                    Left   = point.X,
                    Top    = point.Y,
                    Right  = point.X + (originalNonResizeWinRect.Right - originalNonResizeWinRect.Left),
                    Bottom = point.Y + (originalNonResizeWinRect.Bottom - originalNonResizeWinRect.Top)
                };

                // For a maximized window the stored position only shifts by the offset between the
                // two monitors' corners.
                if (wasMaximized)
                {
                    OriginalWindowXPos = OriginalWindowXPos + shrinkLastMonitorInfoEx.rcMonitor.Left -
                                         originalWindowMonitor.rcMonitor.Left;
                    OriginalWindowYPos = OriginalWindowYPos + shrinkLastMonitorInfoEx.rcMonitor.Top -
                                         originalWindowMonitor.rcMonitor.Top;
                }
                else
                {
                    // Otherwise the centered point is clamped into the work area: left and top
                    // overflow move the window, while right and bottom overflow shrink its size.
                    // Example: with a work area Right of 1920, X 1500 and width 600, the width
                    // becomes 420.
                    OriginalWindowXPos = point.X;
                    OriginalWindowYPos = point.Y;

                    if (OriginalWindowXPos < shrinkLastMonitorInfoEx.rcWork.Left)
                    {
                        OriginalWindowXPos = shrinkLastMonitorInfoEx.rcWork.Left;
                    }

                    if (OriginalWindowYPos < shrinkLastMonitorInfoEx.rcWork.Top)
                    {
                        OriginalWindowYPos = shrinkLastMonitorInfoEx.rcWork.Top;
                    }

                    if (OriginalWindowXPos + OriginalWindowXSize > shrinkLastMonitorInfoEx.rcWork.Right)
                    {
                        OriginalWindowXSize = shrinkLastMonitorInfoEx.rcWork.Right - OriginalWindowXPos;
                    }

                    if (OriginalWindowYPos + OriginalWindowYSize > shrinkLastMonitorInfoEx.rcWork.Bottom)
                    {
                        OriginalWindowYSize = shrinkLastMonitorInfoEx.rcWork.Bottom - OriginalWindowYPos;
                    }
                }

                monitorDifferent = true;
            }

            // If Live Preview we just move the window back and show it without any special considerations
            if (IsLivePreviewMode)
            {
                // The window moves from its parking spot back to its recorded position and is
                // shown without being activated.
                Win32Wrapper.WinMove(WindowItem.Hwnd, OriginalWindowXPos, OriginalWindowYPos);

                Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_SHOWNOACTIVATE, true);

                // Setting the restored rectangle before maximizing makes a later restore return to
                // that rectangle rather than to the parked one.
                if (wasMaximized)
                {
                    Win32Native.SetWindowPos(
                        WindowItem.Hwnd,
                        IntPtr.Zero,
                        originalNonResizeWinRect.Left,
                        originalNonResizeWinRect.Top,
                        originalNonResizeWinRect.Right - originalNonResizeWinRect.Left,
                        originalNonResizeWinRect.Bottom - originalNonResizeWinRect.Top,
                        0);

                    Win32Native.ShowWindow(WindowItem.Hwnd, SW_MAXIMIZE);
                }
                else
                {
                    // Move the window back again if it is still marked as minimized
                    if ((Win32Wrapper.GetWindowStyle(WindowItem.Hwnd) & WS_MINIMIZE) != 0)
                    {
                        Win32Wrapper.WinMove(WindowItem.Hwnd, OriginalWindowXPos, OriginalWindowYPos);
                    }
                }

                // Restore transparency
                byte opacityLevel = WindowItem.IsOpacityMode ? WindowItem.OpacityLevel : (byte)255;

                Win32Wrapper.SetWindowOpacity(WindowItem.Hwnd, opacityLevel);
                IsOriginalWinFullyTransparent = false;

                if (WindowItem.WindowShouldHaveTaskbar)
                {
                    Win32Wrapper.EnableWindowTaskbarButton(WindowItem.Hwnd, true);
                }

                // Focus
                Win32Native.SetForegroundWindow(WindowItem.Hwnd);
            }
            else
            {
                if (monitorDifferent)
                {
                    // The placement is edited while the window is still hidden, so showing and
                    // maximizing it lands on the monitor where the box was.
                    var originalWinPlacement = new Win32Native.WINDOWPLACEMENT();
                    Win32Native.GetWindowPlacement(WindowItem.Hwnd, ref originalWinPlacement);

                    originalWinPlacement.NormalPosition = originalNonResizeWinRect;

                    if (wasMaximized)
                    {
                        originalWinPlacement.MaxPosition.X = OriginalWindowXPos;
                        originalWinPlacement.MaxPosition.Y = OriginalWindowYPos;
                    }
                    else
                    {
                        originalWinPlacement.MaxPosition.X += shrinkLastMonitorInfoEx.rcMonitor.Left - originalWindowMonitor.rcMonitor.Left;
                        originalWinPlacement.MaxPosition.Y += shrinkLastMonitorInfoEx.rcMonitor.Top - originalWindowMonitor.rcMonitor.Top;
                    }

                    Win32Native.SetWindowPlacement(WindowItem.Hwnd, ref originalWinPlacement);
                }

                // The window was minimized and hidden, so it is shown first and then maximized or
                // restored according to its earlier state.
                if (!Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_SHOW, false))
                {
                    // If animate failed then simply show
                    Win32Native.ShowWindow(WindowItem.Hwnd, SW_SHOW);
                }

                if (wasMaximized)
                {
                    if (!Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_MAXIMIZE, false))
                    {
                        // If animate failed then simply show
                        Win32Native.ShowWindow(WindowItem.Hwnd, SW_MAXIMIZE);
                    }
                }
                else
                {
                    if (!Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_RESTORE, false))
                    {
                        // If animate failed then simply show
                        Win32Native.ShowWindow(WindowItem.Hwnd, SW_RESTORE);
                    }
                }

                if (WindowItem.WindowShouldHaveTaskbar)
                {
                    Win32Wrapper.EnableWindowTaskbarButton(WindowItem.Hwnd, true);
                }

                byte opacityLevel = WindowItem.IsOpacityMode ? WindowItem.OpacityLevel : (byte)255;

                Win32Wrapper.SetWindowOpacity(WindowItem.Hwnd, opacityLevel);

                // Focus
                Win32Native.SetForegroundWindow(WindowItem.Hwnd);
            }
        }

        /// <summary>
        /// Returns false on any sign that the window is still hidden: an opacity of 2 or less, a
        /// missing taskbar button it should have, or a position too far off the screen.
        /// </summary>
        public bool IsVisibilityRestored()
        {
            // If window is fully transparent then notify parent as invalidated.
            if (Win32Wrapper.GetWindowOpacity(WindowItem.Hwnd) <= 2)
            {
                return false;
            }

            // If window removed the taskbar button then either is hidden or in shrink mode
            // Either way the current state is invalidated.
            if (WindowItem.WindowShouldHaveTaskbar && !Win32Wrapper.IsWindowHaveTaskbarButton(WindowItem.Hwnd))
            {
                return false;
            }

            if (IsWindowIsTooOffscreen(WindowItem))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Acts only when the requested state differs from the recorded one; enabling sets opacity
        /// 0 and disabling sets 1.
        /// </summary>
        public void EnsureOriginalWinFullyTransparent(bool enable = false)
        {
            if (enable == IsOriginalWinFullyTransparent)
            {
                return;
            }

            Win32Wrapper.SetWindowOpacity(WindowItem.Hwnd, (byte) (enable ? 0 : 1));

            IsOriginalWinFullyTransparent = enable;
        }

        /// <summary>
        /// Moves the window's top-left corner to (0, 0) unless it is already there, without
        /// resizing, reordering or activating it.
        /// </summary>
        public void EnsureMainScreenPosition()
        {
            var win = new Win32Native.RECT();
            Win32Native.GetWindowRect(WindowItem.Hwnd, ref win);

            if (win.Left == 0 && win.Top == 0)
            {
                return;
            }

            log.Info($"Moving the original window to non-offscreen position on the monitor where the shrink is: {shrinkLastMonitorInfoEx.rcWork.Left}, {shrinkLastMonitorInfoEx.rcWork.Top}");

            Win32Native.SetWindowPos(WindowItem.Hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOZORDER | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOSENDCHANGING);
        }

        /// <summary>
        /// Re-applies topmost to the box; it does nothing when no box is shown.
        /// </summary>
        public void EnsureOnTop()
        {
            if (ShrinkBoxItem == null)
            {
                return;
            }

            Win32Native.SetWindowPos(
                ShrinkBoxItem.Hwnd, 
                Win32Native.HWND_TOPMOST, 
                0, 
                0, 
                0, 
                0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Acts only in live preview with mouse interact. A rectangle that differs from the last
        /// one seen is recorded and sent to the box on the UI thread, while an unchanged rectangle
        /// leads to the window being pushed back to its parking spot.
        /// </summary>
        private void HandleOriginalWindowPosChangeEvents()
        {
            var currentRect = new Win32Native.RECT();

            if (!Win32Native.GetWindowRect(WindowItem.Hwnd, ref currentRect))
            {
                return;
            }

            if (IsLivePreviewMode && IsMouseInteract)
            {
                if (currentRect.Left != originalWinHiddenRectForLivePreview.Left ||
                    currentRect.Top != originalWinHiddenRectForLivePreview.Top ||
                    currentRect.Right != originalWinHiddenRectForLivePreview.Right ||
                    currentRect.Bottom != originalWinHiddenRectForLivePreview.Bottom)
                {
                    originalWinHiddenRectForLivePreview.Left   = currentRect.Left;
                    originalWinHiddenRectForLivePreview.Top    = currentRect.Top;
                    originalWinHiddenRectForLivePreview.Right  = currentRect.Right;
                    originalWinHiddenRectForLivePreview.Bottom = currentRect.Bottom;

                    WpfHelpers.EnsureRunInUiThread(() => { ShrinkBoxItem.OnOriginalWindowSizeChangedEvent(currentRect); });
                }
                else
                {
                    EnsureNearOffscreenPosition(currentRect);
                }
            }
        }

        /// <summary>
        /// The original window is checked on the calling thread, then the box's own Process is
        /// queued on the UI thread at ApplicationIdle priority. The null-conditional call covers a
        /// box closed before the dispatch runs.
        /// </summary>
        public void Process()
        {
            HandleOriginalWindowPosChangeEvents();
            
            if (ShrinkBoxItem is not null)
            {
                WpfHelpers.RunInUiThread(
                    () => { ShrinkBoxItem?.Process(); },
                    false,
                    1000,
                    DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Returns false only when the opacity cannot be set, which makes Start fall back to
        /// non-live mode; a failure to remove the taskbar button is only logged. On the first hide
        /// the maximized state is recorded and the window restored before its restored rectangle is
        /// read. A re-hide just shows the window without activating it.
        /// </summary>
        private bool HideOriginalWindowForLivePreview(bool reHide = false)
        {
            if (!Win32Wrapper.EnableWindowTaskbarButton(WindowItem.Hwnd, false))
            {
                log.Warn("Failed to remove taskbar button from the window");
            }

            // Make the original window fully transparent
            if (Win32Wrapper.SetWindowOpacity(WindowItem.Hwnd, 0) == false)
            {
                log.Error("Win32Wrapper.SetWindowOpacity failed");
                return false;
            }

            IsOriginalWinFullyTransparent = true;

            if (!reHide)
            {
                wasMaximized = (WindowItem.WindowStyle & WS_MAXIMIZE) != 0;

                if (wasMaximized)
                {
                    Win32Native.ShowWindow(WindowItem.Hwnd, SW_RESTORE);
                }

                Win32Native.GetWindowRect(WindowItem.Hwnd, ref originalNonResizeWinRect);
            }
            else
            {
                Win32Native.ShowWindow(WindowItem.Hwnd, SW_SHOWNOACTIVATE);
            }

            // Get the monitor info to calculate the moving of the zero point
            var hMonitor        = Win32Native.MonitorFromRect(ref originalNonResizeWinRect, Win32Native.MonitorOptions.MONITOR_DEFAULTTONEAREST);
            var monitorInfoData = new Win32Native.MONITORINFO();

            Win32Native.GetMonitorInfo(hMonitor, monitorInfoData);

            // A maximized window is resized to its monitor's work area, so it keeps its maximized
            // size while restored and transparent; that rectangle becomes the hidden rectangle.
            if (wasMaximized)
            {
                originalWinHiddenRectForLivePreview = monitorInfoData.rcWork.Clone();

                Win32Native.SetWindowPos(
                    WindowItem.Hwnd,
                    IntPtr.Zero,
                    originalWinHiddenRectForLivePreview.Left,
                    originalWinHiddenRectForLivePreview.Top,
                    originalWinHiddenRectForLivePreview.Right - originalWinHiddenRectForLivePreview.Left,
                    originalWinHiddenRectForLivePreview.Bottom - originalWinHiddenRectForLivePreview.Top,
                    0);
            }
            else
            {
                originalWinHiddenRectForLivePreview = originalNonResizeWinRect.Clone();
            }

            UpdateNearOffscreenPos();
            EnsureNearOffscreenPosition();

            IsLivePreviewMode = true;

            return true;
        }

        private void HideOriginalWindowForNonLivePreview()
        {
            // The maximized state is read only when the window is not already in shrink mode, so a
            // re-hide keeps the value from the first hide.
            if (!WindowItem.IsShrinkMode)
            {
                wasMaximized = (WindowItem.WindowStyle & WS_MAXIMIZE) != 0;
            }

            if (!Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_MINIMIZE, false))
            {
                // If animate failed then simply show
                Win32Native.ShowWindow(WindowItem.Hwnd, SW_MINIMIZE);
            }

            // Minimizing before hiding leaves the window in the minimized state that
            // UnHideOriginalWindow later restores.
            Win32Native.ShowWindow(WindowItem.Hwnd, SW_HIDE);

            IsLivePreviewMode = false;
        }

        /// <summary>
        /// In live preview mode the window first moves from its parking spot to its original
        /// position, and the parked position is kept. SendMessage waits for the window to handle
        /// WM_CLOSE. A helper thread then waits one second and, if the window still exists, moves
        /// it back to the parking spot; Join blocks the caller for that second.
        /// </summary>
        public void CloseWindow()
        {
            log.Info("Close window event");

            var winPos = new Win32Native.RECT();

            if (IsLivePreviewMode)
            {
                Win32Native.GetWindowRect(WindowItem.Hwnd, ref winPos);

                Win32Wrapper.WinMove(WindowItem.Hwnd, OriginalWindowXPos, OriginalWindowYPos);
            }

            Win32Native.SendMessage(WindowItem.Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

            var t = new Thread(() =>
            {
                Thread.Sleep(1000);

                // Closed properly if the window does not exists anymore, if it persists just move it back and abort
                if (Win32Wrapper.WinExists(WindowItem.Hwnd))
                {
                    if (IsLivePreviewMode)
                    {
                        Win32Wrapper.WinMove(WindowItem.Hwnd, winPos.Left, winPos.Top);
                    }

                    log.Info("Window refused to close");
                }
            });

            t.Start();
            t.Join();
        }

        /// <summary>
        /// In live preview the window is first put back where it was, maximized again over its
        /// restored rectangle or just moved, and the live flag is cleared. Then the taskbar button
        /// returns, the window is minimized and its opacity is restored.
        /// </summary>
        private void RestoreWindowAndMinimize()
        {
            if (IsLivePreviewMode == true)
            {
                if (wasMaximized)
                {
                    Win32Native.SetWindowPos(
                        WindowItem.Hwnd,
                        IntPtr.Zero,
                        originalNonResizeWinRect.Left,
                        originalNonResizeWinRect.Top,
                        originalNonResizeWinRect.Right - originalNonResizeWinRect.Left,
                        originalNonResizeWinRect.Bottom - originalNonResizeWinRect.Top,
                        0);

                    Win32Native.ShowWindow(WindowItem.Hwnd, SW_MAXIMIZE);
                }
                else
                {
                    Win32Wrapper.WinMove(WindowItem.Hwnd, OriginalWindowXPos, OriginalWindowYPos);
                }

                IsLivePreviewMode = false;
            }

            if (WindowItem.WindowShouldHaveTaskbar)
            {
                Win32Wrapper.EnableWindowTaskbarButton(WindowItem.Hwnd, true);
            }

            if (!Win32Wrapper.ShowWindowNoAnimation(WindowItem.Hwnd, SW_MINIMIZE, false))
            {
                // If animate failed then simply show
                Win32Native.ShowWindow(WindowItem.Hwnd, SW_MINIMIZE);
            }

            Win32Wrapper.SetWindowOpacity(WindowItem.Hwnd, WindowItem.IsOpacityMode ? WindowItem.OpacityLevel : (byte)255);
            IsOriginalWinFullyTransparent = false;
        }

        public void MinimizeOtherWindows()
        {
            log.Info("Minimize other windows event");

            WindowManager.MinimizeShrankWindows(WindowItem);
        }

        /// <summary>
        /// Rebuilds the box in live mode. Stop restores the window and saves the box position and
        /// size, and Start runs with updatePosition false so that it reuses them. A failure shows a
        /// toast and reports shrink as disabled.
        /// </summary>
        public void EnableLivePreview()
        {
            log.Info("Enable live preview event");

            Stop();
            WindowItem.NotifyShrinkEnabled(false, true);

            IsLivePreviewMode = true;

            Start(
                () =>
                {
                    WindowItem.NotifyShrinkEnabled(true, true);
                },
                (string errorMessage) =>
                {
                    var toastBody = $"Failed to re-shrink window due to error: {errorMessage}";
                    App.ToastManager.ShowError(toastBody, null, null, null);

                    WindowItem.NotifyShrinkEnabled(false, false);
                },
                false);
        }

        /// <summary>
        /// Switches to non-live mode without rebuilding the box. Mouse interact is turned off and
        /// the window is restored minimized, then hidden, matching the end state of
        /// HideOriginalWindowForNonLivePreview. ShrinkBoxItem must be non-null.
        /// </summary>
        public void DisableLivePreview()
        {
            log.Info("Disable live preview event");

            if (IsEnableSmartDrag)
            {
                DisableMouseInteractSmartDrag();
            }

            if (IsMouseInteract)
            {
                DisableMouseInteract();
            }

            RestoreWindowAndMinimize();

            Win32Native.ShowWindow(WindowItem.Hwnd, SW_HIDE);

            IsLivePreviewMode = false;

            ShrinkBoxItem.HandleMouseInteractDisabled();
        }

        /// <summary>
        /// The current box width becomes the new height, and the width follows the window's ratio.
        /// Example: with a box width of 250, and CalculateSize giving 400 by 300, the box becomes
        /// 333 by 250.
        /// </summary>
        public void EnableKeepScaleRatio()
        {
            KeepResizeRatio = true;

            double tmpScale = ShrinkBoxItem.Width;

            CalculateSize();

            SetMinimumSize();

            shrinkXSize = (int)((shrinkXSize / (double)shrinkYSize) * tmpScale);
            shrinkYSize = (int)tmpScale;

            ShrinkBoxItem.Width  = shrinkXSize;
            ShrinkBoxItem.Height = shrinkYSize;

            ShrinkBoxItem.UpdateRatio();
        }

        /// <summary>
        /// Only the minimums are reset; the box keeps its current size.
        /// </summary>
        public void DisableKeepScaleRatio()
        {
            KeepResizeRatio = false;

            SetMinimumSize();
        }

        /// <summary>
        /// Matches the process name across the boxes of every instance.
        /// </summary>
        public static bool IsProcessHaveShrinkBoxes(string processName)
        {
            return shrinkBoxItems.Any(shrinkBoxItem => processName == shrinkBoxItem.ShrinkManager.WindowItem.ProcessName);
        }

        /// <summary>
        /// True when CalculateWindowNonOffScreenSpace returns 0.15 or less.
        /// </summary>
        public static bool IsWindowIsTooOffscreen(WindowItem windowItem)
        {
            // Check if the window is indeed in the offscreen near position
            var factor = Win32Wrapper.CalculateWindowNonOffScreenSpace(windowItem.Hwnd);

            if (factor <= 0.15)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: two monitors whose bottoms are at 1080 and that lie within the desktop window's
        /// horizontal range give nearOffscreenY 1080 and nearOffscreenX -1, so windows are parked
        /// at (0, 1079). When no monitor matches, Y becomes the desktop bottom minus 1 and X stays
        /// 0, giving a parking spot of (1, bottom - 2).
        /// </summary>
        public static void UpdateNearOffscreenPos()
        {
            var virtualScreen = new Win32Native.RECT();

            // Fetch virtual screen dimensions
            Win32Native.GetWindowRect(Win32Native.GetDesktopWindow(), ref virtualScreen);

            var allMonitors = Win32Wrapper.GetAllMonitors();

            nearOffscreenX = 0;
            nearOffscreenY = 0;

            // Find the lowest bottom edge among the monitors lying inside the virtual screen horizontally
            foreach (var monitorInfo in allMonitors)
            {
                var monitorArea = monitorInfo.rcMonitor;

                if (monitorArea.Left >= virtualScreen.Left && monitorArea.Right <= virtualScreen.Right)
                    if (monitorArea.Bottom > nearOffscreenY)
                    {
                        nearOffscreenY = monitorArea.Bottom;
                    }
            }

            // Fallback when no monitor was found
            if (nearOffscreenY == 0)
            {
                nearOffscreenY = virtualScreen.Bottom - 1;
                return;
            }

            nearOffscreenX--;
        }

        /// <summary>
        /// Attempts to enable the mouse interact mode, showing a tip dialog so the user knows what is happening
        /// </summary>
        public void EnableMouseInteract(Action onSuccess = null, Action onFailure = null)
        {
            // Without activation only a dialog is shown; no state changes and no callback runs.
            if (!App.ActivationManager.IsActivated)
            {
                YesNoDialog.ShowNotActivatedYesNoDialog();
                
                return;
            }

            IsMouseInteract = true;

            if (IsEnableSmartDrag && Settings.Values.Features.Shrink.ShowMouseInteractTipDialog)
            {
                ShrinkPipTipDialog.ShowTip();
            }

            ShrinkBoxItem?.HandleMouseInteractEnabled();

            // The hook is installed once per instance on the window's thread. A failure is only
            // logged, IsMouseInteract stays true and onSuccess still runs.
            if (!InteractHookInstalled)
            {
                int windowProcessId = WindowItem.ProcessId;

                // GetWindowThreadProcessId returns the id of the thread that created the window.
                windowThreadId = Win32Native.GetWindowThreadProcessId(WindowItem.Hwnd, ref windowProcessId);

                InteractHookInstalled = ShrinkInteractHook.InstallHookIfNeeded(windowThreadId);

                if (!InteractHookInstalled)
                {
                    log.Warn($"Failed InstallHookIfNeeded(windowThreadId). for window thread id {windowThreadId}");
                }
            }

            onSuccess?.Invoke();
        }

        /// <summary>
        /// Posts this window's handle to the hooked thread; it is skipped while no thread is known
        /// or the message id is zero. UnSetCurrentWindowForCurrentHook posts a zero handle instead.
        /// </summary>
        public void SetCurrentWindowForCurrentHook()
        {
            if (windowThreadId == 0)
            {
                return;
            }
            if (ShrinkInteractHook.WM_SEND_TARGET_HWND == 0)
            {
                return;
            }

            Win32Native.PostThreadMessage(windowThreadId, ShrinkInteractHook.WM_SEND_TARGET_HWND, (UIntPtr)0, WindowItem.Hwnd);
        }

        public void UnSetCurrentWindowForCurrentHook()
        {
            if (windowThreadId == 0)
            {
                return;
            }
            if (ShrinkInteractHook.WM_SEND_TARGET_HWND == 0)
            {
                return;
            }

            Win32Native.PostThreadMessage(windowThreadId, ShrinkInteractHook.WM_SEND_TARGET_HWND, (UIntPtr)0, IntPtr.Zero);
        }

        public void EnableMouseInteractSmartDrag()
        {
            log.Info("Enable smart drag event");

            // The tip is shown only when mouse interact is on and the tip setting is enabled.
            IsEnableSmartDrag = true;

            if (IsMouseInteract && Settings.Values.Features.Shrink.ShowMouseInteractTipDialog)
            {
                ShrinkPipTipDialog.ShowTip();
            }
        }

        public void DisableMouseInteractSmartDrag()
        {
            log.Info("Disable smart drag event");

            IsEnableSmartDrag = false;
        }

        /// <summary>
        /// The hook is removed on the calling thread, while the flag, the box update and the
        /// callback run on the UI thread.
        /// </summary>
        public void DisableMouseInteract(Action onDisabled = null)
        {
            if (InteractHookInstalled)
            {
                ShrinkInteractHook.UnInstallHookIfNeeded(windowThreadId);
                InteractHookInstalled = false;
            }

            WpfHelpers.EnsureRunInUiThread(() =>
            {
                IsMouseInteract = false;

                ShrinkBoxItem?.HandleMouseInteractDisabled();

                onDisabled?.Invoke();
            });
        }

        public void EnsureNearOffscreenPosition()
        {
            var currentRect = new Win32Native.RECT();

            Win32Native.GetWindowRect(WindowItem.Hwnd, ref currentRect);

            EnsureNearOffscreenPosition(currentRect);
        }

        /// <summary>
        /// Skipped while the mouse is over the box or when the window's top-left already equals the
        /// parking coordinates; the move never resizes, reorders or activates the window.
        /// </summary>
        public void EnsureNearOffscreenPosition(Win32Native.RECT currentRect)
        {
            if (ShrinkBoxItem != null && ShrinkBoxItem.IsMouseInShrinkBox)
            {
                return;
            }

            if (currentRect.Left == nearOffscreenX && currentRect.Top == nearOffscreenY)
            {
                return;
            }

            log.Info($"Moving original window to near hidden position: ({nearOffscreenX},{nearOffscreenY}) (previous position: ({currentRect.Left},{currentRect.Top})");

            Win32Native.SetWindowPos(WindowItem.Hwnd, IntPtr.Zero, nearOffscreenX+1, nearOffscreenY-1, 0, 0,
            SWP_NOZORDER | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOSENDCHANGING);
        }

        /// <summary>
        /// Resumes auto moving after a drag that OnPosChanging paused.
        /// </summary>
        public void OnPosChangeFinished()
        {
            if (_wpfWindowScreenElement == null)
            {
                return;
            }

            _wpfWindowScreenElement.AutoMove = true;
        }

        public static void PatchChromiumShrinkBoxesLivePreview()
        {
            // The event is signalled only while at least one Chromium box is open.
            if (chromiumShrinkBoxItems.Count == 0)
            {
                return;
            }

            WindowManager.SignalShowWindowsEvent();
        }
    }
}
