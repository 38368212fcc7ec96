/*
 * Shows a small topmost arrow window along the top edge of the window held in WindowItem, and lets
 * the user drag it sideways along that edge. The constructor creates the native handle while the
 * window is hidden and hooks WndProc. WndProc sends left-button press, release and move messages
 * to the drag handlers. Press records the grab point in xyMouseClientPos and sets IsDragging. Move
 * repositions the arrow while dragging. Release writes the final position into the window's
 * settings as a center ratio or a side offset, depending on the global placement option.
 * SyncPosition reads those settings back to place the arrow.
 */
using System;
using System.Windows;
using ModernWpf.Controls;
using NLog;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Settings;

namespace WindowTop.UI
{
    /// <summary>
    /// Interaction logic for WTToolBarArrow.xaml
    /// </summary>
    public partial class WTToolBarArrow
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public WindowItem WindowItem { get; set; }
        public double XSize { get; }
        public double YSize { get; }
        public double XPos { get; private set; }
        public double YPos { get; private set; }
        public bool IsShown { get; private set; }
        public IntPtr Hwnd { get; }
        public bool IsMouseHover { get; private set; }
        public bool IsDragging { get; private set; }
        /// <summary>
        /// Cursor position inside the arrow, in client coordinates, taken on press; move and
        /// release subtract it so the grabbed point stays under the cursor.
        /// </summary>
        private Win32Native.POINT xyMouseClientPos;

