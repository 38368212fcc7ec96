/*
 * Creates the Windows Store context used for licensing and purchase UI, and gives it an owner
 * window through the IInitializeWithWindow COM interface. When the caller has no window, one
 * hidden topmost window is created the first time, and its handle is reused on later calls.
 * Failures are logged and become a null result, so callers must check for null.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;
using Logging;

namespace StoreLicensing
{
    /// <summary>
    /// Store Context helper methods.
    ///
    /// There should only be one StoreContext in the application, and this class provides methods to get a StoreContext with the window handle the store will use as the anchor for store UI windows such as purchasing.
    /// </summary>
    /// <seealso href="https://stackoverflow.com/a/63709654"/>
    public class StoreLicense
    {
        /// <summary>
        /// The logger for the class.
        /// </summary>
        private static readonly Logger2 Log = new Logger2("S6LUV");

        /// <summary>
        /// The shared anchor window handle.
        /// </summary>
        private static IntPtr anchorWindowHandle = IntPtr.Zero;

        #region IInitializeWithWindow replacement

        /// <summary>
        /// Initializing with the window handle interface.
        ///
        /// This is needed because StoreContext is a WinRT class, which does not inherently have a way to specify the HWND for UI.
        /// You need to specify the HWND when calling StoreContext.GetDefault().
        /// </summary>
        [ComImport]
        [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IStoreWindowInit
        {
            /// <summary>
            /// Adds the HWND.
            /// </summary>
            /// <param name="hWnd">The window handle.</param>
            void InitializeWithWindow(IntPtr hWnd);
        }

        #endregion IInitializeWithWindow replacement

        #region Store context

        /// <summary>
        /// Gets a context for the default app.
        /// </summary>
        /// <param name="iHwnd">The i HWND.</param>
        /// <returns></returns>
        public static StoreContext LoadStoreContext(IntPtr iHwnd)
        {
            try
            {
                // The cast below queries this object for the COM interface. If the interface is
                // not there it throws InvalidCastException, which the catch handles.
                var storeContext = StoreContext.GetDefault();

                /*
                 * When making using Windows.Services.Store in a desktop app you should get a reference to the StoreContext and set the window handle for parenting windows.
                 * https://stackoverflow.com/a/63709654
                 */
                var initializeWithWindow = (IStoreWindowInit)storeContext;

                // If no window specified, use a shared topmost anchor window
                if (iHwnd == IntPtr.Zero)
                {
                    // Only the handle is kept, not the Window object, and the window is never
                    // shown. EnsureHandle creates the HWND without displaying it.
                    if (anchorWindowHandle == IntPtr.Zero)
                    {
                        var window = new Window { Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen };
                        anchorWindowHandle = new WindowInteropHelper(window).EnsureHandle();
                    }

                    iHwnd = anchorWindowHandle;
                }

                // This must run before any store UI call on this context so that its dialogs are
                // owned by iHwnd.
                initializeWithWindow.InitializeWithWindow(iHwnd);

                return storeContext;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                Log.S50("An error has occured while loading the license information from Microsoft Store. Exception: " + e.Message, false);
            }

            return null;
        }

        /// <summary>
        /// Gets the store context for the specified window handle.
        /// </summary>
        /// <param name="iWindow">The i window.</param>
        /// <returns></returns>
        public static StoreContext GetStoreContext(Window iWindow)
        {
            // EnsureHandle creates the HWND if iWindow has not been shown yet, so a window that is
            // still loading can be passed.
            return LoadStoreContext(iWindow != null
                ? new WindowInteropHelper(iWindow).EnsureHandle()
                // We never really use a null value here, but we place it for fail-safety
                : IntPtr.Zero);
        }

        #endregion
    }
}
