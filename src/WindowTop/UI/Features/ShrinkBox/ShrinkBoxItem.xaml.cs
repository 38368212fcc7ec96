/*
 * Shows a live DWM thumbnail of another top-level window inside a small borderless WPF window. In
 * live-preview interaction mode it also forwards mouse and key messages to that window. Show
 * creates the handle, attaches WndProcHook, registers the thumbnail and records the box rectangle
 * and monitor, and Close undoes these in reverse. WndProcHook is the hub: it tracks drag and
 * resize state, keeps the aspect ratio while sizing, and maps the cursor from box coordinates into
 * the source window by proportion before posting each message there. A 500 ms timer plus the mouse
 * enter and leave handlers decide when the title-bar popup appears, and LocationChanged keeps the
 * popup aligned and clipped to the monitor work area. Fields such as lastXSize, posChanging and
 * sizingEdge are written by one message and read by later ones, so the order of messages matters.
 */
using Notifications.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Features.HoverPreview;
using WindowTop.UI.GenericControls;
using Window = System.Windows.Window;

namespace WindowTop.UI.Features.ShrinkBox
{
    public partial class ShrinkBoxItem : Window, IAutoMoveWindow, IHoverPreviewItem
    {
        /// <summary>
        /// Shared logger; it records warnings when the cursor lookup fails and errors when dynamic
        /// cursor setup fails.
        /// </summary>
        private static readonly AppLogger log = new AppLogger();
        private static WindowTop.Settings.FeaturesType.ShrinkType ShrinkSettings => WindowTop.Settings.Values.Features.Shrink;
        /// <summary>
        /// DWM thumbnail handle returned by DwmRegisterThumbnail in ReRegisterDwmPreview. Zero
        /// means none is registered, and Close unregisters it and resets it to zero.
        /// </summary>
        private IntPtr phThumbnailId = IntPtr.Zero;
        /// <summary>
        /// Restarted on every drag-capable press in HandleDraggingEnabled. WM_LBUTTONUP compares
        /// its elapsed time with 500 ms to tell a quick, unmoved click (which unshrinks the window)
        /// from a slow one.
        /// </summary>
        private readonly Stopwatch lastClickTime = new Stopwatch();
        /// <summary>
        /// Set by UpdateRatio to Width/Height and Height/Width, and used in WM_WINDOWPOSCHANGING to
        /// derive one side from the other. Example: a 200x100 box gives xRatio 2 and yRatio 0.5, so
        /// dragging the bottom edge to a height of 150 yields a width of 300.
        /// </summary>
        private double xRatio;
        private double yRatio;
        /// <summary>
        /// Box position captured at the start of a left-button press. On release, an unchanged
        /// position means the press was a click rather than a drag.
        /// </summary>
        private int lastXPos;
        private int lastYPos;
        /// <summary>
        /// Box size in the units GetWindowRect reports. It is the divisor that turns the cursor's
        /// client position into a proportion when input is forwarded, and it is refreshed on Show,
        /// on activation and during ratio-preserving resizes.
        /// </summary>
        private int lastXSize;
        private int lastYSize;
        /// <summary>
        /// Latest mapped screen point in the source window. The callbacks passed to ReloadElements
        /// read these fields when they finally run, so the cursor update uses the newest position
        /// rather than the one captured when the reload was scheduled.
        /// </summary>
        private volatile int cursorScreenPosForClonedWin_x;
        private volatile int cursorScreenPosForClonedWin_y;
        /// <summary>
        /// Last WINDOWPOS written back during a ratio-preserving resize. A WM_WINDOWPOSCHANGING
        /// with the same cx and cy is skipped.
        /// </summary>
        private Win32Native.WINDOWPOS lastPosition;
        /// <summary>
        /// WMSZ_* edge from the latest WM_SIZING. Zero means no ratio-constrained resize is in
        /// progress, and WM_SETCURSOR resets it to zero.
        /// </summary>
        private long sizingEdge;
        /// <summary>
        /// Hit-test code taken from the last WM_SETCURSOR. Input is forwarded only while it equals
        /// HTCLIENT, so presses on the box's resize borders stay with the box.
        /// </summary>
        private int mouseLastHitTest;
        /// <summary>
        /// Filled in place by GetMonitorInfo in UpdateCurrentRectAndMonitor; the same instance is
        /// reused for every call.
        /// </summary>
        private readonly Win32Native.MONITORINFO currentMonitorInfoEx = new Win32Native.MONITORINFO();
        /// <summary>
        /// Width of the newly created handle, measured once in Show before the requested size is
        /// applied.
        /// </summary>
        private int minBoxXySize;
        /// <summary>
        /// Created on the first right-click, reused after that, and closed in Close.
        /// </summary>
        private ShrinkBoxContextMenu contextMenu;
        /// <summary>
        /// Null in static cursor mode and a Stopwatch in dynamic mode. Mouse moves use it to reload
        /// the element map at most once every 500 ms.
        /// </summary>
        private Stopwatch reloadElementsTimer;
        /// <summary>
        /// Loaded once by ConfigureDynamicMouseCursor. It gives the cursor type for a screen point
        /// inside the source window.
        /// </summary>
        private ShrinkPIPElementsMapper elementsMapper;
        /// <summary>
        /// Guards EnsureInitMoveMode so DirectionPriorities is built only once.
        /// </summary>
        private bool initDirections;
        /// <summary>
        /// Set when a press in smart-drag interaction mode was not a drag start. It keeps
        /// DraggingEnabled false until the button is released, so a selection that starts over an
        /// I-beam area does not turn into a box drag when the cursor shape changes.
        /// </summary>
        private bool temporarilyDisableDragging;
        /// <summary>
        /// Runs once per Start, because the tick handler stops it. After 500 ms it calls
        /// ShowHideTitleBarPopupEvent to show or hide the popup based on where the cursor is at
        /// that moment.
        /// </summary>
        private readonly DispatcherTimer timerShowToolbarPopup = new DispatcherTimer();

