/*
 * Captures one desktop window continuously into a texture the CPU can read. StartCapture gets a
 * device and a capture item, then starts a dedicated thread. That thread creates the frame pool
 * and session, hooks OnFrameArrived and pumps messages so frame events are delivered on it. Each
 * frame is copied on the GPU into a staging texture (CapturedTexture), which is rebuilt together
 * with the pool whenever the frame size changes. StopCapture and Dispose only raise
 * requestAbortThread; the thread notices it within about 250 ms, leaves its loop and runs Cleanup,
 * which resets all capture state so StartCapture can run again.
 */
using SharpDX.Direct3D11;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WindowTop.Helpers;
using WinRT;

namespace WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl.Common
{
    public class NewDirectionItem
    {
        public WindowTop.Managers.AutoMoveManager.Common.Types.Direction Direction { get; set; }
        public int Offset { get; set; }
        public int? X { get; set; }
        public int? Y { get; set; }
    }

    public class AutoMoveGCImplWindowCaptureItem : IDisposable
    {
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Runs from a failed StartCapture, or a failed start on the capture thread, until an
        /// attempt made more than 10 seconds later; while it runs, retries return early.
        /// </summary>
        private Stopwatch startCaptureErrorTimeout = new Stopwatch();
        private IDirect3DDevice device;
        private GraphicsCaptureItem item;
        private GraphicsCaptureSession session;
        private Direct3D11CaptureFramePool framePool;
        private Thread captureThread;
        /// <summary>
        /// Set by StopCapture, Dispose and the failure paths in OnFrameArrived, and polled by the
        /// loop in CaptureThreadMethod; Cleanup sets it back to false.
        /// </summary>
        private bool requestAbortThread = false;

        public WindowItem WindowItem { get; set; }

        /// <summary>
        /// Staging texture with CPU read access, sized to the latest frame; null until the first
        /// frame arrives and again after Cleanup.
        /// </summary>
        public SharpDX.Direct3D11.Texture2D CapturedTexture { get; private set; }
        public bool Capturing { get; private set; }
        /// <summary>
        /// Size the frame pool was last recreated with; it is 0×0 after Cleanup, so the first frame
        /// of a new session always takes the resize branch.
        /// </summary>
        public SizeInt32 BufferSize { get; private set; }
       
        public AutoMoveGCImplWindowCaptureItem(WindowItem windowItem)
        {
            WindowItem = windowItem;            
        }



        /// <summary>
        /// Handles FrameArrived on the capture thread. A frame whose content size differs from
        /// BufferSize makes the pool be recreated first. Any failure is logged and sets
        /// requestAbortThread, so the capture loop ends and cleans up.
        /// </summary>
        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            using (var frame = sender.TryGetNextFrame())
            {
                // Example: with BufferSize at 0×0 and a 1280×720 frame, the pool is recreated at
                // 1280×720 with one buffer, and this same frame is still copied below.
                if (frame.ContentSize.Width != BufferSize.Width || frame.ContentSize.Height != BufferSize.Height)
                {
                    //Size changed, Resize framepool
                    log.Debug($"Frame resized to: {frame.ContentSize.Width},{frame.ContentSize.Height}");
                    Win32Wrapper.FreeMemory();
                    BufferSize = frame.ContentSize;
                    try
                    {
                        framePool.Recreate(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, BufferSize);
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to resize capture frame pool. Abort capturing", false);
                        log.Error(e);
                        requestAbortThread = true;
                        return;
                    }
                }

                using var image_src = GetTexture2DFromCaptureFrame(frame);
                // CopyResource needs source and destination of equal size and format, so the
                // staging texture is rebuilt when it is missing or no longer matches the frame.
                if (CapturedTexture == null || CapturedTexture.Description.Width != image_src.Description.Width || CapturedTexture.Description.Height != image_src.Description.Height)
                {
                    try
                    {
                        ReInitCpuReadTexture(image_src);
                    }
                    catch (Exception e)
                    {
                        log.Error("ReInitCpuReadTexture failed", false);
                        log.Error(e);
                        requestAbortThread = true;
                        return;
                    }
                }

                if (CapturedTexture != null)
                {
                    // GPU-side copy into the staging texture;
                    // AutoMoveGCImplMonitorMapper.DrawCapture later copies out of it, using
                    // BufferSize for the extent.
                    image_src.Device.ImmediateContext.CopyResource(image_src, CapturedTexture);
                }
            }
        }

        /// <summary>
        /// Returns at once while a capture is active or within 10 seconds of a failed start.
        /// Capturing becomes true as soon as the thread starts, before the pool and session exist
        /// on that thread.
        /// </summary>
        public void StartCapture()
        {
            
            if (Capturing)
            {
                return;
            }

            if (startCaptureErrorTimeout.IsRunning)
            {
                //Wait some seconds after start error, some windows stay in CreateFreeThreaded state and fails capturing for the entire live time of this windows handler from Windows OS
                if (startCaptureErrorTimeout.Elapsed.TotalSeconds <= 10)
                {
                    return;
                }
                startCaptureErrorTimeout.Reset();
            }

           

            log.Debug($"Start capturing window {WindowItem.Hwnd}");
            try
            {
                // Kept in fields because the capture thread creates the pool and session from
                // them.
                device = Direct3D11Helper.GetDevice();
                item = CaptureHelper.CreateItemForWindow(WindowItem.Hwnd);
                
                requestAbortThread = false;
                captureThread = new Thread(CaptureThreadMethod);
                captureThread.Start();

                Capturing = true;

            }
            catch (Exception err) {
                log.Error("Failed to start capture. Will try again in about 10 seconds", false);
                log.Error(err);
                startCaptureErrorTimeout.Start();
            }
        }

