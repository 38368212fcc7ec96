/*
 * Static helpers called directly by the rest of the program. Init reads the DPI values once; the
 * conversion methods and the shadow measurement then use them. All dispatch methods funnel work
 * through ActionRunThreadFunction, so any exception ends up in App.HandleFatalException or the
 * NLog log. Background work started with lockThreads true runs one piece at a time, using the App
 * instance as a shared monitor, while work queued to the interface thread never takes that lock.
 * Until Init runs, the DPI properties and conversions use 96.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NLog;

namespace WindowTop.Helpers
{
    public static class WpfHelpers
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

	    // Computer's DPI settings
	    public static int DpiX { get; private set; } = 96;
	    public static int Dpi { get; private set; } = 96;
	    public static double DpiScalar { get; private set; } = 1.0;


        public static void Init()
	    {
		    LoadDpiScaling();
	    }

	    private static void LoadDpiScaling()
	    {
		    // Even though you can get a DPI for each screen, this assumes that every screen has the same DPI. This is clunky but works
		    try
		    {
			    // Reads the non-public static DpiX and Dpi properties of SystemParameters by
			    // reflection; a missing property or a failed cast throws and lands in the fallback
			    // below.
			    DpiX = (int) typeof (SystemParameters).GetProperty ("DpiX", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null, null);
			    Dpi  = (int) typeof (SystemParameters).GetProperty ("Dpi", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null, null);

                // For example, a Dpi of 144 gives a DpiScalar of 1.5.
                DpiScalar = Dpi / 96.0;
            }
		    catch (Exception)
		    {
			    log.Error("Failed to load DPI scaling settings. Assuming DPI is 96");

			    // Default to 96 if it can't load
			    DpiX = Dpi = 96;
		    }

	    }

	    /// <summary>
	    /// Converts the actual size of a control to the WPF virtual size. Useful if you know the actual size of an image such as a 100x100 icon, and want to know how much space it actually takes up in the wpf UI
	    /// </summary>
	    /// <param name="x"></param>
	    /// <param name="dpiX">DPI to convert</param>
	    /// <returns></returns>
	    public static double DpiXConvertToVirtual(double x, double dpiX) => (x * (96.0 / dpiX));
        /// <summary>
        /// Horizontal conversions use DpiX and vertical ones use Dpi; for example, 150 real pixels
        /// at 144 DPI become 150 * 96 / 144 = 100 virtual units, and DpiXConvertToReal turns 100
        /// back into 150.
        /// </summary>
        public static double DpiXConvertToVirtual(this double x) => DpiXConvertToVirtual(x, DpiX);
        public static double DpiXConvertToReal(this double x)    => x * (DpiX / 96.0);

        public static double DpiYConvertToVirtual(double y, double dpiY) => y * (96.0 / dpiY);        
        public static double DpiYConvertToVirtual(this double y)              => DpiYConvertToVirtual(y, Dpi);

        public static double DpiYConvertToReal(this double y) => y * (Dpi / 96.0);

        /// <summary>
        /// Executes an action in the UI thread
        /// </summary>
        /// <param name="waitForFinish">Whether to wait for the finish (blocking for this thread) before continuing</param>
        /// <param name="dispatcherPriority">Priority of this dispatcher</param>
        public static void RunInUiThread(Action action, bool waitForFinish = false, int waitTimeout = 1000, DispatcherPriority dispatcherPriority = DispatcherPriority.Normal)
        {
            // SystemIdle work runs only after every higher-priority dispatcher item.
            if (App.Exited)
            {
                // Cut off the dispatcher
                dispatcherPriority = DispatcherPriority.SystemIdle;
            }
            
            // Run in ui thread
            if (!waitForFinish)
            {
                // Passes false so that work on the interface thread never waits on the App lock
                // held by background actions.
                App.Instance.Dispatcher.BeginInvoke(() => { ActionRunThreadFunction(action, false); }, dispatcherPriority);
            }
            else
            {
                AutoResetEvent waiter = new AutoResetEvent(false);
                bool abandoned = false;
                App.Instance.Dispatcher.BeginInvoke(() =>
                {
                    ActionRunThreadFunction(action, false);
                    lock (waiter)
                    {
                        if (abandoned) waiter.Dispose();
                        else waiter.Set();
                    }
                }, dispatcherPriority);

                // Returns after at most waitTimeout milliseconds, even if the action has not run
                // or finished by then.
                bool signalled = waiter.WaitOne(waitTimeout);
                lock (waiter)
                {
                    if (signalled || waiter.WaitOne(0)) waiter.Dispose();
                    else abandoned = true;
                }
            }
        }

        /// <summary>
        /// Executes an action asynchronously in a different thread. This detaches it from the parent thread so that exceptions and thrown over.
        /// </summary>
        public static void RunInNonUiThread(Action actionToRun, bool lockThreads = true)
        {
            // Each call starts a new dedicated thread that is never joined, so the caller
            // continues at once.
            ThreadStart ts = new ThreadStart(() => ActionRunThreadFunction(actionToRun, lockThreads));
            new Thread(ts).Start();
        }

        /// <summary>
        /// Runs an action that's required to happen in another thread
        /// </summary>
        /// <param name="actionToRun"></param>
        private static void ActionRunThreadFunction(Action actionToRun, bool lockThreads = true)
        {
            try
            {
                if (lockThreads)
                {
                    // Monitor locks are re-entrant, so an action that starts another locked action
                    // inline on the same thread does not block itself.
                    lock (App.Instance)
                    {
                        actionToRun.Invoke();
                    }
                }
                else
                {
                    actionToRun.Invoke();
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught here, so a failing action never ends its thread or the
                // dispatcher loop; the report is queued to the interface thread.
                if (App.Instance != null)
                {
                    try
                    {
                        App.Instance.Dispatcher.InvokeAsync(() =>
                        {
                            App.Instance?.HandleFatalException(e);
                        });
                    }
                    catch (Exception ex)
                    {
                        // Logs both the dispatch failure and the original exception, so the first
                        // error is still recorded.
                        log.Fatal($"Failed to show the fatal error. failure: {ex}");
                        log.Fatal(e);
                    }
                }
                else
                {
                    log.Fatal(e);
                }
            } 
        }

        /// <summary>
        /// Sets rect to the outer window rectangle from GetWindowRect, then shrinks it by half the
        /// width difference between that and the Win32Wrapper.DwmGetWindowRect rectangle, the
        /// latter rescaled from the window's own DPI to DpiX and Dpi.
        /// </summary>
        public static void GetWindowRectWithoutShadow(IntPtr hWnd, ref Win32Native.RECT rect)
        {
            double scale = Win32Native.GetDpiForWindow(hWnd);

            Win32Native.RECT winRect = new Win32Native.RECT();
            Win32Wrapper.DwmGetWindowRect(hWnd, ref winRect);

            // With DpiX 96 and a window at 144 DPI, a DWM width of 1500 becomes 1000.
            winRect.Left = (int) (winRect.Left * (DpiX / scale));
            winRect.Right = (int) (winRect.Right * (DpiX / scale));
            winRect.Top = (int) (winRect.Top * (Dpi / scale));
            winRect.Bottom = (int) (winRect.Bottom * (Dpi / scale));

            Win32Native.GetWindowRect(hWnd, ref rect);

            // For example, a GetWindowRect width of 1016 against a rescaled width of 1000 gives 8;
            // Left grows by 8, Right and Bottom shrink by 8, and Top keeps its value.
            int totalShadow = ((rect.Right - rect.Left)- (winRect.Right - winRect.Left)) / 2 ;

            rect.Left += totalShadow;
            rect.Right -= totalShadow;
            rect.Bottom -= totalShadow;
        }

        /// <summary>
        /// Shows the popup without blocking, owned by the application's main window; the returned
        /// task completes with a null result when the popup's Closed event fires.
        /// </summary>
        public static Task ShowPopupAsync<TPopup>(TPopup popup) where TPopup : Window
        {
            TaskCompletionSource<object> task = new TaskCompletionSource<object>();
            popup.Owner = Application.Current.MainWindow;
            popup.Closed += (s, a) => task.SetResult(null);
            popup.Show();
            popup.Focus();
            return task.Task;
        }

        // Safely attempts to enter a lock, checks if possible
        public static void SafeLock(object lockObject, Action action, int maxTime = 5000, bool continueOnFailure = true)
        {
            // The wait is in milliseconds; the finally releases the lock even when the action
            // throws.
            if (Monitor.TryEnter(lockObject, maxTime))
            {
                try
                {
                    action.Invoke();
                }
                finally
                {
                    Monitor.Exit(lockObject);    
                }
            }
            else
            {
                log.Error($"Failed to enter lock");
                // On timeout, the action either runs without the lock or an exception is thrown
                // and the action never runs.
                if (continueOnFailure)
                {
                    log.Info($"Executing the action {action?.Method?.Name} anyway");
                    action.Invoke();
                }
                else
                {
                    throw new Exception($"Failed to enter lock for {action?.Method?.Name}");
                }
            }
        }

        public static bool IsOnUiThread()
        {
            return App.Instance.Dispatcher.CheckAccess();
        }

        public static void EnsureRunNotInUiThread(Action actionToRun, bool lockThreads = true)
        {
            // Ensure this doesn't run on the UI thread
            if (IsOnUiThread())
            {
                // From the interface thread the action goes to a new thread, so this call returns
                // before the action completes.
                WpfHelpers.RunInNonUiThread(actionToRun, lockThreads);
            }
            else
            {
                // Off the interface thread the action runs inline, so the caller waits for it.
                ActionRunThreadFunction(actionToRun, lockThreads);
            }
        }
        
        public static void EnsureRunInUiThread(Action action)
        {
            // Ensure this runs on the UI thread
            if (IsOnUiThread())
            {
                // Runs inline and at once on the interface thread; otherwise it is queued at
                // Normal priority without waiting for it to finish.
                if (action != null) ActionRunThreadFunction(action, false);
            }
            else
            {
                WpfHelpers.RunInUiThread(action);
            }
        }
    }
}
