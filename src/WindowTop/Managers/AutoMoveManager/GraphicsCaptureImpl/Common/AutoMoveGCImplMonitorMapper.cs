/*
 * Builds one picture per monitor from window captures and finds horizontal runs of equal pixels in
 * it. BeginBuildScreenshot sizes a staging texture to the monitor's work area and zeroes it.
 * DrawCapture copies in each capture that belongs to this monitor at its window offset, and
 * BuildScreenshotFromCaptures copies the texture bytes into pxBuffer. After BeginMapping resets
 * the run ids, GetRowX1X2FromPoint scans a row on first use, overwrites each run's pixels with
 * that run's id and records the run's span in lines. Because lines is cleared but stamped pixels
 * stay, stamped rows only resolve again after BuildScreenshotFromCaptures refills the buffer.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Drawing;
using Windows.Graphics.DirectX.Direct3D11;
using WindowTop.Helpers;

namespace WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl.Common
{
    public class AutoMoveGCImplMonitorMapper : IDisposable
    {

        private static readonly AppLogger log = new AppLogger();

        public IntPtr HMonitor { get; private set; }
        public Win32Native.MONITORINFO MonitorInfoEx { get; private set; } = new Win32Native.MONITORINFO();
        public Texture2D CapturedTexture { get; private set; }

        private readonly SharpDX.Direct3D11.Device sharpDxDevice;
        private readonly IDirect3DDevice device;

        /// <summary>
        /// CPU copy of the mapped texture, one pitch longer than the data. pxBufferWidth is
        /// pitch/4, so any row padding counts as pixels.
        /// </summary>
        private byte[] pxBuffer = null;
        private long pxBufferLength = 0;
        private int pxBufferPitch = 0;
        private int pxBufferWidth = 0;
        private int pxBufferHeight = 0;

        /// <summary>
        /// Id for the next run found. curLineShapeColor holds the same number split into R, G and B
        /// bytes, which are written into pixels so that a pixel can be traced back to its run.
        /// </summary>
        private Color curLineShapeColor;
        private int curLineShape;
        /// <summary>
        /// Maps a run id to its span within one row: P1 is the first pixel index and P2 the last.
        /// </summary>
        private readonly Dictionary<int, Line> lines = new Dictionary<int, Line>();



        public class Line
        {
            public int P1 { get; set; }
            public int P2 { get; set; }
        }

        public AutoMoveGCImplMonitorMapper(IntPtr hMonitor)
        {
            HMonitor = hMonitor;

            device = Direct3D11Helper.GetDevice();
            sharpDxDevice = Direct3D11Helper.CreateSharpDXDevice(device);
        }

        public AutoMoveGCImplMonitorMapper(WindowItem windowItem) : this(windowItem.Monitor)
        {
          
        }

        public void Dispose()
        {
            CapturedTexture?.Dispose();
            CapturedTexture = null;
            pxBuffer = null;
            pxBufferLength = pxBufferPitch = pxBufferWidth = pxBufferHeight = 0;

            Win32Wrapper.FreeMemory();
        }

        /// <summary>
        /// Returns false when the monitor info cannot be read. The texture is rebuilt only when the
        /// work area size changes; for example, a 1920×1040 work area gives a 1920×1040 BGRA
        /// staging texture.
        /// </summary>
        public bool BeginBuildScreenshot()
        {
            if (!Win32Native.GetMonitorInfo(HMonitor, MonitorInfoEx))
            {
                return false;
            }

            if (CapturedTexture == null || CapturedTexture.Description.Width != MonitorInfoEx.rcWork.Right - MonitorInfoEx.rcWork.Left || CapturedTexture.Description.Height != MonitorInfoEx.rcWork.Bottom - MonitorInfoEx.rcWork.Top)
            {
                CapturedTexture?.Dispose();
                CapturedTexture = null;

                var convertDesc = new Texture2DDescription()
                {
                    ArraySize = 1,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Write | CpuAccessFlags.Read,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    Width = MonitorInfoEx.rcWork.Right - MonitorInfoEx.rcWork.Left,
                    Height = MonitorInfoEx.rcWork.Bottom - MonitorInfoEx.rcWork.Top,
                    MipLevels = 1,
                    OptionFlags = ResourceOptionFlags.None,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                };
                CapturedTexture = new Texture2D(sharpDxDevice, convertDesc);
            }

            var mappedTexture = sharpDxDevice.ImmediateContext.MapSubresource(CapturedTexture, 0, MapMode.Write, SharpDX.Direct3D11.MapFlags.None);
            // Zeroing the whole mapped slice leaves every area not covered by a capture at 0 in
            // all four bytes.
            Win32Native.RtlZeroMemory(mappedTexture.DataPointer, mappedTexture.SlicePitch);
            sharpDxDevice.ImmediateContext.UnmapSubresource(CapturedTexture, 0);

            return true;

        }

        /// <summary>
        /// Skips captures that have no texture yet or whose window is on another monitor.
        /// Destination positions are measured from the work area's top-left corner.
        /// </summary>
        public void DrawCapture(AutoMoveGCImplWindowCaptureItem capItem)
        {
            if (capItem.CapturedTexture == null)
            {
                return;
            }

            if (capItem.WindowItem.Monitor != HMonitor)
            {
                return;
            }

            // WindowItem.X and Y are pulled into the work area, so the window's own origin is read
            // here.
            var windowRect = new Win32Native.RECT();
            if (!Win32Native.GetWindowRect(capItem.WindowItem.Hwnd, ref windowRect))
            {
                return;
            }

            int srcWidth, dstLeft;
            if (windowRect.Left >= MonitorInfoEx.rcWork.Left)
            {
                srcWidth = capItem.BufferSize.Width;
                dstLeft = windowRect.Left - MonitorInfoEx.rcWork.Left;
            }
            else
            {
                // Example: with work area Left 0, window X -50 and buffer width 800, srcWidth
                // becomes 750 and dstLeft becomes 0. The source region then starts at its own
                // column 50.
                srcWidth = capItem.BufferSize.Width - Math.Abs(MonitorInfoEx.rcWork.Left - windowRect.Left);
                dstLeft = 0;
            }

            int srcHeight, dstTop;
            if (windowRect.Top >= MonitorInfoEx.rcWork.Top)
            {
                srcHeight = capItem.BufferSize.Height;
                dstTop = windowRect.Top - MonitorInfoEx.rcWork.Top;
            }
            else
            {
                srcHeight = capItem.BufferSize.Height - Math.Abs(MonitorInfoEx.rcWork.Top - windowRect.Top);
                dstTop = 0;
            }

            int srcLeft = capItem.BufferSize.Width - srcWidth;
            int srcTop = capItem.BufferSize.Height - srcHeight;
            srcWidth = Math.Min(srcWidth, CapturedTexture.Description.Width - dstLeft);
            srcHeight = Math.Min(srcHeight, CapturedTexture.Description.Height - dstTop);
            if (srcWidth <= 0 || srcHeight <= 0)
            {
                return;
            }

            // ResourceRegion takes left, top, front, right, bottom and back, so this copies the
            // visible source rectangle from (srcLeft, srcTop), srcWidth by srcHeight in size.
            sharpDxDevice.ImmediateContext.CopySubresourceRegion(capItem.CapturedTexture, 0, new ResourceRegion(srcLeft, srcTop, 0, srcLeft + srcWidth, srcTop + srcHeight, 1), CapturedTexture, 0, dstLeft, dstTop, 0);
        }

        public void BuildScreenshotFromCaptures()
        {
            if (CapturedTexture == null) {
                return;
            }


            using (Surface surface = CapturedTexture.QueryInterface<Surface>())
            {
                var texture2DDescription = surface.Description;

                // Buffer metrics are recomputed only when the mapped length changes. Example:
                // pitch 7680 and length 7,987,200 give width 1920 and height 1040.
                var dataRectangle = surface.Map(SharpDX.DXGI.MapFlags.Read, out var data);
                if (data.Length != pxBufferLength) {
                    pxBufferLength = data.Length;
                    if (pxBuffer == null)
                    {
                        pxBuffer = new byte[pxBufferLength + dataRectangle.Pitch];
                    }
                    else {
                        Array.Resize(ref pxBuffer, (int)pxBufferLength + dataRectangle.Pitch);
                    }

                    pxBufferPitch = dataRectangle.Pitch;
                    pxBufferWidth = pxBufferPitch / 4;
                    pxBufferHeight = (int)(pxBufferLength / pxBufferPitch);
                }


                // Every call overwrites pxBuffer, wiping the ids stamped by earlier row scans.
                data.ReadRange<byte>(pxBuffer, 0, (int)pxBufferLength);
                data.Dispose();
                surface.Unmap();
            }
           
        }

        /// <summary>
        /// Restarts ids at 1, since colour (0,0,1) packs to (0&lt;&lt;16)+(0&lt;&lt;8)+1 = 1.
        /// </summary>
        public void BeginMapping()
        {
            lines.Clear();
            curLineShapeColor = Color.FromArgb(0, 0, 1);
            curLineShape = curLineShapeColor.R;
            curLineShape = (curLineShape << 8) + curLineShapeColor.G;
            curLineShape = (curLineShape << 8) + curLineShapeColor.B;

        }

        /// <summary>
        /// Looks up the run under a pixel in an already-scanned row. A pixel whose alpha byte is
        /// not 1 was never stamped and gives null. Otherwise its B, G and R bytes are packed back
        /// into the id; for example, B=2, G=0, R=0 gives 2.
        /// </summary>
        private Line GetScannedRowX1X2FromPoint(int xPoint, int yPoint)
        {
            int pos = yPoint * pxBufferPitch + xPoint * 4;
            if (pos >= pxBufferLength || pos < 0)
            {
                return null;
            }

            if (pxBuffer[pos + 3] != 1)
            {
                return null;
            }


            int line = pxBuffer[pos + 2];
            line = (line << 8) + pxBuffer[pos + 1];
            line = (line << 8) + pxBuffer[pos];


            if (lines.TryGetValue(line, out Line result))
            {
                return result;
            }

            return null;


        }

        /// <summary>
        /// The alpha byte of a row's first pixel marks the row as scanned, so each row is scanned
        /// once per buffer fill and later calls go straight to the lookup.
        /// </summary>
        public Line GetRowX1X2FromPoint(int xPoint, int yPoint)
        {
            if (pxBufferLength <= 0)
            {
                return null;
            }

            var rowPipeline = yPoint * pxBufferPitch;
            if (rowPipeline >= pxBufferLength || rowPipeline < 0)
            {
                return null;
            }

            if (pxBuffer[rowPipeline + 3] == 1)
            {
                return GetScannedRowX1X2FromPoint(xPoint, yPoint);
            }

            // The row is marked before the x check below, so it is flagged even when xPoint is out
            // of range and null is returned.
            pxBuffer[rowPipeline + 3] = 1;
            var pos = rowPipeline + xPoint * 4;
            if (pos >= pxBufferLength || pos < 0)
            {
                return null;
            }

            int line = pxBuffer[rowPipeline + 2];
            line = (line << 8) + pxBuffer[rowPipeline + 1];
            line = (line << 8) + pxBuffer[rowPipeline];
            pxBuffer[rowPipeline] = curLineShapeColor.B;
            pxBuffer[rowPipeline + 1] = curLineShapeColor.G;
            pxBuffer[rowPipeline + 2] = curLineShapeColor.R;

            

            Line result = new Line() { P1 = 0, P2 = 0 };
            // Walks the row from pixel 1, comparing each pixel's packed B, G, R value with the
            // current run's original value. Example with values A A A B C C: run id 1 gets 0..2. B
            // starts a one-pixel run that is dropped. C's run gets id 2 with span 4..5, and the id
            // is then advanced once more.
            for (int i = 1; i < pxBufferWidth; i++)
            {
                pos = rowPipeline + i * 4;

                int nline = pxBuffer[pos + 2];
                nline = (nline << 8) + pxBuffer[pos + 1];
                nline = (nline << 8) + pxBuffer[pos];

                if (nline == line)
                {
                    //Same line
                    result.P2 = i;
                    // Stamps the pixel with the run id in B, G, R order and alpha 1. The Line is
                    // added to lines on its first stamped pixel, so later P2 updates also reach
                    // the stored object.
                    pxBuffer[pos] = curLineShapeColor.B;
                    pxBuffer[pos + 1] = curLineShapeColor.G;
                    pxBuffer[pos + 2] = curLineShapeColor.R;
                    pxBuffer[pos + 3] = 1;
                    if (!lines.ContainsKey(curLineShape))
                    {
                        lines.Add(curLineShape, result);
                    }
                }
                else
                {
                    //New line on pxatern
                    line = nline;
                    // The first pixel of a new run is zeroed rather than stamped, so a lookup
                    // there returns null.
                    pxBuffer[pos] = pxBuffer[pos + 1] = pxBuffer[pos + 2] = 0; //Row pipline numbers
                    // Only a run that gained at least one extra pixel (P1 != P2) keeps its id;
                    // otherwise its Line object is reused for the next run.
                    if (result.P1 != result.P2)
                    {
                        //New line detected, check if beginn is diferrnt from end (minimum line width=2)
                        curLineShape++;
                        // Color.FromArgb(int) splits the id into bytes; for example, 258 gives R
                        // 0, G 1, B 2.
                        curLineShapeColor = Color.FromArgb(curLineShape); //Init next line number
                        result = new Line();
                    }
                    else if (i == 1)
                    {
                        pxBuffer[rowPipeline] = pxBuffer[rowPipeline + 1] = pxBuffer[rowPipeline + 2] = 0;
                    }
                    result.P1 = result.P2 = i;
                }

            }

            // Advances past the row's last run so the next scanned row starts with a fresh id.
            curLineShape++;
            curLineShapeColor = Color.FromArgb(curLineShape); //Init next line number
            return GetScannedRowX1X2FromPoint(xPoint, yPoint);
        }
    }
}
