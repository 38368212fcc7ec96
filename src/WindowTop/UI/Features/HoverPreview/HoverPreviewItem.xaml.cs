/*
 * Shows a live DWM thumbnail of another window in a borderless window that follows the mouse. Show
 * registers the thumbnail, sizes the window from the source window's aspect ratio and places it
 * beside the cursor, then starts a background loop. Every 10 ms that loop moves the window on the
 * UI thread, fades the thumbnail in over 500 ms and keeps the window topmost. Hide ends the loop
 * and releases the thumbnail, so a later Show starts fresh; one shared instance is reused for all
 * previews.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using WindowTop.Helpers;
using static WindowTop.Helpers.Win32Native;
using static WindowTop.Helpers.Win32Wrapper;

namespace WindowTop.UI.Features.HoverPreview
{
    /// <summary>
    /// Interaction logic for HoverPreviewItem.xaml
    /// </summary>
    public partial class HoverPreviewItem
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created on first access and reused afterwards; Hide only hides the window, so the same
        /// instance is shown again later.
        /// </summary>
        public static HoverPreviewItem Instance =>
          instance ?? (instance = new HoverPreviewItem());
        /// <summary>
        /// Preview width in physical pixels, taken from Show's DPI-independent size.
        /// </summary>
        public int xPreviewSize = 0;

        private static HoverPreviewItem instance = null;
        private IHoverPreviewItem _autoMoveableWindow = null;
        private IntPtr phThumbnailId = IntPtr.Zero;
        private IntPtr hWnd = IntPtr.Zero;
        private Thread previewAnimationThread = null;
        private POINT mousePoint;
        /// <summary>
        /// Fixed flags for every update: the destination rectangle, opacity and visibility are
        /// applied and the whole source window is drawn, not only its client area; only
        /// rcDestination and opacity change later.
        /// </summary>
        private DWM_THUMBNAIL_PROPERTIES dwmThumbnailProperties = new DWM_THUMBNAIL_PROPERTIES()
        {
            dwFlags = DWM_TNP.DWM_TNP_RECTDESTINATION
                    | DWM_TNP.DWM_TNP_OPACITY
                    | DWM_TNP.DWM_TNP_VISIBLE
                    | DWM_TNP.DWM_TNP_SOURCECLIENTAREAONLY,
            fVisible = true,
            fSourceClientAreaOnly = false
        };

        /// <summary>
        /// Runs during the fade-in and is stopped once full opacity is reached.
        /// </summary>
        private Stopwatch showExtraPreviewTimer = null;

        private HoverPreviewItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns false, with all outputs zero, when the source size is unknown, because the
        /// height is derived from it. The preview goes above and to the left of the cursor when
        /// that corner stays on the source window's monitor, and otherwise flips to the right or
        /// below.
        /// </summary>
        private bool CalculatePosition(POINT mousePoint, out int x, out int y, out int xSize,
          out int ySize)
        {
            x = y = xSize = ySize = 0;
            if (_autoMoveableWindow.OriginalWindowXSize <= 0 ||
                _autoMoveableWindow.OriginalWindowYSize <= 0)
            {
                return false;
            }
            int offset = _autoMoveableWindow.PreviewWithBigOffset ? 40 : 5;
            xSize = xPreviewSize;
            // Keeps the source aspect ratio, e.g. a 300 px preview of a 1200×800 window gets 300 /
            // 1200 × 800 = 200 px.
            ySize = (int)((double)xSize / _autoMoveableWindow.OriginalWindowXSize *
                          _autoMoveableWindow.OriginalWindowYSize);
            // Tests the preview's left edge: with the cursor at X = 100, offset 5 and width 300
            // the test point is X = -205; if that is off the current monitor, the preview starts
            // at 105, otherwise at 100 - 300 - 5 = -205.
            if (MonitorFromPoint(new POINT(mousePoint.X - offset - xSize, mousePoint.Y - offset),
                  MonitorOptions.MONITOR_DEFAULTTONULL) !=
                _autoMoveableWindow.CurrentMonitorHandle)
            {
                x = mousePoint.X + offset;
            }
            else
            {
                x = mousePoint.X - xSize - offset;
            }
            // The same test for the top edge, flipping the preview below the cursor when there is
            // no room above on this monitor.
            if (MonitorFromPoint(new POINT(mousePoint.X - offset, mousePoint.Y - offset - ySize),
                  MonitorOptions.MONITOR_DEFAULTTONULL) !=
                _autoMoveableWindow.CurrentMonitorHandle)
            {
                y = mousePoint.Y + offset;
            }
            else
            {
                y = mousePoint.Y - ySize - offset;
            }
            return true;
        }

        public void Show(IHoverPreviewItem autoMoveableWindow, int previewSize)
        {
            _autoMoveableWindow = autoMoveableWindow;
            // DWM positions and sizes are in physical pixels, so the DPI-independent size is
            // converted once here.
            xPreviewSize = (int)WpfHelpers.DpiXConvertToReal(previewSize);
            Show();
            // Turning Topmost off and on again lifts the window above other topmost windows.
            MoveToTop();
            // The window handle exists only after the first Show, and it is kept for later calls
            // because the window is hidden, not closed.
            if (hWnd == IntPtr.Zero)
            {
                hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                Win32Wrapper.RemoveWindowFromProgramSwitcher(hWnd);
            }
            // Draws the source window live inside this window; on failure no thumbnail handle is
            // kept and no animation thread starts.
            int hr = DwmRegisterThumbnail(hWnd, autoMoveableWindow.WindowItem.Hwnd,
              out phThumbnailId);
            if (hr != Win32Native.S_OK)
            {
                log.Error("DwmRegisterThumbnail failed with error " + hr);
                return;
            }
            GetCursorPos(out this.mousePoint);
            int x;
            int y;
            int xSize;
            int ySize;
            if (!CalculatePosition(this.mousePoint, out x, out y, out xSize, out ySize))
            {
                log.Error("CalculatePosition failed");
                return;
            }
            Left = WpfHelpers.DpiXConvertToVirtual(x);
            Top = WpfHelpers.DpiYConvertToVirtual(y);
            Width = xSize;
            Height = ySize;
            dwmThumbnailProperties.rcDestination = new RECT(0, 0, (int)Width, (int)Height);
            // Starts fully transparent; the animation loop raises the opacity.
            dwmThumbnailProperties.opacity = 0;
            hr = DwmUpdateThumbnailProperties(phThumbnailId, ref dwmThumbnailProperties);
            if (hr != S_OK)
            {
                log.Error("DwmUpdateThumbnailProperties failed with error " + hr);
                return;
            }
            showExtraPreviewTimer = Stopwatch.StartNew();
            previewAnimationThread = new Thread(new ThreadStart(PreviewAnimationTask));
            previewAnimationThread.IsBackground = true;
            previewAnimationThread.Start();
        }

        /// <summary>
        /// Runs until Hide clears it; each pass does its work on the UI thread, because the window
        /// properties and DWM updates belong to that thread.
        /// </summary>
        private void PreviewAnimationTask()
        {
            while (previewAnimationThread == Thread.CurrentThread)
            {
                WpfHelpers.RunInUiThread(() =>
                {
                    GetCursorPos(out mousePoint);
                    int x;
                    int y;
                    int xSize;
                    int ySize;
                    if (!CalculatePosition(mousePoint, out x, out y, out xSize, out ySize))
                    {
                        return;
                    }
                    Left = WpfHelpers.DpiXConvertToVirtual(x);
                    Top = WpfHelpers.DpiYConvertToVirtual(y);
                    // The leave check and the fade run only while the fade-in is still in
                    // progress.
                    if (showExtraPreviewTimer.IsRunning)
                    {
                        // Leaving the source window's bounds before the fade completes cancels the
                        // preview; the cursor is converted to DPI-independent units to match the
                        // window's Left, Top, Width and Height.
                        if (WpfHelpers.DpiYConvertToVirtual(mousePoint.Y) <
                            _autoMoveableWindow.WpfWindow.Top ||
                            WpfHelpers.DpiYConvertToVirtual(mousePoint.Y) >
                            _autoMoveableWindow.WpfWindow.Top + _autoMoveableWindow.WpfWindow.Height ||
                            WpfHelpers.DpiXConvertToVirtual(mousePoint.X) <
                            _autoMoveableWindow.WpfWindow.Left ||
                            WpfHelpers.DpiXConvertToVirtual(mousePoint.X) >
                            _autoMoveableWindow.WpfWindow.Left + _autoMoveableWindow.WpfWindow.Width)
                        {
                            Hide();
                            return;
                        }
                        if (showExtraPreviewTimer.ElapsedMilliseconds <= 500)
                        {
                            // Linear fade over 500 ms, e.g. at 250 ms the opacity is 250 / 500 ×
                            // 255 = 127.5, stored as 127.
                            dwmThumbnailProperties.opacity = (byte)((double)showExtraPreviewTimer.ElapsedMilliseconds / 500 * 255);
                        }
                        else
                        {
                            dwmThumbnailProperties.opacity = 255;
                            showExtraPreviewTimer.Stop();
                        }
                        DwmUpdateThumbnailProperties(phThumbnailId, ref dwmThumbnailProperties);
                    }
                    // Re-asserts topmost on every pass without moving, resizing or activating the
                    // window, so the preview stays above windows raised after it.
                    SetWindowPos(hWnd, (IntPtr)WindowLevels.HWND_TOPMOST, 0, 0, 0, 0,
                      SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOACTIVATE |
                      SetWindowPosFlags.SWP_NOMOVE);
                }, true, 1000, DispatcherPriority.Render);
                // Gives about 100 position updates per second.
                Thread.Sleep(10);
            }
        }

        public void MoveToTop()
        {
            Topmost = false;
            Topmost = true;
        }

        /// <summary>
        /// Stops the loop before releasing the thumbnail, so later passes are not left holding a
        /// stale thumbnail handle; the handle is cleared so the next Show registers a new one.
        /// </summary>
        public new void Hide()
        {
            previewAnimationThread = null;
            if (phThumbnailId != IntPtr.Zero)
            {
                DwmUnregisterThumbnail(phThumbnailId);
                phThumbnailId = IntPtr.Zero;
            }
            base.Hide();
        }
    }
}
