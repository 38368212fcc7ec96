/*
 * Keeps a small borderless arrow window floating just below the top edge of a tracked window, and
 * lets the user slide it sideways with the left mouse button. The constructor creates the native
 * window at zero size, hides it and then restores its size. A message hook sends raw left-button
 * and mouse-move messages to the drag handlers. SyncPosition places the arrow from the owning
 * WindowItem's bounds and any per-window ratio or offset. A drag moves the arrow horizontally
 * while keeping the grab point under the cursor, and releasing the button writes the new position
 * into that window's settings and saves them.
 */
using Microsoft.Win32;
using ModernWpf.Controls;
using NLog;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using static WindowTop.Helpers.Win32Native;
using static WindowTop.Helpers.Win32Wrapper;

namespace WindowTop.UI {
    /// <summary>
    /// WTToolBarArrow.xaml 的交互逻辑
    /// </summary>
    public partial class WTToolBarArrow : Window {
        ////////// XYWH //////////

        /// <summary>
        /// Width of this window.
        /// </summary>
        public double XSize { get; }

        /// <summary>
        /// Height of this window.
        /// </summary>
        public double YSize { get; }

        /// <summary>
        /// X-Position of this window.
        /// </summary>
        public double XPos { get; private set; }

        /// <summary>
        /// Y-Position of this window.
        /// </summary>
        public double YPos { get; private set; }

        ////////// States //////////

        /// <summary>
        /// WindowItem that owns this arrow.
        /// </summary>
        public WindowItem WindowItem { get; set; }

        /// <summary>
        /// Is this arrow shown?
        /// </summary>
        public bool IsShown { get; private set; }

        /// <summary>
        /// The handle of this window.
        /// </summary>
        public IntPtr Hwnd { get; }

        /// <summary>
        /// Mouse is hover on this window?
        /// </summary>
        public bool IsMouseHover { get; private set; }

        /// <summary>
        /// Is this arrow in dragging state?
        /// </summary>
        public bool IsDragging { get; private set; }
        /// <summary>
        /// Cursor position inside the arrow when the button went down, in client coordinates. The
        /// drag handlers subtract its X from the screen cursor X, so the same point of the arrow
        /// stays under the cursor.
        /// </summary>
        POINT xyMouseClientPos;

        public WTToolBarArrow() {
            InitializeComponent();

            LoadColor(Values.ToolBar.Arrow.Color);

            // Save WIDTH and HEIGHT property values to member value.
            XSize = Width;
            YSize = Height;

            /* 
             * Refuse showing the arrow in early.
             * This will prevent makeing the startup screen flashed.
             * Ref: https://stackoverflow.com/questions/1296731/to-avoid-having-a-wpf-window-flash-at-startup-be-sure-to-set-windowstate-wind/1296764#1296764
             * Ref: https://stackoverflow.com/questions/8054058/how-ensure-my-wpf-window-does-not-briefly-appear-when-showing
             */

            Width = 0;
            Height = 0;

            // WPF window internally attach the HWND, 
            // so call Show() to attach HWND then hide it.
            Show();
            // EnsureHandle returns the native handle behind the window that Show just created. It
            // is read only here, so Hwnd stays fixed for the arrow's whole life.
            Hwnd = new WindowInteropHelper(this).EnsureHandle();
            RemoveWindowFromProgramSwitcher(Hwnd);

            HwndSource.FromHwnd(Hwnd)?.AddHook(WndProc);
            ShowWindow(Hwnd, SW.HIDE);

            // Restore WIDTH and HEIGHT property values.
            Width = XSize;
            Height = YSize;

            // Force update XSize, YSize member values.
            var rcWindow = new RECT();
            // If the rectangle is obtained, each size becomes its extent plus one, so Left 0 and
            // Right 40 give 41. Otherwise the XAML values 40 and 20 remain. These sizes drive all
            // centring and clamping below.
            if (DwmGetWindowRect(Hwnd, ref rcWindow)) {
                XSize = rcWindow.Right - rcWindow.Left + 1;
                YSize = rcWindow.Bottom - rcWindow.Top + 1;
            }
        }

        public void LoadColor(DataUnits.Color color) {
            ArrowIcon.Foreground = new SolidColorBrush(color.AsWindowsMediaColor());
        }

        /// <summary>
        /// The hook always returns zero and never sets handled, so WPF still processes every
        /// message and the XAML MouseEnter and MouseLeave handlers keep firing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            switch (msg) {
                case 0x0201:  // WM_LBUTTONDOWN
                    OnMouseDown();
                    break;
                case 0x0202:  // WM_LBUTTONUP
                    OnMouseUp();
                    break;
                case 0x0200:  // WM_MOUSEMOVE
                    OnMouseMove();
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Show the item.
        /// </summary>
        public void ShowArrow() {
            ShowWindow(Hwnd, SW.SHOWNOACTIVATE);
            // Uses the same insert-after value as SyncPosition, but NOMOVE and NOSIZE are added,
            // so only the stacking order changes and the window is not activated.
            SetWindowPos(Hwnd, new IntPtr(-1),
                0, 0,
                0, 0,
                (uint)(SWP.NOSIZE | SWP.NOMOVE | SWP.NOACTIVATE));
            IsShown = true;
        }

        /// <summary>
        /// Hide the item.
        /// </summary>
        public void HideArrow() {
            ShowWindow(Hwnd, SW.HIDE);
            IsShown = false;
            // Cleared here so a hover state from before hiding does not stay true while the arrow
            // is hidden.
            IsMouseHover = false;
        }

