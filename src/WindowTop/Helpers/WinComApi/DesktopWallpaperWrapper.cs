/*
 * Uses the shell's desktop wallpaper COM object to find a monitor's device path from its rectangle
 * and to read the wallpaper file for a device path. The constructor creates the object once; if
 * that fails, the error is logged, the field stays null and both lookups return null. The id
 * returned by GetMonitorDevicePathByRect is the monitor id that GetDesktopBackground expects.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowTop.Helpers.WinComApi.WinComApiWrappers
{
    /// <summary>
    /// Reads the monitors and their wallpapers from the shell's desktop wallpaper object.
    /// </summary>
    public class DesktopWallpaperWrapper
    {
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Methods are declared in vtable order up to the last one used.
        /// </summary>
        [ComImport]
        [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDesktopWallpaper
        {
            /// <summary>
            /// Kept in place so the later methods line up with their vtable slots; reordering or
            /// removing entries would call the wrong native methods. PreserveSig makes each call
            /// return its HRESULT instead of throwing.
            /// </summary>
            [PreserveSig]
            int SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

            [PreserveSig]
            int GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] out string wallpaper);

            [PreserveSig]
            int GetMonitorDevicePathAt(uint monitorIndex, [MarshalAs(UnmanagedType.LPWStr)] out string monitorId);

            [PreserveSig]
            int GetMonitorDevicePathCount(out uint count);

            [PreserveSig]
            int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out Win32Native.RECT displayRect);
        }

        private readonly IDesktopWallpaper desktopWallpaper;

        public DesktopWallpaperWrapper()
        {
            try
            {
                // Creates the object from its CLSID and casts it to the interface declared above.
                desktopWallpaper = (IDesktopWallpaper)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")));
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Returns the device path of the monitor whose rectangle equals rect, or null.
        /// </summary>
        public string GetMonitorDevicePathByRect(Win32Native.RECT rect)
        {
            // A failed count query is treated the same as a missing object.
            if (desktopWallpaper == null || desktopWallpaper.GetMonitorDevicePathCount(out var count) != Win32Native.S_OK)
                return null;

            for (uint i = 0; i < count; i++)
            {
                // An index that fails is skipped, so the search continues with the remaining
                // monitors.
                if (desktopWallpaper.GetMonitorDevicePathAt(i, out var monitorId) != Win32Native.S_OK)
                    continue;

                // All four edges must match exactly, so a rectangle that is off by even one pixel
                // returns no match.
                if (desktopWallpaper.GetMonitorRECT(monitorId, out var monitorRect) == Win32Native.S_OK &&
                    monitorRect.Left == rect.Left && monitorRect.Top == rect.Top &&
                    monitorRect.Right == rect.Right && monitorRect.Bottom == rect.Bottom)
                {
                    return monitorId;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the wallpaper file shown on the monitor, or null.
        /// </summary>
        public string GetDesktopBackground(string monitorPath)
        {
            // Returns null both when the object is missing and when the HRESULT is not S_OK, so
            // callers cannot tell the two cases apart.
            if (desktopWallpaper == null || desktopWallpaper.GetWallpaper(monitorPath, out var wallpaper) != Win32Native.S_OK)
                return null;

            return wallpaper;
        }
    }
}
