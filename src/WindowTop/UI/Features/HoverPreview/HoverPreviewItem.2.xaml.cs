/*
 * Shows a live DWM thumbnail of another window in a borderless, non-activating window that follows
 * the mouse. Show registers the thumbnail of the IHoverPreviewItem's source window, sizes the
 * preview from its aspect ratio, places it beside the cursor and starts a background thread. Every
 * 10 ms that thread marshals to the UI thread to reposition the preview and keep it above other
 * windows. During the first 500 ms it also fades the preview in and hides it if the cursor leaves
 * the item's WPF window. Hide stops the thread and unregisters the thumbnail, and one shared
 * instance serves every caller.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WindowTop.Helpers;
using static WindowTop.Helpers.Win32Native;

namespace WindowTop.UI.Features.HoverPreview
{
    /// <summary>
    /// Interaction logic for HoverPreviewItem.xaml
    /// </summary>
    public partial class HoverPreviewItem : Window
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private static HoverPreviewItem instance = null;

        public static HoverPreviewItem Instance
        {
            get
            {
                // Created on first access and then reused, so every Show and Hide acts on the same
                // window and thumbnail handle.
                return instance ?? (instance = new HoverPreviewItem());
            }
        }

        /// <summary>
        /// Handle from DwmRegisterThumbnail; zero means no thumbnail is registered, which Hide
        /// checks before unregistering.
        /// </summary>
        IntPtr phThumbnailId = IntPtr.Zero;
        IntPtr hWnd = IntPtr.Zero;

        /// <summary>
        /// The flags tell DWM which fields to apply: destination rectangle, visibility and opacity.
        /// With fSourceClientAreaOnly false, the whole source window, frame included, is drawn.
        /// </summary>
        DWM_THUMBNAIL_PROPERTIES dwmThumbnailProperties =
            new DWM_THUMBNAIL_PROPERTIES()
            {
                dwFlags = DWM_TNP.DWM_TNP_RECTDESTINATION | DWM_TNP.DWM_TNP_VISIBLE | DWM_TNP.DWM_TNP_OPACITY | DWM_TNP.DWM_TNP_SOURCECLIENTAREAONLY,
                fVisible = true,
                fSourceClientAreaOnly = false
            };

        IHoverPreviewItem _autoMoveableWindow;
        public int xPreviewSize;
        private Thread previewAnimationThread;
        private POINT mousePoint;
        /// <summary>
        /// Runs only during the fade-in; once it is stopped, the animation loop no longer checks
        /// the cursor bounds or changes the opacity.
        /// </summary>
        private Stopwatch showExtraPreviewTimer;
        
        private HoverPreviewItem()
        {
            InitializeComponent();
        }

        // Returns false when the size of the original window is unknown
        private bool CalculatePosition(POINT mousePoint, out int x, out int y, out int xSize, out int ySize)
        {
            x = y = xSize = ySize = 0;
            // A zero or negative source size would divide by zero or flip the sign in the height
            // formula below.
            if (_autoMoveableWindow.OriginalWindowXSize <= 0 || _autoMoveableWindow.OriginalWindowYSize <= 0)
            {
                return false;
            }
            int mouseOffset = _autoMoveableWindow.PreviewWithBigOffset ? 40 : 5;

            xSize = xPreviewSize;
            // Keeps the source aspect ratio: a width of 300 for a 1200×800 source gives 300 / 1200
            // × 800 = 200.
            ySize = (int)((double)xSize / _autoMoveableWindow.OriginalWindowXSize * _autoMoveableWindow.OriginalWindowYSize);

            // Prefers placing the preview left of and above the cursor; if that corner point lies
            // on another monitor or on none, it flips to the right. E.g. with the mouse at x 100,
            // offset 5 and width 300, the test point is x −205; if that is off the monitor, x
            // becomes 105.
            if (MonitorFromPoint(new POINT(mousePoint.X - mouseOffset - xSize, mousePoint.Y - mouseOffset), MonitorOptions.MONITOR_DEFAULTTONULL) != _autoMoveableWindow.CurrentMonitorHandle)
            {
                x = mousePoint.X + mouseOffset;
            }
            else
            {
                x = mousePoint.X - xSize - mouseOffset;
            }

            // Same test vertically, using a point ySize above the cursor; if it is off the current
            // monitor, the preview goes below the cursor.
            if (MonitorFromPoint(new POINT(mousePoint.X - mouseOffset, mousePoint.Y - mouseOffset - ySize), MonitorOptions.MONITOR_DEFAULTTONULL) != _autoMoveableWindow.CurrentMonitorHandle)
            {
                y = mousePoint.Y + mouseOffset;
            }
            else
            {
                y = mousePoint.Y - ySize - mouseOffset;
            }

            return true;
        }
        
        public void Show(IHoverPreviewItem autoMoveableWindow, int previewSize)
        {
            _autoMoveableWindow = autoMoveableWindow;
            xPreviewSize = (int)WpfHelpers.DpiXConvertToReal(previewSize);
            
            Show();
            MoveToTop();

            if (hWnd == IntPtr.Zero)
            {
                // The handle exists only after the first Show, so it is fetched once and cached,
                // and the window is removed from the program switcher at that point.
                hWnd = new WindowInteropHelper(this).Handle;
                Win32Wrapper.RemoveWindowFromProgramSwitcher(hWnd);
            }

            // Register thumbnail try
            int ret = DwmRegisterThumbnail(hWnd, autoMoveableWindow.WindowItem.Hwnd, out phThumbnailId);
            if (ret != 0)
            {
                log.Error("DwmRegisterThumbnail failed with error " + ret);
                return;
            }

            GetCursorPos(out mousePoint);

            if (!CalculatePosition(mousePoint, out int x, out int y, out int xSize, out int ySize))
            {
                log.Error("CalculatePosition failed");
                return;
            }
            Left = WpfHelpers.DpiXConvertToVirtual(x);
            Top = WpfHelpers.DpiYConvertToVirtual(y); ;
            Width = xSize;
            Height = ySize;
            // The thumbnail fills the whole window, and opacity starts at 0 so the fade-in begins
            // from invisible.
            dwmThumbnailProperties.rcDestination = new RECT(0, 0, (int)Width, (int)Height);
            dwmThumbnailProperties.opacity = 0;

            ret = DwmUpdateThumbnailProperties(phThumbnailId, ref dwmThumbnailProperties);
            if (ret != 0)
            {
                log.Error("DwmUpdateThumbnailProperties failed with error " + ret);
                return;
            }

            showExtraPreviewTimer = Stopwatch.StartNew();

            previewAnimationThread = new Thread(new ThreadStart(PreviewAnimationTask));
            previewAnimationThread.Start();
        }

        private void PreviewAnimationTask()
        {
            while (true)
            {
                WpfHelpers.RunInUiThread(() =>
                {
                    GetCursorPos(out mousePoint);

                    if (!CalculatePosition(mousePoint, out int x, out int y, out _, out _))
                    {
                        return;
                    }
                    Left = WpfHelpers.DpiXConvertToVirtual(x);
                    Top = WpfHelpers.DpiYConvertToVirtual(y);

                    if (showExtraPreviewTimer.IsRunning)
                    {
                        // Leaving the item window's bounds during the fade hides the preview and
                        // ends this tick.
                        if (WpfHelpers.DpiYConvertToVirtual(mousePoint.Y) < _autoMoveableWindow.WpfWindow.Top
                         || WpfHelpers.DpiYConvertToVirtual(mousePoint.Y) > _autoMoveableWindow.WpfWindow.Top + _autoMoveableWindow.WpfWindow.Height
                         || WpfHelpers.DpiXConvertToVirtual(mousePoint.X) < _autoMoveableWindow.WpfWindow.Left
                         || WpfHelpers.DpiXConvertToVirtual(mousePoint.X) > _autoMoveableWindow.WpfWindow.Left + _autoMoveableWindow.WpfWindow.Width)
                        {
                            Hide();
                            return;
                        }

                        if (showExtraPreviewTimer.ElapsedMilliseconds <= 500)
                        {
                            // Linear fade: at 250 ms the opacity is 250 / 500 × 255 = 127.5, cast
                            // to 127.
                            dwmThumbnailProperties.opacity = (byte)(showExtraPreviewTimer.ElapsedMilliseconds / 500.0 * 255.0);
                        }
                        else
                        {
                            dwmThumbnailProperties.opacity = 255;
                            showExtraPreviewTimer.Stop();
                        }
                        DwmUpdateThumbnailProperties(phThumbnailId, ref dwmThumbnailProperties);
                    }

                    // Reasserts the z-order on every tick without activating, moving or resizing
                    // the preview.
                    SetWindowPos(hWnd, new IntPtr(-1), 0, 0, 0, 0, SetWindow_Flags.SWP_NOACTIVATE
                                                                 | SetWindow_Flags.SWP_NOMOVE
                                                                 | SetWindow_Flags.SWP_NOSIZE);

                }, true, 1000, DispatcherPriority.Render);

                Thread.Sleep(10);
            }
        }

        public void MoveToTop()
        {
            // works better than SetTop or ActivateBtn
            Topmost = false;
            // Toggling false and then true forces a real property change, since assigning true to
            // an already-true Topmost does nothing.
            Topmost = true;
        }

        public void Hide()
        {
            // Stops the animation loop first, then releases the thumbnail and resets the handle,
            // so a repeated Hide skips the unregister.
            if (previewAnimationThread != null)
            {
                if (previewAnimationThread.IsAlive)
                {
                    previewAnimationThread.Abort();
                }

                previewAnimationThread = null;
            }

            if (phThumbnailId != IntPtr.Zero)
            {
                DwmUnregisterThumbnail(phThumbnailId);
                phThumbnailId = IntPtr.Zero;
            }

            base.Hide();
        }
    }
}