        // These are properties from titlebar internal hwnd, not from the original window
        private IntPtr titleBarHwnd;
        /// <summary>
        /// Width of the popup in screen pixels, measured while its Width is NaN (automatic).
        /// EnsureTitleBarFixedWidth uses it to test whether the popup would cross the monitor edge.
        /// </summary>
        private int titleBarInitialXsize;
        /// <summary>
        /// Box screen rectangle from GetWindowRect. UpdateCurrentRectAndMonitor and
        /// EnsureTitleBarFixedWidth refresh it.
        /// </summary>
        private Win32Native.RECT currentShrinkBoxRect;
        /// <summary>
        /// True between the popup's MouseEnter and its MouseLeave or Closed. While it is true,
        /// DraggingEnabled is true even in interaction mode.
        /// </summary>
        private bool isMouseInsideTitlebar;
        /// <summary>
        /// Set when a sizing or drag sequence begins and cleared by the next WM_SETCURSOR. Auto
        /// move is paused and resumed once per sequence, and popup timer ticks are ignored while it
        /// is set.
        /// </summary>
        private bool posChanging;
        /// <summary>
        /// Set by WM_MOVE and WM_SIZING, and cleared by WM_WINDOWPOSCHANGED and WM_LBUTTONUP. While
        /// it is true, ShowHideTitleBarPopupEvent does nothing.
        /// </summary>
        private bool isUserDraggingOrResizing;

        /// <summary>
        /// Dragging is always allowed outside live interaction mode. Inside it, dragging is allowed
        /// only from the title bar, or with smart drag on and a cursor that is not an I-beam.
        /// Example: in interaction mode with smart drag, a cursor over a text field maps to IBeam,
        /// so the value is false and the press goes to the source window.
        /// </summary>
        private bool DraggingEnabled =>
            !temporarilyDisableDragging
            && (!ShrinkManager.IsLivePreviewMode || !ShrinkManager.IsMouseInteract
                                                 || isMouseInsideTitlebar
                                                 || (ShrinkManager.IsEnableSmartDrag && Cursor != Cursors.IBeam));

        public ShrinkManagerItem ShrinkManager { get; }
        public IntPtr Hwnd { get; private set; } = IntPtr.Zero;
        public Win32Native.RECT CurrentCurrentShrinkBoxRect => currentShrinkBoxRect;

        public Window WpfWindow => this;
        public WindowItem WindowItem => ShrinkManager.WindowItem;
        public int OriginalWindowXSize => ShrinkManager.OriginalWindowXSize;
        public int OriginalWindowYSize => ShrinkManager.OriginalWindowYSize;
        public bool PreviewWithBigOffset => ShrinkManager.IsMouseInteract;
        
        /// <summary>
        /// Monitor nearest to the box, set by UpdateCurrentRectAndMonitor.
        /// </summary>
        public IntPtr CurrentMonitorHandle { get; private set; }
        public Win32Native.MONITORINFO CurrentMonitorInfoEx => currentMonitorInfoEx;
        public IntPtr TargetMonitorHandle => ShrinkManager.WindowItem.Monitor;
        public Win32Native.MONITORINFO TargetMonitorInfoEx => ShrinkManager.WindowItem.MonitorInfo;
        public PreferredLocation PreferredLocation => PreferredLocation.None;
        /// <summary>
        /// Null until EnsureInitMoveMode runs.
        /// </summary>
        public List<Direction> DirectionPriorities { get; private set; }
        public bool MinMoveMode => false;
        public int Priority => 1;

        /// <summary>
        /// Set true on WM_MOUSEMOVE and false on WM_MOUSELEAVE. WM_WINDOWPOSCHANGED reads it to
        /// decide whether to restart the popup timer.
        /// </summary>
        public bool IsMouseInShrinkBox { get; private set; }