        public WTToolBarArrow()
        {
            InitializeComponent();
            // XSize and YSize first take the XAML size; the window is then shown at zero size so a
            // handle exists, and hidden through Win32 before the real size is restored.
            LoadColor(Values.ToolBar.Arrow.Color);
            XSize = Width;
            YSize = Height;
            Width = 0;
            Height = 0;
            Show();
            Hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            Win32Wrapper.RemoveWindowFromProgramSwitcher(Hwnd);
            System.Windows.Interop.HwndSource.FromHwnd(Hwnd)?.AddHook(WndProc);
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.ShowWindowCommands.Hide);
            Width = XSize;
            Height = YSize;
            var rect = new Win32Native.RECT();
            // When DWM reports the window rect, the measured size replaces the XAML size, e.g.
            // Left 100 and Right 129 give XSize 30.
            if (Win32Wrapper.DwmGetWindowRect(Hwnd, ref rect))
            {
                XSize = rect.Right - rect.Left + 1;
                YSize = rect.Bottom - rect.Top + 1;
            }
        }

        public void LoadColor(Color color)
        {
            ArrowIcon.Foreground = new System.Windows.Media.SolidColorBrush(color.AsWindowsMediaColor());
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case Win32Native.WM_LBUTTONDOWN:
                    OnMouseDown();
                    break;
                case Win32Native.WM_LBUTTONUP:
                    OnMouseUp();
                    break;
                case Win32Native.WM_MOUSEMOVE:
                    OnMouseMove();
                    break;
            }
            // Returns zero without setting handled, so every message still gets its normal
            // processing.
            return IntPtr.Zero;
        }

        public void ShowArrow()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.ShowWindowCommands.ShowNoActivate);
            // An insert-after handle of -1 is HWND_TOPMOST, so this raises the arrow above normal
            // windows without moving, resizing or activating it.
            Win32Native.SetWindowPos(Hwnd, new IntPtr(-1), 0, 0, 0, 0, (int)(Win32Native.SetWindowPosFlags.IgnoreMove | Win32Native.SetWindowPosFlags.IgnoreResize | Win32Native.SetWindowPosFlags.DoNotActivate));
            IsShown = true;
        }

        public void HideArrow()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.ShowWindowCommands.Hide);
            IsShown = false;
            IsMouseHover = false;
        }

        public void SyncPosition()
        {
            try
            {
                if (WindowItem == null) return;
                YPos = WindowItem.Y + 2;
                if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Center)
                {
                    // With no saved ratio the arrow is centered: window X 100, width 800, arrow 40
                    // gives 100 + 400 - 20 = 480.
                    double ratio = WindowItem.WindowSettings != null && WindowItem.WindowSettings.ToolBar.HaveArrowCenterRatio ? WindowItem.WindowSettings.ToolBar.ArrowCenterRatio : 0.5;
                    XPos = WindowItem.X + (WindowItem.XSize * ratio) - XSize / 2;
                }
                else
                {
                    // A per-window offset overrides the global one; Left measures from the
                    // window's left edge, Right from its right edge to the arrow's right edge.
                    int sideOffset = WindowItem.WindowSettings != null && WindowItem.WindowSettings.ToolBar.HaveOffset ? WindowItem.WindowSettings.ToolBar.SideOffset : Values.ToolBar.Arrow.SideOffset;
                    if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Left)
                        XPos = WindowItem.X + sideOffset;
                    else
                        XPos = WindowItem.X + WindowItem.XSize - XSize - sideOffset;
                }
                // The arrow is clamped inside the window's horizontal span; the right clamp runs
                // last, so an arrow wider than the window aligns to the right edge.
                if (XPos < WindowItem.X) XPos = WindowItem.X;
                if (XPos + XSize > WindowItem.X + WindowItem.XSize) XPos = WindowItem.X + WindowItem.XSize - XSize;
                Win32Native.SetWindowPos(Hwnd, new IntPtr(-1), (int)XPos, (int)YPos, 0, 0, (int)(Win32Native.SetWindowPosFlags.IgnoreResize | Win32Native.SetWindowPosFlags.DoNotActivate));
            }
            catch (NullReferenceException)
            {
            }
        }

        private void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => IsMouseHover = true;

        private void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => IsMouseHover = false;

        private void OnMouseDown()
        {
            xyMouseClientPos.X = WindowManager.MousePos.X;
            xyMouseClientPos.Y = WindowManager.MousePos.Y;
            // Converts the screen cursor position into the arrow's client coordinates, giving the
            // grab offset.
            Win32Native.ScreenToClient(Hwnd, ref xyMouseClientPos);
            IsDragging = true;
            // Capturing the mouse keeps move and release messages coming while the cursor is
            // outside the arrow.
            CaptureMouse();
        }

        private void OnMouseUp()
        {
            ReleaseMouseCapture();
            IsDragging = false;
            if (WindowItem == null || WindowItem.WindowSettings == null) return;
            if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Center)
            {
                // Inverts the Center formula in SyncPosition: cursor 500, grab 10, window X 100,
                // arrow 40, width 800 gives (500 - 100 - 10 + 20) / 800 = 0.5125; the cursor is
                // not clamped here, so the ratio can fall outside 0 to 1 until SyncPosition clamps
                // it.
                WindowItem.WindowSettings.ToolBar.ArrowCenterRatio = (WindowManager.MousePos.X - WindowItem.X - xyMouseClientPos.X + XSize / 2) / WindowItem.XSize;
                WindowItem.WindowSettings.ToolBar.HaveArrowCenterRatio = true;
            }
            else
            {
                if (Values.ToolBar.Arrow.Placement == ToolBarType.ArrowType.PlacementOptionType.Left)
                    WindowItem.WindowSettings.ToolBar.SideOffset = WindowManager.MousePos.X - WindowItem.X - xyMouseClientPos.X;
                else
                    WindowItem.WindowSettings.ToolBar.SideOffset = WindowItem.X + WindowItem.XSize - (int)XSize - WindowManager.MousePos.X + xyMouseClientPos.X;
                WindowItem.WindowSettings.ToolBar.HaveOffset = true;
            }
            WindowItem.SaveSettings();
            IsDragging = false;
        }

        private void OnMouseMove()
        {
            if (!IsDragging) return;
            if (WindowItem == null) return;
            // Only X follows the cursor; Y stays at the value SyncPosition last set.
            XPos = WindowManager.MousePos.X - xyMouseClientPos.X;
            if (XPos < WindowItem.X) XPos = WindowItem.X;
            if (XPos + XSize > WindowItem.X + WindowItem.XSize) XPos = WindowItem.X + WindowItem.XSize - XSize;
            Win32Wrapper.WinMove(Hwnd, (int)XPos, (int)YPos);
        }
    }
}
