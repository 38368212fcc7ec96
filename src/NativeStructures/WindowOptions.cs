/*
 * Holds one window's display and behaviour settings as public fields in a sequential,
 * Unicode-charset layout, so declaration order fixes the marshalled layout.
 */
using System.Runtime.InteropServices;

namespace NativeStructures
{
    /// <summary>
    /// Inserting or reordering fields shifts every later field's position when the class is
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class WindowOptions
    {
        public bool IsVisible;
        public System.IntPtr Handle;
        public bool IsTopmost;
        public bool IsLocked;
        public bool IsAutoHide;
        public bool IsTransparent;
        public bool IsAnimated;
        public bool IsSnapEnabled;
        public double Opacity;
        public int Padding;
        public double Width;
        public bool IsResizable;
        public double Left;
        public double Top;
        public bool IsMaximized;

        public bool IsMinimized;
        public bool IsFloating;
        public bool IsDocked;
        public bool IsCollapsed;
        public byte Level;
        public bool IsPinned;
        public bool IsHidden;

    }
}
