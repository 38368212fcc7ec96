/*
 * Screen element types used for automatic window moves. HwndScreenElement and
 * DefaultPositionResolver read a window's rectangle with GetWindowRect and turn it into a top-left
 * position and a size; DefaultPositionResolver can also move the window. MovingElement takes its
 * position and size from an IAutoMovePositionResolver, writes X and Y back through it, and hides
 * or shows the window, skipping moves while it is hidden.
 */
using System;
using WindowTop.Helpers;

namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    /// <summary>
    /// The virtual position here is simply the window's real screen rectangle, and a move goes
    /// straight to WinMove.
    /// </summary>
    public class DefaultPositionResolver : IAutoMovePositionResolver
    {
        private readonly IntPtr hwnd;

        public int VirtualX { get; private set; }
        public int VirtualY { get; private set; }
        public int VirtualXSize { get; private set; }
        public int VirtualYSize { get; private set; }

        public DefaultPositionResolver(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }

        public void VirtualEnsurePositionThreadSafe(int virtualX, int virtualY)
        {
            Win32Wrapper.WinMove(hwnd, virtualX, virtualY);
        }

        /// <summary>
        /// Example: a rectangle from 100,50 to 900,650 gives VirtualX 100, VirtualY 50 and a size
        /// of 800×600.
        /// </summary>
        public void ResolveVirtualPositionThreadSafe()
        {
            Win32Native.RECT rect = new Win32Native.RECT();
            Win32Native.GetWindowRect(hwnd, ref rect);
            VirtualX = rect.Left;
            VirtualY = rect.Top;
            VirtualXSize = rect.Right - rect.Left;
            VirtualYSize = rect.Bottom - rect.Top;
        }

    }

    public class HwndScreenElement : IScreenElement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int XSize { get; set; }
        public int YSize { get; set; }
        public IntPtr Hwnd { get; private set; }

        public HwndScreenElement(IntPtr hwnd)
        {
            Hwnd = hwnd;
        }

        /// <summary>
        /// Same conversion as in DefaultPositionResolver: the top-left corner becomes X and Y, and
        /// right minus left and bottom minus top become the sizes.
        /// </summary>
        public void ReloadRectThreadSafe()
        {
            Win32Native.RECT rect = new Win32Native.RECT();
            Win32Native.GetWindowRect(Hwnd, ref rect);
            X = rect.Left;
            Y = rect.Top;
            XSize = rect.Right - rect.Left;
            YSize = (rect.Bottom - rect.Top);

        }
    }

    public class MovingElement : IScreenElement
    {
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int XSize { get; set; }
        public int YSize { get; set; }
        public bool KeepStartXY { get; set; }
        public IntPtr Hwnd { get; }
        public IAutoMoveWindow Element { get; }
        public IAutoMovePositionResolver PositionResolver { get; }
        public bool AutoMove { get; set; } = true;
        /// <summary>
        /// Tracks only the Hide and Show calls made through this class, not visibility changes made
        /// to the window elsewhere.
        /// </summary>
        bool IsVisible { get; set; } = true;

        public MovingElement(IAutoMoveWindow element, IAutoMovePositionResolver positionResolver, IntPtr hwnd, int xStart, int yStart, bool keepStartXY = false)
        {
            Element = element;
            // A null resolver falls back to reading and moving the hwnd directly.
            PositionResolver = positionResolver ?? new DefaultPositionResolver(hwnd);
            StartX = xStart;
            StartY = yStart;
            KeepStartXY = keepStartXY;
            Hwnd = hwnd;
            // X and Y therefore start at the window's current position, not at xStart and yStart.
            ReloadRectThreadSafe();
           
        }

        public void ReloadRectThreadSafe()
        {
            PositionResolver.ResolveVirtualPositionThreadSafe();
            X = PositionResolver.VirtualX;
            Y = PositionResolver.VirtualY;
            XSize = PositionResolver.VirtualXSize;
            YSize = PositionResolver.VirtualYSize;
        }

        /// <summary>
        /// Pushes X and Y through the resolver. It does nothing after HideThreadSafe until
        /// ShowThreadSafe is called.
        /// </summary>
        public void MoveToDefinedPositionThreadSafe()
        {
            if (!IsVisible) {
                return;
            }
            PositionResolver.VirtualEnsurePositionThreadSafe(X, Y);
        }

        public void HideThreadSafe()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.ShowWindowCommands.Hide);
            IsVisible = false;
        }
        public void ShowThreadSafe()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.ShowWindowCommands.Show);
            IsVisible = true;
        }

    }
}