        /// <summary>
        /// Runs for every message of the box window. handled is never set and the result is always
        /// zero, so WPF still processes each message after this hook. The named cases update the
        /// box's own move, resize and activation state. The default branch handles mouse and key
        /// messages and, in live interaction mode, forwards them to the source window.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Stops a pending popup tick during a move unless the popup is always shown, and
                // puts the open popup back on top on every move.
                case Win32Native.WM_MOVE:
                {
                    isUserDraggingOrResizing = true;

                    if (!ShrinkManager.AlwaysShowTitlebar)
                    {
                        timerShowToolbarPopup.Stop();
                    }

                    if (TitleBarPopup.IsOpen && titleBarHwnd != IntPtr.Zero)
                    {
                        Win32Wrapper.SetWindowOnTop(titleBarHwnd, true);
                    }
                    break;
                }
                // Sent on both activation and deactivation of the application, since wParam is not
                // checked. In both cases it reapplies transparency in interaction mode, resumes
                // auto move and saves the window properties.
                case Win32Native.WM_ACTIVATEAPP:
                {
                    if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                    {
                        ShrinkManager.EnsureOriginalWinFullyTransparent();
                    }

                    if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                    {
                        ShrinkManager.Element.AutoMove = true;
                    }

                    ShrinkManager.SaveWindowProperties();
                    break;
                }
                case Win32Native.WM_ACTIVATE:
                {
                    // A nonzero wParam is treated as activation and zero as deactivation.
                    var toActivate = wParam.ToInt64() != 0;
                    if (!toActivate)
                    {
                        // On deactivation the popup is hidden only when the cursor is over neither
                        // the box nor the popup, so clicking into the title bar does not close it.
                        if (!ShrinkManager.AlwaysShowTitlebar
                            && TitleBarPopup.IsOpen
                            && !Win32Wrapper.PointIsHoveredWnd(Hwnd, WindowManager.MousePos)
                            && !Win32Wrapper.PointIsHoveredWnd(titleBarHwnd, WindowManager.MousePos))
                        {
                            HideTitleBarPopup();
                        }
                    }
                    else
                    {
                        // On activation the real rectangle is read again, so the divisor used to
                        // map forwarded cursor positions matches the current size.
                        UpdateCurrentRectAndMonitor();
                        lastXSize = currentShrinkBoxRect.Right - currentShrinkBoxRect.Left;
                        lastYSize = currentShrinkBoxRect.Bottom - currentShrinkBoxRect.Top;
                    }
                    break;
                }
                case Win32Native.WM_SIZING:
                {
                    isUserDraggingOrResizing = true;

                    // Only the first WM_SIZING of a resize pauses auto move. The next WM_SETCURSOR
                    // clears posChanging and resumes it.
                    if (!posChanging)
                    {
                        posChanging = true;
                        if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                        {
                            ShrinkManager.Element.AutoMove = false;
                        }
                    }
                    ShrinkManager.OnPosChanging();

                    // Without keep-ratio, sizingEdge stays zero, so WM_WINDOWPOSCHANGING does not
                    // adjust the size either.
                    if (!ShrinkManager.KeepResizeRatio)
                    {
                        return IntPtr.Zero;
                    }

                    // Records which edge is being dragged, so WM_WINDOWPOSCHANGING knows which
                    // dimension leads and which follows.
                    sizingEdge = wParam.ToInt64();
                    break;
                }
                // Rewrites the proposed size in place to keep the Width:Height ratio from
                // UpdateRatio. This happens only while a WM_SIZING-driven resize is active,
                // meaning sizingEdge is nonzero.
                case Win32Native.WM_WINDOWPOSCHANGING:
                {
                    if (!ShrinkManager.KeepResizeRatio)
                    {
                        return IntPtr.Zero;
                    }

                    if (sizingEdge == 0)
                    {
                        return IntPtr.Zero;
                    }

                    var wp = (Win32Native.WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(Win32Native.WINDOWPOS));

                    // The same size as the last adjustment was already handled, so nothing is
                    // recomputed or written back.
                    if (wp.cx == lastPosition.cx && wp.cy == lastPosition.cy)
                    {
                        return IntPtr.Zero;
                    }

                    switch (sizingEdge)
                    {
                        // Top and bottom edges and the top-right corner: height leads and width
                        // follows. Example: with xRatio 1.5 and the height dragged to 120, the
                        // width becomes 180.
                        case Win32Native.WMSZ_TOP:
                        case Win32Native.WMSZ_TOPRIGHT:
                        case Win32Native.WMSZ_BOTTOM:
                        {
                            wp.cx = (int)(wp.cy * xRatio);
                            break;
                        }
                        // Left and right edges and both bottom corners: width leads and height
                        // follows. Example: with yRatio 0.5 and the width dragged to 300, the
                        // height becomes 150.
                        case Win32Native.WMSZ_LEFT:
                        case Win32Native.WMSZ_RIGHT:
                        case Win32Native.WMSZ_BOTTOMLEFT:
                        case Win32Native.WMSZ_BOTTOMRIGHT:
                        {
                            wp.cy = (int)(wp.cx * yRatio);
                            break;
                        }
                        // Top-left corner: height leads, both sizes are clamped to
                        // MinWidth/MinHeight when the width would be too small, and x is
                        // recomputed so the right edge stays put. Example: a right edge at 900
                        // with a new width of 240 gives x = 660.
                        case Win32Native.WMSZ_TOPLEFT:
                        {
                            wp.cx = (int)(wp.cy * xRatio);
                            if (wp.cx < MinWidth)
                            {
                                wp.cx = (int)MinWidth;
                                wp.cy = (int)MinHeight;
                            }
                            wp.x = (int)(Left.DpiXConvertToReal() + Width.DpiXConvertToReal() - wp.cx);
                            break;
                        }
                    }

                    // Remembers the adjusted size for the duplicate check and for cursor mapping,
                    // then refreshes the rectangle and monitor.
                    lastPosition = wp;
                    lastXSize = wp.cx;
                    lastYSize = wp.cy;
                    UpdateCurrentRectAndMonitor();

                    // Writes the modified struct back into lParam so Windows applies the corrected
                    // size and position.
                    Marshal.StructureToPtr(wp, lParam, true);
                    break;
                }
                case Win32Native.WM_WINDOWPOSCHANGED:
                {
                    // The move or resize has settled. If the pointer is over the box or the popup
                    // and the popup is hidden, the delay timer restarts so the title bar returns
                    // after the drag.
                    isUserDraggingOrResizing = false;

                    if (ShrinkManager.IsEnableTitlebar
                        && !ShrinkManager.AlwaysShowTitlebar
                        && !TitleBarPopup.IsOpen
                        && (isMouseInsideTitlebar || IsMouseInShrinkBox))
                    {
                        timerShowToolbarPopup.Start();
                    }
                    break;
                }
                case Win32Native.WM_SETCURSOR:
                {
                    // The first WM_SETCURSOR after a drag or resize ends the posChanging phase and
                    // resumes auto move.
                    if (posChanging)
                    {
                        posChanging = false;
                        if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                        {
                            ShrinkManager.Element.AutoMove = true;
                        }
                    }

                    // Resetting here confines ratio correction to the messages between WM_SIZING
                    // and the next WM_SETCURSOR.
                    sizingEdge = 0;
                    // The low word of lParam is the hit-test code, stored for the forwarding check
                    // below.
                    mouseLastHitTest = Win32Native.LOWORD(lParam);
                    break;
                }
                default:
                {
                    // Starts true, and is set false when the box itself consumes the message as a
                    // drag.
                    bool sendNotHandledEventToOriginalWindow = true;
                    switch (msg)
                    {
                        case Win32Native.WM_LBUTTONDOWN:
                        {
                            // Restacks the visible hover preview on every press.
                            if (HoverPreviewItem.Instance.IsVisible)
                            {
                                HoverPreviewItem.Instance.MoveToTop();
                            }

                            // A drag-capable press records the start position and time, switches
                            // resizing off until release, and is not forwarded to the source
                            // window.
                            if (DraggingEnabled)
                            {
                                HandleDraggingEnabled();
                                sendNotHandledEventToOriginalWindow = false;
                            }
                            else
                            {
                                // A press meant for the source window in smart-drag mode locks
                                // dragging off until release.
                                if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract && ShrinkManager.IsEnableSmartDrag)
                                {
                                    temporarilyDisableDragging = true;
                                }
                            }
                            break;
                        }
                        case Win32Native.WM_LBUTTONUP:
                        {
                            isUserDraggingOrResizing = false;

                            if (DraggingEnabled)
                            {
                                // Restores the resizing that HandleDraggingEnabled switched off at
                                // the press.
                                ResizeMode = ResizeMode.CanResize;
                                // An unchanged position since the press means this was a click,
                                // not a drag.
                                if (lastXPos == (int)Left.DpiXConvertToReal() && lastYPos == (int)Top.DpiYConvertToReal())
                                {
                                    // In interaction mode the click is rewritten as a press. The
                                    // forwarding block below posts it, followed by a WM_LBUTTONUP
                                    // because DraggingEnabled is still true there.
                                    if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                                    {
                                        // If not dragged -> treat as mouse down. Violent, but necessary to send the original window the WM_LBUTTONDOWN event.
                                        msg = Win32Native.WM_LBUTTONDOWN;
                                    }
                                    else if (lastClickTime.Elapsed.TotalMilliseconds <= 500)
                                    {
                                        // A press and release without movement within 500 ms
                                        // restores the window from its shrunk state.
                                        ShrinkManager.WindowItem.UnShrinkWindow();
                                    }
                                }
                                else
                                {
                                    // The box was dragged, so the new position becomes the
                                    // reference for the next press.
                                    lastXPos = (int)Left.DpiXConvertToReal();
                                    lastYPos = (int)Top.DpiYConvertToReal();
                                }
                            }
                            else
                            {
                                if (temporarilyDisableDragging)
                                {
                                    // Releasing the button ends the lock set at the press.
                                    temporarilyDisableDragging = false;
                                }
                            }

                            if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                            {
                                // After every release in interaction mode, the source window is
                                // brought to the foreground.
                                Win32Native.SetForegroundWindow(WindowItem.Hwnd);
                            }
                            break;
                        }
                        case Win32Native.WM_MOUSEMOVE:
                        {
                            if (ShrinkManager.InteractHookInstalled)
                            {
                                // While the pointer moves over the box, the box is marked as the
                                // current window for the interaction hook.
                                ShrinkManager.SetCurrentWindowForCurrentHook();
                            }

                            IsMouseInShrinkBox = true;

                            if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                            {
                                ShrinkManager.EnsureOriginalWinFullyTransparent();
                            }
                        
                            // wParam equal to 1 means the left button alone is down; any other key
                            // or button flag makes it differ. In that case the box is dragged
                            // instead of forwarding the move.
                            if (DraggingEnabled && wParam.ToInt64() == 1 /* MK_LBUTTON */)
                            {
                                if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                                {
                                    ShrinkManager.Element.AutoMove = false;
                                }

                                sendNotHandledEventToOriginalWindow = false;

                                try
                                {
                                    // DragMove runs a modal loop and returns only when the button
                                    // is released.
                                    DragMove();
                                }
                                catch (InvalidOperationException)
                                {
                                    // DragMove was already called and still processing, o better discard this one.
                                }

                                // posChanging stays set until the next WM_SETCURSOR, so popup
                                // ticks right after the drag are ignored.
                                posChanging = true;

                                UpdateCurrentRectAndMonitor();
                                ShrinkManager.OnPosChanging();

                                if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                                {
                                    ShrinkManager.Element.AutoMove = true;
                                }
                            }
                            break;
                        }
                        case Win32Native.WM_MOUSELEAVE:
                        {
                            // At other moment of the process, this event is disabled.
                            // Ok, sometimes it can remain enabled, the reason isn't very clear...
                            if (ShrinkManager.IsAutoMoveEnabled && ShrinkManager.Element != null)
                            {
                                ShrinkManager.Element.AutoMove = true;
                            }

                            if (ShrinkManager.InteractHookInstalled)
                            {
                                ShrinkManager.UnSetCurrentWindowForCurrentHook();
                            }

                            IsMouseInShrinkBox = false;

                            if (ShrinkManager.IsLivePreviewMode)
                            {
                                if (ShrinkManager.IsMouseInteract)
                                {
                                    ShrinkManager.EnsureOriginalWinFullyTransparent(true);
                                }

                                ShrinkManager.EnsureNearOffscreenPosition();
                            }
                            break;
                        }
                    }