        /// <summary>
        /// Only requests the stop: the session is disposed later on the capture thread, and
        /// Capturing stays true until that Cleanup runs.
        /// </summary>
        public void StopCapture()
        {
            log.Debug($"Stop capturing for window {WindowItem.Hwnd}");
            requestAbortThread = true;
        }

        private void CaptureThreadMethod() {
            // Must come before the pool is created: a pool made with Create raises FrameArrived on
            // its creating thread's DispatcherQueue, which this controller provides and the loop
            // below pumps.
            CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();

            try
            {
                framePool = Direct3D11CaptureFramePool.Create(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, item.Size);
                session = framePool.CreateCaptureSession(item);

                // Runs before StartCapture so that even the first frames come without cursor or
                // border; its exceptions go to the catch below.
                RemoveCaptureBorderAndMouse();


                framePool.FrameArrived += OnFrameArrived;
                session.StartCapture();
            }
            catch (Exception err)
            {
                log.Error("Failed to start capturing", false);
                log.Error(err);
                Cleanup();
                startCaptureErrorTimeout.Start();
                return;
            }

            //Message loop for dispatcher queue control
            while (!requestAbortThread)
            {
                // The last argument 1 removes the message from the queue (PM_REMOVE). When no
                // message is waiting, the thread sleeps 250 ms, which bounds how long a stop
                // request goes unnoticed.
                if (Win32Native.PeekMessage(out Win32Native.MSG msg, IntPtr.Zero, 0, 0, 1))
                {
                    Win32Native.TranslateMessage(ref msg);
                    Win32Native.DispatchMessage(ref msg);
                }
                else
                {
                    System.Threading.Thread.Sleep(250);
                }
            }

            Cleanup();
        }

        /// <summary>
        /// Each Dispose has its own try, so one failure does not leave the others undisposed.
        /// Afterwards every field returns to its starting value.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                session?.Dispose();
            }
            catch (Exception err)
            {
                log.Error("Failed to dispose session", false);
                log.Error(err);
            }
            try
            {
                framePool?.Dispose();
            }
            catch (Exception err)
            {
                log.Error("Failed to dispose framePool", false);
                log.Error(err);
            }
            try
            {
                CapturedTexture?.Dispose();
            }
            catch (Exception err)
            {
                log.Error("Failed to dispose CapturedTexture", false);
                log.Error(err);
            }

            session = null;
            framePool = null;
            CapturedTexture = null;
            Capturing = false;
            requestAbortThread = false;
            BufferSize = new SizeInt32();

            Win32Wrapper.FreeMemory();
        }



        /// <summary>
        /// Copies the frame's size, format, mips and samples, but uses staging usage, no bind flags
        /// and CPU read access, so the copy can be mapped and read on the CPU.
        /// </summary>
        private void ReInitCpuReadTexture(SharpDX.Direct3D11.Texture2D d3dSurface)
        {
            CapturedTexture?.Dispose();

            var convertDesc = new Texture2DDescription()
            {
                ArraySize = d3dSurface.Description.ArraySize,
                Format = d3dSurface.Description.Format,
                Height = d3dSurface.Description.Height,
                Width = d3dSurface.Description.Width,
                MipLevels = d3dSurface.Description.MipLevels,
                SampleDescription = d3dSurface.Description.SampleDescription,
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
            };

            CapturedTexture = new SharpDX.Direct3D11.Texture2D(d3dSurface.Device, convertDesc);
        }

        

        /// <summary>
        /// Casts the frame's WinRT surface to IDirect3DDxgiInterfaceAccess to reach the native
        /// ID3D11Texture2D, which SharpDX then wraps.
        /// </summary>
        private SharpDX.Direct3D11.Texture2D GetTexture2DFromCaptureFrame(Direct3D11CaptureFrame frame)
        {
            var access = frame.Surface.As<Direct3D11Helper.IDirect3DDxgiInterfaceAccess>();
            if (access == null) {
                throw new Exception("GetTexture2DFromCaptureFrame failed, access returned as null");
            }
                
            Guid id = Direct3D11Helper.ID3D11Texture2D;
            var res = new SharpDX.Direct3D11.Texture2D(access.GetInterface(ref id));
            return res;
        }

        /// <summary>
        /// Turns off cursor capture through IGraphicsCaptureSession2 and the capture border through
        /// IGraphicsCaptureSession3. If either interface is unavailable it throws, and
        /// CaptureThreadMethod then cleans up and ends the thread.
        /// </summary>
        private void RemoveCaptureBorderAndMouse()
        {
            IntPtr pUnk = ((IWinRTObject)session).NativeObject.ThisPtr;
            if (pUnk == IntPtr.Zero) {
                throw new Exception("RemoveCaptureBorderAndMouse failed. $pUnk returned as 0");
            }

            var unknownObj = Marshal.GetObjectForIUnknown(pUnk);
            if (unknownObj == null) {
                throw new Exception("RemoveCaptureBorderAndMouse failed. $unknownObj returned as null");
            }

            var session2Interface = unknownObj as CaptureHelper.IGraphicsCaptureSession2;
            if (session2Interface == null) {
                throw new Exception("RemoveCaptureBorderAndMouse failed. $session2 returned as null");
            }
                

            session2Interface.IsCursorCaptureEnabled = false;

            var session3Interface = unknownObj as CaptureHelper.IGraphicsCaptureSession3;
            if (session3Interface == null) {
                throw new Exception("RemoveCaptureBorderAndMouse failed. $session3 returned as null");
            }
            session3Interface.IsBorderRequired = false;
        }

        /// <summary>
        /// Only signals the capture thread; the session, pool and texture are disposed in that
        /// thread's Cleanup.
        /// </summary>
        public void Dispose()
        {
            requestAbortThread = true;
            
        }
    }
}
