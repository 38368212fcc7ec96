using System;
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO.Compression;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using Windows.System;
using Windows.Management.Deployment;
using WindowTop.UI.Dialogs;

namespace WindowTop.Managers
{
    public class UwpStoreContextManager
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        static IntPtr contextWinHandle = IntPtr.Zero;

        /// <summary>
        /// Get the StoreContext object of the current app
        /// </summary>
        /// <param name="ownerWindow">the onwer window handle</param>
        /// <returns></returns>
        public static StoreContext GetStoreContextForApp(IntPtr ownerWindow = default)
        {
            try
            {
                // Get the context object
                var context = StoreContext.GetDefault();

                // If the the owner window is null, generate a fake one
                if (ownerWindow == IntPtr.Zero)
                {
                    if (contextWinHandle == IntPtr.Zero)
                    {
                        var win = new Window()
                        {
                            Topmost = true,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };

                        contextWinHandle = new WindowInteropHelper(win).EnsureHandle();
                    }

                    ownerWindow = contextWinHandle;
                }

                // Initialize the context with the window
                WinRT.Interop.InitializeWithWindow.Initialize(context, ownerWindow);
                return context;
            }
            catch (Exception e)
            {
                log.Error("An error has occured while loading the license information from Microsoft Store. Exception: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Get the StoreContext object of the current app
        /// </summary>
        /// <param name="ownerWindow">the onwer window</param>
        /// <returns></returns>
        public static StoreContext GetStoreContextForApp(Window ownerWindow)
        {
            return GetStoreContextForApp(ownerWindow != null
                ? new WindowInteropHelper(ownerWindow).EnsureHandle()
                : IntPtr.Zero);
        }
    }
}