        /// <summary>
        /// Sync the item position to the selected window
        /// </summary>
        public void SyncPosition() {
            try {
                // Without an owner there is nothing to align to, so the arrow keeps its last
                // position.
                if (WindowItem == null) return;

                // Calc YPos
                YPos = WindowItem.Y + 2;

                // Calc XPos
                if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Center) {
                    // A saved per-window ratio wins over the default 0.5. Example: window X 100,
                    // width 800, ratio 0.5 and arrow width 41 give 100 + 400 - 20.5 = 479.5, which
                    // puts the arrow's centre at the ratio point.
                    double arrowCenterRatio = WindowItem.WindowSettings != null && WindowItem.WindowSettings.ToolBar.HaveArrowCenterRatio
                        ? WindowItem.WindowSettings.ToolBar.ArrowCenterRatio
                        : 0.5;
                    XPos = (WindowItem.X + WindowItem.XSize * arrowCenterRatio) - (XSize / 2);
                }
                // Left or right placement
                else {
                    // A saved per-window offset wins over the global one.
                    int sideOffset = WindowItem.WindowSettings != null && WindowItem.WindowSettings.ToolBar.HaveOffset
                        ? WindowItem.WindowSettings.ToolBar.SideOffset
                        : Values.ToolBar.Arrow.SideOffset;

                    if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Left) {
                        XPos = WindowItem.X + sideOffset;
                    }
                    else {
                        // Right placement measures from the window's right edge to the arrow's
                        // right edge. Example: X 100, width 800, arrow 41 and offset 10 give 900 -
                        // 41 - 10 = 849.
                        XPos = (WindowItem.X + WindowItem.XSize) - XSize - sideOffset;
                    }
                }

                // Keeps the arrow within the window's horizontal span. If the window is narrower
                // than the arrow, the second check wins: X 100, width 30 and arrow 41 give 89, so
                // the arrow overhangs the left edge.
                if (XPos < WindowItem.X) XPos = WindowItem.X;
                if (XPos + XSize > WindowItem.X + WindowItem.XSize) XPos = WindowItem.X + WindowItem.XSize - XSize;
                // The int casts truncate fractional positions, so 479.5 becomes 479.
                SetWindowPos(Hwnd, new IntPtr(-1),
                    (int)XPos,
                    (int)YPos,
                    0, 0,
                    (uint)(SWP.NOSIZE | SWP.NOACTIVATE));
            }
            catch (NullReferenceException) {
            }
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private void OnMouseEnter(object sender, MouseEventArgs e) {
            IsMouseHover = true;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e) {
            IsMouseHover = false;
        }

        private void OnMouseDown() {
            // Converting the screen cursor to client coordinates gives the grab offset inside the
            // arrow.
            xyMouseClientPos.X = WindowManager.MousePos.X;
            xyMouseClientPos.Y = WindowManager.MousePos.Y;
            ScreenToClient(Hwnd, ref xyMouseClientPos);

            // Set IsDragging to true; the capture keeps the button-up coming when it is released
            // outside the arrow.
            IsDragging = true;
            CaptureMouse();
        }

        private void OnMouseUp() {
            ReleaseMouseCapture();
            if (WindowItem == null || WindowItem.WindowSettings == null) {
                IsDragging = false;
                return;
            }

            // Save Offset to selected window values
            if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Center) {
                // Left edge of the arrow relative to the window, plus half the arrow width,
                // divided by the window width. Example: cursor 500, X 100, grab 12, arrow 41 and
                // width 800 give (388 + 20.5) / 800 ≈ 0.51.
                WindowItem.WindowSettings.ToolBar.ArrowCenterRatio = (
                        (WindowManager.MousePos.X - WindowItem.X - xyMouseClientPos.X) + (XSize / 2)
                    ) / WindowItem.XSize;
                WindowItem.WindowSettings.ToolBar.HaveArrowCenterRatio = true;
            }
            else {
                if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Left) {
                    // The arrow's left edge minus the window's left edge, the same quantity
                    // SyncPosition adds back for left placement.
                    WindowItem.WindowSettings.ToolBar.SideOffset = (WindowManager.MousePos.X - WindowItem.X - xyMouseClientPos.X);
                }
                else {
                    // Distance from the window's right edge to the arrow's right edge, derived from
                    // the cursor and the grab offset.
                    WindowItem.WindowSettings.ToolBar.SideOffset = (WindowItem.X + WindowItem.XSize) - WindowManager.MousePos.X + xyMouseClientPos.X - (int)XSize;
                }
                WindowItem.WindowSettings.ToolBar.HaveOffset = true;
            }
            // Settings are persisted on every release; IsDragging is cleared only after the save.
            WindowItem.SaveSettings();

            // Set IsDragging to false
            IsDragging = false;
        }

        private void OnMouseMove() {
            // Moves the arrow only after a left-button press on it; plain hovering does not move
            // it.
            if (!IsDragging) return;
            if (WindowItem == null) return;

            // Update position on dragging
            XPos = WindowManager.MousePos.X - xyMouseClientPos.X;
            // Same clamp as SyncPosition, so the arrow cannot be dragged past either edge of the
            // window.
            if (XPos < WindowItem.X) XPos = WindowItem.X;
            if (XPos + XSize > WindowItem.X + WindowItem.XSize) XPos = WindowItem.X + WindowItem.XSize - XSize;
            // Only X changes during a drag, and YPos stays where SyncPosition last put it.
            // Example: cursor 500 with grab offset 12 moves the arrow's left edge to 488.
            WinMove(Hwnd,
                (int)XPos,
                (int)YPos);
        }
    }
}
