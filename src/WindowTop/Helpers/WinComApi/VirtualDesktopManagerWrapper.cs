using System;
using System.Runtime.InteropServices;

namespace WindowTop.Helpers.WinComApi.WinComApiWrappers
{
    /// <summary>
    /// Asks the shell's virtual desktop manager on which virtual desktop a window is.
    /// </summary>
    public class VirtualDesktopManagerWrapper
    {
        private static readonly AppLogger log = new AppLogger();

        [ComImport]
        [Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManager
        {
            [PreserveSig]
            int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        }

        private readonly IVirtualDesktopManager virtualDesktopManager;

        public VirtualDesktopManagerWrapper()
        {
            try
            {
                virtualDesktopManager = (IVirtualDesktopManager)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A")));
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// A window whose desktop cannot be told, because the manager is missing or the query
        /// fails (also when it cannot be reached from the calling thread), counts as being on the
        /// current desktop.
        /// </summary>
        public bool IsWindowOnCurrentVirtualDesktop(IntPtr hwnd)
        {
            if (virtualDesktopManager == null)
                return true;

            try
            {
                return virtualDesktopManager.IsWindowOnCurrentVirtualDesktop(hwnd, out var onCurrentDesktop) != Win32Native.S_OK
                       || onCurrentDesktop;
            }
            catch (InvalidCastException)
            {
                return true;
            }
        }
    }
}
