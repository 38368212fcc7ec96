/*
 * Turns a small borderless WPF window into a floating anchor for a tracked window by hooking its
 * native message loop and handling clicks, drags and hover itself. A short left click picks the
 * tracked window, a left-drag moves the anchor with DragMove, and right or middle clicks run the
 * operations chosen in the settings. lastRect holds the native window rectangle read with
 * GetWindowRect, and the Virtual* values derive from it by shifting the left edge by
 * MainControl.XOffset; the auto-move code reads and writes position through these members and
 * through ScreenElement. Hovering stops auto-move and shows the preview, and leaving resumes
 * auto-move. Each time the anchor is shown or dragged, the text direction is chosen by whether
 * icon plus text still fits inside the monitor work area.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WindowTop.Helpers;
using static WindowTop.Helpers.Win32Native;
using WindowTop.Managers;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using static WindowTop.Settings;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Features.HoverPreview;

namespace WindowTop.UI.Features.Anchor
{
    /// <summary>
    /// Interaction logic for AnchorItem.xaml
    /// </summary>
    public partial class AnchorItem : IAutoMoveWindow, IAutoMovePositionResolver, IHoverPreviewItem
    {
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Standard Win32 values: the mouse-move message, and the wParam flag that is set while the
        /// left button is held.
        /// </summary>
        private const int WM_MOUSEMOVE = 0x0200;
        private const long MK_LBUTTON = 0x0001;
        
        public IntPtr NativeHwnd { get; private set; }
        public WindowItem WindowItem { get; }
        public Window WpfWindow => this;
        public int OriginalWindowXSize => WindowItem.XSize;
        public int OriginalWindowYSize => WindowItem.YSize;
        public bool PreviewWithBigOffset => MainControl.ShowOnlyIconMode;
        public IntPtr CurrentMonitorHandle { get; private set; }
        public MONITORINFO CurrentMonitorInfoEx => currentMonitorInfoEx;
        public IntPtr TargetMonitorHandle => WindowItem.Monitor;
        public MONITORINFO TargetMonitorInfoEx => WindowItem.MonitorInfo;
        public PreferredLocation PreferredLocation => Values.Features.Anchor.PreferredLocation;
        /// <summary>
        /// Filled by EnsureInitMoveMode from the preferred location; it stays unset until that
        /// method runs.
        /// </summary>
        public System.Collections.Generic.List<Direction> DirectionPriorities { get; set; }
        public bool MinMoveMode { get; private set; }
        public int Priority => 0;
        public RECT CurrentRect => lastRect;
        public double CurrentOpacity { get; private set; } = 1.0;
        /// <summary>
        /// VirtualX, VirtualY and the two sizes are recomputed from lastRect by
        /// OnCurrentRectUpdated, or set directly by VirtualEnsurePositionThreadSafe.
        /// </summary>
        public int VirtualX { get; private set; }
        public int VirtualY { get; private set; }
        public int VirtualXSize { get; private set; }
        public int VirtualYSize { get; private set; }

        public bool IsShown { get; private set; } = false;

        /// <summary>
        /// Every use checks for null, so the anchor also works when no auto-move element is
        /// attached.
        /// </summary>
        public MovingElement ScreenElement { get; set; }

        public AnchorItem()
        {
            InitializeComponent();
            
            // EnsureHandle creates the native window before it is shown, so the hook and the Win32
            // calls below already have a valid handle.
            var handle = new WindowInteropHelper(this).EnsureHandle();
            NativeHwnd = handle;
            var source = HwndSource.FromHwnd(NativeHwnd);
            source?.AddHook(WndProcHook);
            
            // Remove the window from the alt-tab and task bar
            Win32Wrapper.RemoveWindowFromProgramSwitcher(NativeHwnd);

            UpdateCurrentRectAndMonitor();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so WindowItem is still null while that
        /// constructor runs.
        /// </summary>
        public AnchorItem(WindowItem windowItem) : this()
        {
            WindowItem = windowItem;
            
            MainControl.ImageIcon = windowItem.WindowIcon;
            MainControl.IconMouseEnterHandler = MainControl_AnchorIcon_MouseEnterHandler;
            
            LoadSizeAndIconConfiguration();
        }
        
        private RECT lastRect;
        private readonly Stopwatch lastClickTime = new Stopwatch();
        private readonly MONITORINFO currentMonitorInfoEx = new MONITORINFO();
        private AnchorItemContextMenu contextMenu;
        

        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            switch (msg)
            {
                case Win32Native.WM_LBUTTONDOWN:
                {
                    // Auto-move is paused as soon as the button goes down, so the anchor is not
                    // moved away mid-press or mid-drag.
                    if (ScreenElement != null)
                    {
                        ScreenElement.AutoMove = false;
                    }

                    if (HoverPreviewItem.Instance.IsVisible)
                    {
                        HoverPreviewItem.Instance.MoveToTop();
                    }

                    UpdateCurrentRectAndMonitor();

                    // The stopwatch measures press-to-release time; the button-up case counts a
                    // release within 500 ms as a click.
                    lastClickTime.Restart();
                    
                    break;
                }
                case Win32Native.WM_LBUTTONUP:
                {
                    // Button-up is always marked handled, so WPF's default processing never sees
                    // it.
                    handled = true;
                    
                    if (!dragged)
                    {
                        if (lastClickTime.Elapsed.TotalMilliseconds <= 500)
                        {
                            OnClickWindowEvent(WindowItem.PickWindow);
                        }
                    }
                    else
                    {
                        UpdateCurrentRectAndMonitor();

                        if (ScreenElement != null)
                        {
                            // After a drag, both the current and the start position of the moving
                            // element become the drop point, e.g. dropped at (800, 300) sets X, Y,
                            // StartX and StartY all to those values.
                            ScreenElement.X = VirtualX;
                            ScreenElement.Y = VirtualY;
                            ScreenElement.StartX = VirtualX;
                            ScreenElement.StartY = VirtualY;
                        }
                    }

                    // While the cursor is still over the anchor, auto-move stays off; the
                    // mouse-leave handler turns it back on later.
                    if (ScreenElement != null && !isMouseHover)
                    {
                        ScreenElement.AutoMove = true;
                    }

                    lastClickTime.Stop();
                    dragged = false;

                    break;
                }
                case WM_MOUSEMOVE:
                {
                    // The check is an exact match, so a move with Shift, Ctrl or another button
                    // also held does not start a drag.
                    if (wparam.ToInt64() == MK_LBUTTON) // The mouse moves while the left button is pressed
                    {
                        try
                        {
                            // While DragMove runs, LocationChanged sees dragging as true and sets
                            // dragged, which turns the later button-up into a drop instead of a
                            // click.
                            dragging = true;
                            DragMove();

                            handled = true;
                        }
                        catch (InvalidOperationException) { }

                        dragging = false;
                    }
                    
                    break;
                }
                case Win32Native.WM_RBUTTONUP:
                {
                    log.Debug("WM_RBUTTONUP");
                    
                    // Only the three listed operations act; any other configured value leaves the
                    // right click without effect.
                    switch (Values.Features.Anchor.RightClickOperation)
                    {
                        case FeaturesType.AnchorFeatureType.ClickOperationType.OpenMenu:
                            OpenContextMenu();
                            break;
                        case FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow:
                            HandleMinimizeWindowEvent();
                            break;
                        case FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow:
                            HandleCloseWindowEvent();
                            break;
                    }
                   
                    break;
                }
                case Win32Native.WM_MBUTTONUP:
                {
                    log.Debug("WM_MBUTTONUP");
                    
                    // The middle click has no menu option; only minimize and close do anything.
                    switch (Values.Features.Anchor.MiddleClickOperation)
                    {
                        case FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow:
                            HandleMinimizeWindowEvent();
                            break;
                        case FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow:
                            HandleCloseWindowEvent();
                            break;
                    }

                    break;
                }
            }
            
            return IntPtr.Zero;
        }

        /// <summary>
        /// Declared with new, so these hide the Window members only when called through an
        /// AnchorItem reference; a call through a Window reference skips the extra steps.
        /// </summary>
        public new void Show()
        {
            IsShown = true;

            base.Show();
            
            ProcessTextLocation();
        }

        public new void Hide()
        {
            IsShown = false;
            
            // A text label left expanded in icon-only mode is collapsed and its flag cleared, so
            // the next hover starts the show animation again.
            if (MainControl.ShowOnlyIconMode && MainControl.AnchorTextVisible)
            {
                MainControl.SetAnchorTextVisible(Visibility.Collapsed);
                showingTextAnimation = false;
            }
            
            base.Hide();
        }

        public new void Close()
        {
            contextMenu?.Close();
            
            base.Close();
        }

        private void OpenContextMenu()
        {
            // One menu is reused while open; its Closed handler clears the field so the next click
            // builds a fresh menu.
            if (contextMenu == null)
            {
                contextMenu = new AnchorItemContextMenu(this) { Owner = this };
                contextMenu.Closed += (sender, args) =>
                {
                    contextMenu = null;
                };
            }

            // Showing is deferred to idle priority, so the menu opens after the current mouse
            // message has been fully processed.
            Dispatcher.InvokeAsync(contextMenu.Show, DispatcherPriority.ApplicationIdle);
        }

        public void HandleMinimizeWindowEvent()
        {
            OnClickWindowEvent(WindowItem.MinimizeWindow);
        }

        public void HandleCloseWindowEvent()
        {
            OnClickWindowEvent(WindowItem.CloseWindow);
        }

        /// <summary>
        /// Runs once until UnInitAutoMove clears the flag. Right and None give the same order; only
        /// None also turns on MinMoveMode.
        /// </summary>
        public void EnsureInitMoveMode()
        {
            if (moveDirectionsInit)
            {
                return;
            }
            
            MinMoveMode = false;
            
            switch (Values.Features.Anchor.PreferredLocation)
            {
                case PreferredLocation.Right:
                {
                    DirectionPriorities = new System.Collections.Generic.List<Direction>
                    {
                        Direction.Right,
                        Direction.Left,
                        Direction.Bottom,
                        Direction.Top
                    };
                    break;
                }
                case PreferredLocation.Left:
                {
                    DirectionPriorities = new System.Collections.Generic.List<Direction>
                    {
                        Direction.Left,
                        Direction.Right,
                        Direction.Bottom,
                        Direction.Top
                    };
                    break;
                }
                case PreferredLocation.None:
                default:
                {
                    DirectionPriorities = new System.Collections.Generic.List<Direction>
                    {
                        Direction.Right,
                        Direction.Left,
                        Direction.Bottom,
                        Direction.Top
                    };

                    MinMoveMode = true;
                    
                    break;
                }
            }
            
            moveDirectionsInit = true;
        }

        public void UnInitAutoMove()
        {
            moveDirectionsInit = false;
        }

        private void UpdateTextLeftToRightProperty()
        {
            // Mixes native pixels with WPF sizes scaled by DpiScalar. Example: Left 1800, left
            // side 10, icon 40 plus text 100 at scalar 1.5 gives 1800 + 10 + 210 = 2020; with a
            // work area ending at 1920 the text is laid out right to left.
            var totalAnchorItemLength = lastRect.Left + MainControl.GridLeftSidePixelsWidth +
                                        (MainControl.IconContainer.ActualWidth + MainControl.AnchorTextWidth) * WpfHelpers.DpiScalar;
            
            MainControl.TextShouldBeLeftToRight = totalAnchorItemLength <= CurrentMonitorInfoEx.rcWork.Right;
        }

        private bool showingTextAnimation;
        public void AnimateShowText()
        {
            // The flag keeps repeated hover events from restarting the same animation;
            // AnimateHideText clears it.
            if (showingTextAnimation)
            {
                return;
            }
            
            UpdateTextLeftToRightProperty();
            
            MainControl.AnimateShowText();
            showingTextAnimation = true;
        }

        public void AnimateHideText(bool force = false)
        {
            if (!showingTextAnimation)
            {
                return;
            }
            
            // The rectangle is read again first because the anchor may have moved while the text
            // was showing.
            UpdateCurrentRect();
            UpdateTextLeftToRightProperty();
            
            MainControl.AnimateHideText(false);
            showingTextAnimation = false;
        }
        
        public void LoadSizeAndIconConfiguration()
        {
            MainControl.LoadSizeAndIconConfiguration();
        }

        private void OnCurrentRectUpdated()
        {
            // Example: Left 100, Right 300, XOffset 20 gives VirtualX 120 and VirtualXSize 180;
            // top and height are taken unchanged.
            VirtualX = lastRect.Left + MainControl.XOffset;
            VirtualY = lastRect.Top;
            VirtualXSize = lastRect.Right - VirtualX;
            VirtualYSize = lastRect.Bottom - lastRect.Top;
        }
        
        public void UpdateCurrentRect()
        {
            Win32Native.GetWindowRect(NativeHwnd, ref lastRect);
            OnCurrentRectUpdated();
        }
        
        public void UpdateCurrentRectAndMonitor()
        {
            UpdateCurrentRect();

            var rect = new RECT(VirtualX, VirtualY, VirtualX + VirtualXSize, VirtualY + VirtualYSize);

            // The monitor is chosen from the virtual rectangle, with the nearest monitor used when
            // it lies off every screen; its info is then read into currentMonitorInfoEx.
            CurrentMonitorHandle = Win32Native.MonitorFromRect(ref rect, Win32Native.MonitorOptions.MONITOR_DEFAULTTONEAREST);
            Win32Native.GetMonitorInfo(CurrentMonitorHandle, currentMonitorInfoEx);
        }

        public void VirtualEnsurePositionThreadSafe(int x, int y)
        {
            // Position is compared in virtual coordinates, so a repeated request for the same spot
            // costs no Win32 call.
            if (VirtualX == x && VirtualY == y)
            {
                return;
            }
            
            // The native window is placed GridLeftSidePixelsWidth to the left of the requested
            // virtual x, e.g. x 500 with a width of 10 moves it to 490; the virtual values are
            // then stored without reading the rectangle back.
            Win32Wrapper.WinMove(NativeHwnd, (int) (x - MainControl.GridLeftSidePixelsWidth), y);
            
            VirtualX = x;
            VirtualY = y;
        }

        public void ResolveVirtualPositionThreadSafe()
        {
            UpdateCurrentRect();
        }

        public void UpdateText()
        {
            MainControl.UpdateText(WindowItem.GetTitle());
        }
        
        private void OnClickWindowEvent(Action clickActoun)
        {
            // Hover forces full opacity, so the level requested by auto-move is restored before
            // the tracked window takes over.
            Opacity = CurrentOpacity;
            
            // When the icon was clicked it seems that if the click operation is blocking, there's a chance it will cause
            // the active foreground window to hang for a while because of this anchor window, that why the operation should take
            // place from another thread
            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                WindowItem.OnWindowClickedFromAnchor(clickActoun);
            });
        }

        public void EnsurePosition(int xPos, int yPos)
        {
            // Unlike VirtualEnsurePositionThreadSafe, this compares native coordinates with
            // lastRect and afterwards refreshes both rectangle and monitor.
            if (xPos == lastRect.Left && yPos == lastRect.Top)
            {
                return;
            }
            
            Win32Wrapper.WinMove(NativeHwnd, xPos, yPos);
            
            UpdateCurrentRectAndMonitor();
        }

        public void EnsureOpacity(double opacityLevel)
        {
            // Differences under 0.1 are ignored, e.g. 0.95 requested while at 1.0 does nothing.
            if (Math.Abs(opacityLevel - CurrentOpacity) < 0.1)
            {
                return;
            }
            
            // The window opacity is applied later at idle priority, while CurrentOpacity changes
            // at once; mouse-leave and clicks restore from CurrentOpacity.
            App.Instance.Dispatcher.BeginInvoke(() => { Opacity = opacityLevel; }, DispatcherPriority.ApplicationIdle);
            CurrentOpacity = opacityLevel;
        }

        private void MainControl_AnchorIcon_MouseEnterHandler(AnchorItemControl anchorItemControl)
        {
            UpdateTextLeftToRightProperty();
        }

        private void AnchorItem_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Read by the left-button-up case so that releasing the button over the anchor does
            // not resume auto-move.
            isMouseHover = true;

            if (ScreenElement != null)
            {
                ScreenElement.AutoMove = false;
            }
            
            Win32Native.SetForegroundWindow(NativeHwnd);
            Opacity = 1;

            if (Values.Features.Anchor.ShowPreviewOnMouseHover)
            {
                if (WindowItem.IsChromiumBrowserWindow)
                {
                    WindowManager.SignalShowWindowsEvent();
                }

                HoverPreviewItem.Instance.Show(this, 520);
            }
        }

        private void AnchorItem_OnMouseLeave(object sender, MouseEventArgs e)
        {
            isMouseHover = false;
            
            if (ScreenElement != null)
            {
                ScreenElement.AutoMove = true;
            }
            
            Opacity = CurrentOpacity;
            HoverPreviewItem.Instance.Hide();
        }

        public void EnsureAnchorIconSize(int newSize)
        {
            MainControl.EnsureAnchorIconSize(newSize);
        }

        public void EnsureOnTop()
        {
            Win32Native.SetWindowPos(NativeHwnd, Win32Native.HWND_TOPMOST, 0, 0, 0, 0, 19);
        }
        
        private void AnchorItem_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            MainControl.AnchorItemControl_OnSizeChanged(sender, e);
        }

        /// <summary>
        /// dragging is true only for the duration of a DragMove call; dragged records that the
        /// window actually moved during it and is cleared on button-up.
        /// </summary>
        private bool isMouseHover;
        private bool dragging;
        private bool dragged;
        /// <summary>
        /// True while the text is flipped to right to left because it did not fit; it keeps
        /// LocationChanged rechecking the direction.
        /// </summary>
        private bool temporaryRtlText;

        private bool moveDirectionsInit;
        
        /// <summary>
        /// Called from Show and after moves, so the text direction matches the anchor's current
        /// distance from the work area's right edge.
        /// </summary>
        private void ProcessTextLocation()
        {
            UpdateCurrentRect();
            UpdateTextLeftToRightProperty();
                
            if (MainControl.TextShouldBeLeftToRight)
            {
                MainControl.EnsureLtrText();
                temporaryRtlText = false;
            }
            else
            {
                MainControl.EnsureRtlText();
                temporaryRtlText = true;
            }
        }

        private void AnchorItem_OnLocationChanged(object sender, EventArgs e)
        {
            if (dragging)
            {
                dragged = true;
            }

            // Moves made outside a drag while the text is left to right are ignored, so auto-move
            // steps cause no layout work.
            if (!dragging && !temporaryRtlText)
            {
                return;
            }
            
            ProcessTextLocation();
            
            if (ScreenElement == null)
            {
                return;
            }
            
            // Only the current position is synced here; the start position is set once the drag
            // ends on button-up.
            ScreenElement.X = VirtualX;
            ScreenElement.Y = VirtualY;
        }

        private void AnchorItem_OnDragEnter(object sender, DragEventArgs e)
        {
            // The dragenter is involved because dragover wasn't working for some reason
            
            if (Win32Native.GetForegroundWindow() == WindowItem.Hwnd)
            {
                return;
            }
            
            // Calls this type's Hide, so the shown flag and the expanded text are reset along with
            // hiding the anchor before the tracked window is brought forward.
            Hide();
            Win32Native.SetForegroundWindow(WindowItem.Hwnd);
        }
    }
}
