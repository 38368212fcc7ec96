/*
 * WPF threading and DPI helpers. Init reads the system DPI once into static properties, and the
 * conversion and window-rectangle helpers use those values. The thread helpers move work on or off
 * App.Instance's dispatcher. Background actions can be serialized by locking App.Instance, and
 * every exception from a dispatched or threaded action is logged as fatal and shown as a fatal
 * toast.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using WindowTop.Managers;
using System.Windows.Threading;

namespace WindowTop.Helpers
{
    public class WpfHelpers
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// DpiX is used for horizontal conversions and Dpi for vertical ones. Both stay at 96 until
        /// Init succeeds.
        /// </summary>
        public static int DpiX { get; private set; } = 96;
        public static int Dpi { get; private set; } = 96;
        public static double DpiScalar { get; private set; } = 1;


        public static void Init()
        {
            LoadDpiScaling();
        }

        private static void LoadDpiScaling()
        {
            try
            {
                // Both values come from non-public static members of SystemParameters, read
                // through reflection. A missing member makes GetProperty return null, and the
                // resulting exception falls into the 96-DPI fallback.
                DpiX = (int)typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static)
                    .GetValue(null, null);
                Dpi = (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static)
                    .GetValue(null, null);
                DpiScalar = (double)Dpi / 96;
            }
            catch (Exception)
            {
                log.Error("Failed to load DPI scaling settings. Assuming DPI is 96");
                DpiX = Dpi = 96;
            }
        }

        /// <summary>
        /// Turns physical pixels into 96-DPI units. Example at 144 DPI: 150 becomes 100.
        /// DpiXConvertToReal is the inverse, so 100 becomes 150.
        /// </summary>
        public static double DpiXConvertToVirtual(double x, double dpiX)
        {
            return x * (96 / dpiX);
        }

        public static double DpiXConvertToVirtual(double x)
        {
            return DpiXConvertToVirtual(x, DpiX);
        }

        public static double DpiXConvertToReal(double x)
        {
            return x * ((double)DpiX / 96);
        }

        public static double DpiYConvertToVirtual(double y, double dpiY)
        {
            return y * (96 / dpiY);
        }

        public static double DpiYConvertToVirtual(double y)
        {
            return DpiYConvertToVirtual(y, Dpi);
        }

        public static double DpiYConvertToReal(double y)
        {
            return y * ((double)Dpi / 96);
        }

        public static bool IsOnUiThread()
        {
            return App.Instance.Dispatcher.CheckAccess();
        }

        /// <summary>
        /// From the UI thread, the action runs on a new thread, under the App.Instance lock when
        /// lockThreads is set, so locked background actions run one at a time. From any other
        /// thread, it runs inline with no lock and no exception handling.
        /// </summary>
        public static void EnsureRunNotInUiThread(Action actionToRun, bool lockThreads = true)
        {
            if (IsOnUiThread())
            {
                new Thread(() => {
                    try
                    {
                        if (lockThreads)
                        {
                            lock (App.Instance)
                                actionToRun();
                        }
                        else
                        {
                            actionToRun();
                        }
                    }
                    catch (Exception exception)
                    {
                        log.Fatal(exception);
                        App.ToastManager.ShowFatalError(exception);
                    }
                }).Start();

                return;
            }

            actionToRun();
        }

        /// <summary>
        /// On the UI thread the action runs immediately. Elsewhere it is queued at ApplicationIdle
        /// priority without waiting for it to finish.
        /// </summary>
        public static void EnsureRunInUiThread(Action action)
        {
            if (IsOnUiThread())
            {
                action?.Invoke();
                return;
            }

            RunInUiThread(action);
        }

        public static void RunInUiThread(Action action, bool waitForFinish = false, int waitTimeout = 1000, DispatcherPriority dispatcherPriority = DispatcherPriority.ApplicationIdle)
        {
            
            // After the app has exited, work is queued at Normal priority instead of the requested
            // one.
            if (App.Exited)
                dispatcherPriority = DispatcherPriority.Normal;
            
            if (!waitForFinish)
            {
                App.Instance.Dispatcher.BeginInvoke(new Action(() => {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        log.Fatal(exception);
                        App.ToastManager.ShowFatalError(exception);
                    }
                }), dispatcherPriority);

                return;
            }

            // The event is set on both success and failure. WaitOne gives up after waitTimeout
            // milliseconds, 1000 by default, and the caller is not told whether the action ran.
            var waiter = new AutoResetEvent(false);
            App.Instance.Dispatcher.BeginInvoke(new Action(() => {
                try
                {
                    action();
                    waiter.Set();
                }
                catch (Exception exception)
                {
                    log.Fatal(exception);
                    App.ToastManager.ShowFatalError(exception);
                    waiter.Set();
                }
            }), dispatcherPriority);

            waiter.WaitOne(waitTimeout);
        }

        public static void RunInNonUiThread(Action actionToRun, bool lockThreads = true)
        {
            new Thread(() => {
                try
                {
                    if (lockThreads)
                    {
                        lock (App.Instance)
                            actionToRun();
                    }
                    else
                    {
                        actionToRun();
                    }
                }
                catch (Exception exception)
                {
                    log.Fatal(exception);
                    App.ToastManager.ShowFatalError(exception);
                }
            }).Start();
        }

        /// <summary>
        /// Scales the frame rectangle from the window's own DPI to the app DPI, then compares its
        /// width with GetWindowRect's. Half the difference is taken as the border on each side.
        /// Example: a 1016 px window and a 1000 px frame give 8, which moves Left in by 8 and Right
        /// and Bottom in by 8, while Top stays unchanged.
        /// </summary>
        public static void GetWindowRectWithoutShadow(IntPtr hWnd, ref Win32Native.RECT rect)
        {
            var dpi = Win32Native.GetDpiForWindow(hWnd);

            Win32Native.RECT frame = new Win32Native.RECT();
            Win32Wrapper.DwmGetWindowRect(hWnd, ref frame);

            frame.Left = (int)(frame.Left * ((double)DpiX / dpi));
            frame.Right = (int)(frame.Right * ((double)DpiX / dpi));
            frame.Top = (int)(frame.Top * ((double)Dpi / dpi));
            frame.Bottom = (int)(frame.Bottom * ((double)Dpi / dpi));

            Win32Native.GetWindowRect(hWnd, ref rect);

            var diff = (-rect.Left + 
                        rect.Right - 
                        (frame.Right - frame.Left)) / 2;
            
            rect.Left += diff;
            rect.Right -= diff;
            rect.Bottom -= diff;
        }

        /// <summary>
        /// The popup is shown non-modally and owned by the main window. The returned task completes
        /// when the popup closes, so callers can await the close.
        /// </summary>
        public static Task ShowPopupAsync<TPopup>(TPopup popup) where TPopup : Window
        {
            var task = new TaskCompletionSource<object>();
            popup.Owner = Application.Current.MainWindow;
            popup.Closed += (s, a) => { task.SetResult(null); };
            popup.Show();
            popup.Focus();
            return task.Task;
        }
    }
}