                    // Forwards input only in live interaction mode, only when the box did not
                    // consume the message as a drag, only when the last hit test was the client
                    // area, and not while the toolbar menu is shown.
                    if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract && sendNotHandledEventToOriginalWindow && (mouseLastHitTest == Win32Native.HTCLIENT) && !WindowManager.ToolBarMenu.IsShown)
                    {
                        switch (msg)
                        {
                            case Win32Native.WM_NCHITTEST:
                            case Win32Native.WM_NCMOUSEMOVE:
                            case Win32Native.WM_NCLBUTTONDOWN:
                            case Win32Native.WM_NCLBUTTONUP:
                            case Win32Native.WM_NCLBUTTONDBLCLK:
                            case Win32Native.WM_NCRBUTTONDOWN:
                            case Win32Native.WM_NCRBUTTONUP:
                            case Win32Native.WM_NCRBUTTONDBLCLK:
                            case Win32Native.WM_NCMBUTTONDOWN:
                            case Win32Native.WM_NCMBUTTONUP:
                            case Win32Native.WM_NCMBUTTONDBLCLK:
                            case Win32Native.WM_NCXBUTTONUP:
                            case Win32Native.WM_NCXBUTTONDBLCLK:
                            case Win32Native.WM_MOUSEMOVE:
                            case Win32Native.WM_LBUTTONDOWN:
                            case Win32Native.WM_LBUTTONUP:
                            case Win32Native.WM_LBUTTONDBLCLK:
                            case Win32Native.WM_RBUTTONDOWN:
                            case Win32Native.WM_RBUTTONUP:
                            case Win32Native.WM_RBUTTONDBLCLK:
                            case Win32Native.WM_MBUTTONDOWN:
                            case Win32Native.WM_MBUTTONUP:
                            case Win32Native.WM_MBUTTONDBLCLK:
                            case Win32Native.WM_MOUSEWHEEL:
                            case Win32Native.WM_XBUTTONDOWN:
                            case Win32Native.WM_XBUTTONUP:
                            case Win32Native.WM_XBUTTONDBLCLK:
                            case Win32Native.WM_MOUSEHWHEEL:
                            case Win32Native.WM_MOUSEHOVER:
                            {
                                Win32Native.POINT point;
                                // Uses the live cursor position instead of lParam, so every
                                // message kind, including wheel messages whose lParam holds screen
                                // coordinates, goes through the same mapping.
                                Win32Native.GetCursorPos(out point);
                                Win32Native.ScreenToClient(Hwnd, ref point);

                                // The cursor's place inside the box as a fraction of the box size.
                                // Example: (50,25) in a 200x100 box gives 0.25 and 0.25, which on
                                // a 1600x900 source becomes (400,225).
                                double xPorportion = (double)point.X / lastXSize;
                                double yPorportion = (double)point.Y / lastYSize;

                                Win32Native.RECT originalPos = new Win32Native.RECT();
                                Win32Native.GetWindowRect(ShrinkManager.WindowItem.Hwnd, ref originalPos);

                                int cloneBorderCorrectionX = 0;
                                int cloneBorderCorrectionY = 0;

                                int originalWinWidth = originalPos.Right - originalPos.Left;
                                int originalWinHeight = originalPos.Bottom - originalPos.Top;

                                point.X = (int)(originalWinWidth * xPorportion);
                                point.Y = (int)(originalWinHeight * yPorportion);

                                // The scaled point is taken relative to the source's client origin
                                // and converted to screen coordinates.
                                Win32Native.POINT tmpLocalClonedPoint = new Win32Native.POINT(point.X, point.Y);
                                Win32Native.ClientToScreen(ShrinkManager.WindowItem.Hwnd, ref tmpLocalClonedPoint);

                                cursorScreenPosForClonedWin_x = tmpLocalClonedPoint.X;
                                cursorScreenPosForClonedWin_y = tmpLocalClonedPoint.Y;

                                if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract && reloadElementsTimer != null && elementsMapper != null)
                                {
                                    // Wheel messages reload the element map every time,
                                    // unthrottled and with true passed. The cursor is then updated
                                    // in the callback from the latest stored point.
                                    if (msg == Win32Native.WM_MOUSEWHEEL)
                                    {
                                        elementsMapper.ReloadElements(() =>
                                        {
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                                                {
                                                    UpdateClonedCursorIcon(cursorScreenPosForClonedWin_x, cursorScreenPosForClonedWin_y);
                                                }
                                            }));
                                        }, true);
                                    }
                                    else
                                    {
                                        // Other messages update the cursor at once from the
                                        // current map. The map is reloaded at most every 500 ms,
                                        // and immediately while the stopwatch has not yet started.
                                        UpdateClonedCursorIcon(tmpLocalClonedPoint.X, tmpLocalClonedPoint.Y);
                                        if (!reloadElementsTimer.IsRunning || reloadElementsTimer.Elapsed.TotalMilliseconds >= 500)
                                        {
                                            elementsMapper.ReloadElements(() =>
                                            {
                                                Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
                                                    {
                                                        UpdateClonedCursorIcon(cursorScreenPosForClonedWin_x, cursorScreenPosForClonedWin_y);
                                                    }
                                                }));
                                            });
                                            reloadElementsTimer.Restart();
                                        }
                                    }
                                }

                                // The target defaults to the source top-level window. If the point
                                // lands on a descendant whose root ancestor (GA_ROOT is 2) is the
                                // source and that descendant does not span the whole source
                                // rectangle, the descendant becomes the target.
                                IntPtr targetWnd = ShrinkManager.WindowItem.Hwnd;
                                IntPtr hoveredHwnd = Win32Native.WindowFromPoint(tmpLocalClonedPoint);
                                if (hoveredHwnd != IntPtr.Zero && hoveredHwnd != targetWnd && Win32Native.GetAncestor(hoveredHwnd, 2) == targetWnd)
                                {
                                    Win32Native.RECT tmpChildRect = new Win32Native.RECT();
                                    Win32Native.GetWindowRect(hoveredHwnd, ref tmpChildRect);
                                    if (originalPos.Left < tmpChildRect.Left || originalPos.Right > tmpChildRect.Right
                                        || originalPos.Top < tmpChildRect.Top || originalPos.Bottom > tmpChildRect.Bottom)
                                    {
                                        // Correction derived from the source's frame: half the
                                        // width difference (rounded up) for X and the whole height
                                        // difference for Y. Example: a 1616x939 window with a
                                        // 1600x900 client gives X 8 and Y 39.
                                        Win32Native.RECT clonedClientRect = new Win32Native.RECT();
                                        if (Win32Native.GetClientRect(ShrinkManager.WindowItem.Hwnd, ref clonedClientRect))
                                        {
                                            int originalClientWidth = clonedClientRect.Right - clonedClientRect.Left;
                                            int originalClientHeight = clonedClientRect.Bottom - clonedClientRect.Top;

                                            int originalWindowWidth = originalPos.Right - originalPos.Left;
                                            int originalWindowHeight = originalPos.Bottom - originalPos.Top;

                                            int borderEachSide = originalWindowWidth - originalClientWidth;
                                            cloneBorderCorrectionX = borderEachSide - (borderEachSide / 2);
                                            cloneBorderCorrectionY = originalWindowHeight - originalClientHeight;
                                        }
                                        targetWnd = hoveredHwnd;
                                    }
                                }

                                if (msg != Win32Native.WM_MOUSEWHEEL)
                                {
                                    // Non-wheel messages carry client coordinates of the target,
                                    // minus the correction, packed into the low and high words of
                                    // lParam.
                                    point.X = tmpLocalClonedPoint.X;
                                    point.Y = tmpLocalClonedPoint.Y;

                                    Win32Native.ScreenToClient(targetWnd, ref point);

                                    point.X -= cloneBorderCorrectionX;
                                    point.Y -= cloneBorderCorrectionY;

                                    lParam = Win32Native.MAKELPARAM(point.X, point.Y);
                                }
                                else
                                {
                                    // Wheel messages carry screen coordinates, so the mapped
                                    // screen point is packed unchanged.
                                    lParam = Win32Native.MAKELPARAM(tmpLocalClonedPoint.X, tmpLocalClonedPoint.Y);
                                }

                                // Moves keyboard focus to the target only when it does not already
                                // have focus.
                                if (targetWnd != Win32Native.GetFocus())
                                {
                                    Win32Native.SetFocus(targetWnd);
                                }

                                // Queued without waiting for the result; wParam, which holds the
                                // button and key state, passes through unchanged.
                                Win32Native.PostMessage(targetWnd, msg, wParam, lParam);

                                // A click synthesized from an undragged release is followed by a
                                // button-up, so the source receives a complete click.
                                if (DraggingEnabled && (msg == Win32Native.WM_LBUTTONDOWN))
                                {
                                    Win32Native.PostMessage(targetWnd, Win32Native.WM_LBUTTONUP, wParam, lParam);
                                }

                                break;
                            }
                            case Win32Native.WM_KEYDOWN:
                            case Win32Native.WM_KEYUP:
                            {
                                // Keys go unchanged to the top-level source window, never to a
                                // child target.
                                Win32Native.PostMessage(ShrinkManager.WindowItem.Hwnd, msg, wParam, lParam);
                                break;
                            }
                        }
                    }
                    break;
                }
            }

            return IntPtr.Zero; // must be 0
        }

        /// <summary>
        /// Called at the start of any drag-capable press, from the box or the title bar. It
        /// switches resizing off until WM_LBUTTONUP restores it, records the start position for the
        /// moved-or-not check and restarts the click timer.
        /// </summary>
        private void HandleDraggingEnabled()
        {
            ResizeMode = ResizeMode.NoResize;
            lastXPos = (int)Left.DpiXConvertToReal();
            lastYPos = (int)Top.DpiYConvertToReal();
            lastClickTime.Restart();
        }

        /// <summary>
        /// Applies the language, builds the XAML and binds the manager. The icon's GDI handle is
        /// converted to a WPF image, and the image stays collapsed when the window has no icon.
        /// </summary>
        public ShrinkBoxItem(ShrinkManagerItem shrinkManager)
        {
            App.Instance.SetDefinedLanguage();
            InitializeComponent();

            // If either side exceeds the default size, both sides are set to it, giving a square.
            // Example: a default of 200 with a 300x150 XAML size gives 200x200.
            if (ShrinkSettings.ShrinkDefaultSize < Width || ShrinkSettings.ShrinkDefaultSize < Height)
            {
                Width = Height = ShrinkSettings.ShrinkDefaultSize;
            }

            ShrinkManager = shrinkManager;

            Icon icon = ShrinkManager.WindowItem.WindowIcon;
            if (icon != null)
            {
                WindowIcon.Visibility = Visibility.Visible;
                WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }

            // Stopping inside the tick makes each Start produce exactly one delayed check.
            timerShowToolbarPopup.Tick += (sender, args) =>
            {
                ShowHideTitleBarPopupEvent();
                timerShowToolbarPopup.Stop();
            };

            timerShowToolbarPopup.Interval = TimeSpan.FromMilliseconds(500);
        }

        public void OnTitlebarEnabled()
        {
            // When always-show is off, the popup waits for hover instead.
            if (ShrinkManager.AlwaysShowTitlebar)
            {
                ShowTitleBarPopup();
            }
        }

        public void OnTitlebarDisabled()
        {
            HideTitleBarPopup();
        }

        public void OnAlwaysShowTitlebarEnabled()
        {
            // Always-show has no effect while the title bar feature is disabled.
            if (!ShrinkManager.IsEnableTitlebar)
            {
                return;
            }

            ShowTitleBarPopup();
        }

        public void OnAlwaysShowTitlebarDisabled()
        {
            HideTitleBarPopup();
        }

        private void UpdateTitlebarInitialXsize()
        {
            // Only update titlebarInitialXsize if it hasn't been fixed
            // If this is true, the titlebar hasn't been fixed in width using this class (prior it wasn't near the monitor edges).
            if (!double.IsNaN(TitleBarPopup.Width))
            {
                return;
            }

            // Runs on the UI thread and measures only after ShowTitleBarPopup has found the popup
            // handle; otherwise the previous value stays.
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                if (titleBarHwnd != IntPtr.Zero)
                {
                    Win32Native.RECT titleBarRect = new Win32Native.RECT();
                    Win32Native.GetWindowRect(titleBarHwnd, ref titleBarRect);
                    titleBarInitialXsize = titleBarRect.Right - titleBarRect.Left;
                }
            });
        }

        private void ShowTitleBarPopup()
        {
            // In order to show the titlebar without losing the focus on the current window,
            // we need to do so without any alignment in the Popup. Anyway, there are ways to restore it later, when it really matters.
            WpfHelperHacks.SetAlignment(false);

            var title = ShrinkManager.WindowItem.GetTitle();

            // The popup is opened first because its HwndSource, and so titleBarHwnd, exists only
            // while it is open.
            TitleBarPopup.IsOpen = true;
            WindowName.Text = title;

            WindowName.ToolTip = title;

            timerShowToolbarPopup.Stop();
            titleBarHwnd = (PresentationSource.FromVisual(TitleBarPopup.Child) as HwndSource)?.Handle ?? IntPtr.Zero;
            // Without a popup handle, the topmost call and the width measurement are skipped.
            if (titleBarHwnd == IntPtr.Zero)
            {
                return;
            }

            Win32Wrapper.SetWindowOnTop(titleBarHwnd, true);

            UpdateTitlebarInitialXsize();
        }

        private void HideTitleBarPopup()
        {
            // Stopping the timer keeps a pending tick from reopening the popup just closed.
            TitleBarPopup.IsOpen = false;
            timerShowToolbarPopup.Stop();
        }

        private void ShowHideTitleBarPopupEvent()
        {
            // Ticks during a drag or resize are dropped; WM_WINDOWPOSCHANGED restarts the timer
            // once the change settles.
            if (isUserDraggingOrResizing || posChanging)
            {
                return;
            }

            // Shows the popup when the cursor is over the box and hides it otherwise.
            if (Win32Wrapper.PointIsHoveredWnd(Hwnd, WindowManager.MousePos))
            {
                if (!TitleBarPopup.IsOpen)
                {
                    ShowTitleBarPopup();
                }
            }
            else
            {
                HideTitleBarPopup();
            }

        }

        /// <summary>
        /// Sets the box cursor to the cursor type of the source element under screen point (x,y),
        /// or to Arrow when there is no element. On an exception it logs a warning and leaves the
        /// cursor unchanged. The resulting cursor also feeds DraggingEnabled through the IBeam
        /// check.
        /// </summary>
        private void UpdateClonedCursorIcon(int x, int y)
        {
            try
            {
                ShrinkPIPElement pipElement = elementsMapper.GetPIPElementFromPoint(x, y);
                if (pipElement != null)
                {
                    Cursor = pipElement.CursorType;
                }
                else
                {
                    Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                log.Warn($"Failure in elementsMapper.GetPIPElementFromPoint(point.X, point.Y). Error: {ex.Message}");
            }
        }

        private void ConfigureStaticMouseCursor()
        {
            Cursor = Cursors.Arrow;

            // Stopping and dropping the stopwatch turns off throttled element reloads.
            reloadElementsTimer?.Stop();
            reloadElementsTimer = null;
        }

        private void ConfigureDynamicMouseCursor()
        {
            // The mapper is loaded once and kept across mode switches.
            if (elementsMapper == null)
            {
                elementsMapper = ShrinkManager.LoadElementsMapper();
            }

            // A fresh, unstarted stopwatch makes the first mouse move reload the map.
            reloadElementsTimer = new Stopwatch();

            Cursor = Cursors.Arrow;
        }

        // Don't manually set (sender.IsMouseInteract = value), use the events instead
        public void HandleMouseInteractEnabled()
        {
            // With interaction on, tries the dynamic cursor. If that throws, it logs, shows the
            // error as a toast and falls back to the static cursor.
            if (ShrinkManager.IsMouseInteract)
            {
                try
                {
                    ConfigureDynamicMouseCursor();
                }
                catch (Exception ex)
                {
                    log.Error($"Failed to enable dynamic mouse cursor. Using static cursor instead. Error: {ex.Message}");
                    App.ToastManager.ShowError(log.LastLog);
                    ConfigureStaticMouseCursor();
                }
            }
            else
            {
                ConfigureStaticMouseCursor();
            }
        }

        public void HandleMouseInteractDisabled()
        {
            // A hand cursor is shown when input is not forwarded.
            Cursor = Cursors.Hand;
        }

        public void OnOriginalWindowSizeChangedEvent(Win32Native.RECT newWinRect)
        {
            // The thumbnail properties are reapplied whenever the source window changes size.
            DwmResizeThumbnail();
        }

        public void UpdateRatio()
        {
            // Example: a 300x150 box gives xRatio 2 and yRatio 0.5.
            xRatio = Width / Height;
            yRatio = Height / Width;
        }

        /// <summary>
        /// The first call creates the handle, attaches the hook, adds tool-window and no-activate
        /// styles, and measures minBoxXySize. Every call then applies size and position, resets the
        /// last-known values and the ratio, moves and shows the window, reads the real rectangle
        /// and registers the thumbnail. On failure the box is hidden and false is returned with a
        /// message.
        /// </summary>
        public bool Show(int xPos, int yPos, int xSize, int ySize, out string errorMessage)
        {
            log.Info("Showing shrink box");
            if (Hwnd == IntPtr.Zero)
            {
                Hwnd = new WindowInteropHelper(this).EnsureHandle();
                HwndSource.FromHwnd(Hwnd)?.AddHook(WndProcHook);

                // Hide alt-tab icon
                uint exStyle = Win32Wrapper.GetWindowExStyle(Hwnd);
                Win32Wrapper.SetWindowExStyle(Hwnd, exStyle | Win32Native.WS_EX_TOOLWINDOW | Win32Native.WS_EX_NOACTIVATE);

                Win32Native.RECT minBoxXySizeRect = new Win32Native.RECT();
                Win32Native.GetWindowRect(Hwnd, ref minBoxXySizeRect);
                minBoxXySize = minBoxXySizeRect.Right - minBoxXySizeRect.Left;
            }

            Width = xSize;
            Height = ySize;
            Left = xPos;
            Top = yPos;

            lastXPos = xPos;
            lastYPos = yPos;
            lastXSize = xSize;
            lastYSize = ySize;

            UpdateRatio();

            Win32Wrapper.WinMove(Hwnd, xPos, yPos);
            Show();

            if (!UpdateCurrentRectAndMonitor())
            {
                Stop();
                errorMessage = "UpdateCurrentRectAndMonitor() failed";
                return false;
            }

            // Width and Height are in WPF units, so the measured rectangle replaces them as the
            // divisor for cursor mapping.
            lastXSize = currentShrinkBoxRect.Right - currentShrinkBoxRect.Left;
            lastYSize = currentShrinkBoxRect.Bottom - currentShrinkBoxRect.Top;

            if (!ReRegisterDwmPreview(out errorMessage))
            {
                Stop();
                return false;
            }

            return true;
        }

        public void Stop()
        {
            // If the hover preview is visible, it should be deactivated as its PreviewItem doesn't exist anymore.
            if (IsVisible)
            {
                HoverPreviewItem.Instance.Hide();
            }

            Hide();
        }

        public void Close()
        {
            // Releases in order: the thumbnail, the message hook, the hover preview, the context
            // menu, and finally the WPF window.
            if (phThumbnailId != IntPtr.Zero)
            {
                Win32Native.DwmUnregisterThumbnail(phThumbnailId);
                phThumbnailId = IntPtr.Zero;
            }

            if (Hwnd != IntPtr.Zero)
            {
                HwndSource.FromHwnd(Hwnd)?.RemoveHook(WndProcHook);
            }

            HoverPreviewItem.Instance.Hide();
            contextMenu?.Close();

            base.Close();
        }

        /// <summary>
        /// Registers the source window as a thumbnail drawn inside the box; a nonzero HRESULT is
        /// reported as an error.
        /// </summary>
        private bool ReRegisterDwmPreview(out string errorMessage)
        {
            errorMessage = null;
            if (phThumbnailId != IntPtr.Zero)
            {
                Win32Native.DwmUnregisterThumbnail(phThumbnailId);
                phThumbnailId = IntPtr.Zero;
            }
            int res = Win32Native.DwmRegisterThumbnail(Hwnd, ShrinkManager.WindowItem.Hwnd, out phThumbnailId);
            if (res != 0) // != S_OK
            {
                errorMessage = $"DwmRegisterThumbnail failed with error {res}";
                return false;
            }

            if (!DwmResizeThumbnail())
            {
                errorMessage = $"DwmUpdateThumbnailProperties failed with error {res}";
                return false;
            }

            return true;
        }

        // border of 1px on each side, this is just aesthetic
        private bool DwmResizeThumbnail()
        {
            // The whole source window is drawn at full opacity, since client-area-only is false.
            // The destination runs from (1,1) to the box size minus 1, converted with
            // DpiXConvertToReal/DpiYConvertToReal and rounded.
            Win32Native.DWM_THUMBNAIL_PROPERTIES props = new Win32Native.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = Win32Native.DWM_TNP_VISIBLE | Win32Native.DWM_TNP_RECTDESTINATION | Win32Native.DWM_TNP_SOURCECLIENTAREAONLY | Win32Native.DWM_TNP_OPACITY,
                rcDestination = new Win32Native.RECT(1, 1,
                    (int)Math.Round((Width - 1).DpiXConvertToReal()),
                    (int)Math.Round((Height - 1).DpiYConvertToReal())),
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false
            };
            var res = Win32Native.DwmUpdateThumbnailProperties(phThumbnailId, ref props);
            return res == 0; // S_OK
        }

        /// <summary>
        /// Fails when the rectangle cannot be read or the monitor info cannot be read. Using the
        /// nearest monitor means an off-screen box still resolves to one.
        /// </summary>
        private bool UpdateCurrentRectAndMonitor()
        {
            if (!Win32Native.GetWindowRect(Hwnd, ref currentShrinkBoxRect))
            {
                return false;
            }

            CurrentMonitorHandle = Win32Native.MonitorFromRect(ref currentShrinkBoxRect, Win32Native.MonitorOptions.MONITOR_DEFAULTTONEAREST);
            return CurrentMonitorHandle != IntPtr.Zero
                   && Win32Native.GetMonitorInfo(CurrentMonitorHandle, currentMonitorInfoEx);
        }
    
        private void ShrinkBoxRender_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the thumbnail filling the box after every resize.
            DwmResizeThumbnail();
        }

        private void ShrinkBoxRender_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // The hover preview shows when either side is at most the maximum. Example: with a
            // maximum of 200, a 150x400 box qualifies.
            ShrinkManager.OnPosChanging();

            if (ShrinkSettings.ShowPreviewOnMouseHover)
            {
                if (Width <= ShrinkSettings.MaximumSizeForHoverPreview || Height <= ShrinkSettings.MaximumSizeForHoverPreview)
                {
                    HoverPreviewItem.Instance.Show(this, ShrinkSettings.ShrinkHoverPreviewSize);
                }
            }

            // With the popup already open the pending tick is cancelled; otherwise the delayed
            // show starts.
            if (ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
            {
                // If I want it only in this window
                if (TitleBarPopup.IsOpen)
                {
                    timerShowToolbarPopup.Stop();
                }
                else
                {
                    timerShowToolbarPopup.Start();
                }
            }
        }

        private void ShrinkBoxRender_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // The hover preview is hidden only when it is on; the title bar timer starts either
            // way.
            if (ShrinkSettings.ShowPreviewOnMouseHover)
            {
                HoverPreviewItem.Instance.Hide();
            }

            if (ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
            {
                timerShowToolbarPopup.Start();
            }
        }

        private void ShrinkBoxItem_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // In this mode, using the ContextMenu would interfier with the sync between windows.
            if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
            {
                return;
            }

            // The menu is created on the first right-click and reused for later ones.
            contextMenu ??= new ShrinkBoxContextMenu(ShrinkManager);
            contextMenu.Show();
        }

        private void ShrinkBoxItem_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Every left press on the box notifies the manager of a position change.
            ShrinkManager.OnPosChanging();
        }

        private void TitleBarPopup_OnMouseEnter(object sender, MouseEventArgs e)
        {
            isMouseInsideTitlebar = true;
            timerShowToolbarPopup.Stop();
        }

        private void TitleBarPopup_OnMouseLeave(object sender, MouseEventArgs e)
        {
            isMouseInsideTitlebar = false;

            if (ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
            {
                timerShowToolbarPopup.Start();
            }
        }

        private void TitleBarPopup_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The popup is a separate window, so a press on it drags the box explicitly after
            // recording the start state and activating the box.
            HandleDraggingEnabled();
            Activate();
            DragMove();
        }

        private void TitleBarPopup_OnClosed(object sender, EventArgs e)
        {
            // Clearing the flag on close stops DraggingEnabled from staying true after the popup
            // is gone.
            isMouseInsideTitlebar = false;
        }

        // This is required due a weird WPF bug https://stackoverflow.com/questions/37096552/bug-with-popup-and-verticaloffset
        private void UpdateTitleBarLocation()
        {
            // Setting the offset to a different value and back makes the popup recompute its
            // position next to the box.
            TitleBarPopup.VerticalOffset = 0.0001;
            TitleBarPopup.VerticalOffset = 0;
        }

        private void EnsureTitleBarFixedWidth()
        {
            // Needs the popup handle from ShowTitleBarPopup.
            if (titleBarHwnd == IntPtr.Zero)
            {
                return;
            }

            Win32Native.RECT titleBarRect = new Win32Native.RECT();
            Win32Native.GetWindowRect(titleBarHwnd, ref titleBarRect);
            Win32Native.GetWindowRect(Hwnd, ref currentShrinkBoxRect);

            // The box's DPI converts pixel widths to WPF units by 96/dpi.
            int dpi = Win32Native.GetDpiForWindow(Hwnd);

            // Fix titlebar width if it is near the monitor edges
            bool itemCurrentlyInAnotherscreen = currentShrinkBoxRect.Left < CurrentMonitorInfoEx.rcWork.Left || currentShrinkBoxRect.Right > CurrentMonitorInfoEx.rcWork.Right;
            // Case 1: the popup starts on the current monitor, but its natural width measured from
            // the box's left edge falls off it. The width is clipped to the work area's right
            // edge. Example: box Left 1700, natural width 400 and work Right 1920 give 220 px,
            // which at 144 dpi is about 146.7.
            if (!itemCurrentlyInAnotherscreen
                && Win32Native.MonitorFromPoint(new Win32Native.POINT(titleBarRect.Left, titleBarRect.Top),
                    Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) == CurrentMonitorHandle
                && Win32Native.MonitorFromPoint(new Win32Native.POINT(currentShrinkBoxRect.Left + titleBarInitialXsize, currentShrinkBoxRect.Top),
                    Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) != CurrentMonitorHandle)
            {
                double xSizeAdjustedClone = titleBarInitialXsize - (currentShrinkBoxRect.Left + titleBarInitialXsize - CurrentMonitorInfoEx.rcWork.Right);
                double newWidth = xSizeAdjustedClone * (96.0 / dpi);
                if (newWidth > 0)
                {
                    TitleBarPopup.Width = newWidth;
                }
            }
            else if (currentShrinkBoxRect.Right <= CurrentMonitorInfoEx.rcWork.Right
                     && Win32Native.MonitorFromPoint(new Win32Native.POINT(currentShrinkBoxRect.Right - titleBarInitialXsize, currentShrinkBoxRect.Top),
                         Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
            {
                double newWidth = (currentShrinkBoxRect.Right - CurrentMonitorInfoEx.rcWork.Left) * (96.0 / dpi);
                if (newWidth > 0)
                {
                    TitleBarPopup.Width = newWidth;
                }
            }
            else
            {
                // Otherwise the popup returns to automatic width, which also lets
                // UpdateTitlebarInitialXsize measure again.
                TitleBarPopup.Width = double.NaN;
            }
        }

        private void ShrinkBoxItem_OnLocationChanged(object sender, EventArgs e)
        {
            // Realignment and width clipping happen only while the popup is open.
            if (!TitleBarPopup.IsOpen)
            {
                return;
            }

            UpdateTitleBarLocation();
            EnsureTitleBarFixedWidth();
        }

        public void EnsureInitMoveMode()
        {
            // Later calls return early, keeping the same list; its order is the priority order.
            if (initDirections)
            {
                return;
            }

            // Directions in which to move the box to avoid an overlap
            DirectionPriorities = new List<Direction>()
            {
                Direction.Right,
                Direction.Left,
                Direction.Bottom,
                Direction.Top
            };
            initDirections = true;
        }

        public void UnInitAutoMove()
        {

        }

        public void Process()
        {
            // Refreshes the popup title only when it changed, and then measures the popup's
            // natural width again.
            if (TitleBarPopup.IsOpen)
            {
                string title = WindowItem.GetTitle();
                if (title != WindowName.Text)
                {
                    WindowName.Text = title;
                    UpdateTitlebarInitialXsize();
                }
            }
        }
    }
}
