using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WindowTop.Helpers;

namespace WindowTop.Managers
{
    class RendererManager
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        IntPtr hWnd;
        Process rendererProcess;
        NamedPipeServerStream pipeServer;

        enum RendererCommands : int
        {
            Exit = 0,

            SetOpacity = 1,
            SetBrightness = 2,
            SetTextBrightness = 3,
            SetBlurType = 4,
            SetImageLevel = 5,
            SetDarkBackground = 6,
            SetFilterImages = 7,

            DarkModeSetAutoDisable = 8,
        }

        enum RendererStartMode : int
        {
            DarkMode = 0,
            GlassMode = 1,
        }

        struct RequestCommand
        {
            public int commandId;
            public int commandValue;
        }
        IntPtr requestCommandHBuffer;
        int requestCommandBufferSize;
        byte[] requestCommandBuffer;
        RequestCommand requestCommand;

        /// <summary>
        /// RenderingManager Constructor
        /// </summary>
        /// <param name="hWnd">handle of window</param>
        public RendererManager(IntPtr hWnd)
        {
            this.hWnd = hWnd;

            // Populate Rendering Startup Info
            string filePath;
            if (UwpHelpers.IsRunningAsUwp())
            {
                filePath = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "..",
                        "Renderer", "Renderer.exe");
            }
            else
            {
                filePath = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "lib",
                        "Renderer.exe");
            }

            rendererProcess = new Process()
            {
                StartInfo = {
                        FileName = filePath,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
            };

            requestCommand = new RequestCommand();
            requestCommandBufferSize = Marshal.SizeOf(requestCommand);
            requestCommandBuffer = new byte[requestCommandBufferSize];
            requestCommandHBuffer = Marshal.AllocHGlobal(requestCommandBufferSize);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~RendererManager()
        {
            Marshal.FreeHGlobal(requestCommandHBuffer);
        }

        /// <summary>
        /// Stops the rendering process
        /// </summary>
        public void StopProcess()
        {
            // Notify rendering process to exit
            SendMessage((int)RendererCommands.Exit);

            // Wait up to 5 seconds for the process to stop running
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed.TotalSeconds <= 5)
            {
                if (!IsStillRunning()) break; // Not running stop waiting
            }

            //If pipe is exist, close it
            if (pipeServer != null)
            {
                pipeServer.Close();
                pipeServer = null;
            }

            // If the rendering process is still running force-kill it
            if (IsKeepRunning()) rendererProcess.Kill();
        }

        /// <summary>
        /// Check to see if the rendering process is still running
        /// This is checked by polling the process id
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsKeepRunning()
        {
            try
            {
                Process.GetProcessById(rendererProcess.Id);
            }
            catch (ArgumentException)
            {
                return false; // Process does not exist, so not running
            }
            return true;
        }

        /// <summary>
        /// Setup communication with rendering process using named pipe
        /// </summary>
        /// <returns>true or false</returns>
        private bool SetupPipeCommunication()
        {
            // Create named pipe using the rendering process id (pid)
            int processId;
            try
            {
                processId = rendererProcess.Id;
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                App.ToastManager.ShowFatalError(ex);
                return false;
            }
            pipeServer = new NamedPipeServerStream("WINDOWTOP_CS_SERVER_RENDERER_" + processId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            log.Info("pipe name: WINDOWTOP_CS_SERVER_RENDERER" + processId);

            var connectEvent = new AutoResetEvent(false); // Connection event flag

            bool success = true;
            bool timedOut = false;
            pipeServer.BeginWaitForConnection((ar) =>
            {
                // Received connection from rendering process
                try
                {
                    pipeServer.EndWaitForConnection(ar);
                }
                catch (Exception ex)
                {
                    success = false;
                    if (!timedOut)
                    {
                        log.Fatal(ex);
                        App.ToastManager.ShowFatalError(ex);
                    }
                }

                connectEvent.Set(); // Signal that the connection event has occurred
            }, null);

            // Wait for connection for 4 seconds
            if (!connectEvent.WaitOne(4 * 1000))
            {
                timedOut = true;
                pipeServer.Close(); // Waiting for connection from rendering process failed
                return false;
            }

            return success;
        }

        public bool IsStillRunning()
        {
            try
            {
                Process.GetProcessById(rendererProcess.Id);
            }
            catch (ArgumentException)
            {
                return false; // Process does not exist, so not running
            }

            return true; // Process exists so it is still running
        }

        /// <summary>
        /// Start the glass mode
        /// </summary>
        /// <param name="isCudaEnabled">whether to use cuda</param>
        /// <param name="glassIsDarkBackground">true to darken background</param>
        public bool StartGlassMode(
            bool isCudaEnabled,
            bool filterImages,
            double glassBackgroundLevel, 
            double glassBrightnessLevel,
            double glassImagesLevel, 
            double glassTextsLevel, 
            int glassBlurLevel, 
            bool glassIsDarkBackground)
        {
            lock (rendererProcess)
            {
                log.Info("Starting glass mode");

                rendererProcess.StartInfo.Arguments = hWnd.ToString()
                    + " " + (isCudaEnabled ? 1 : 0)
                    + " " + ((int)RendererStartMode.GlassMode)
                    + " " + (filterImages ? 1 : 0)
                    + " " + glassBackgroundLevel
                    + " " + glassBrightnessLevel
                    + " " + glassImagesLevel
                    + " " + glassTextsLevel
                    + " " + glassBlurLevel
                    + " " + (glassIsDarkBackground ? 1 : 0);

                if (!rendererProcess.Start()) return false; // Failed to start renderer process

                if (!SetupPipeCommunication())
                {
                    // Failed to setup communication with rendering process
                    try
                    {
                        rendererProcess.Kill();
                    }
                    catch (InvalidOperationException ex)
                    {
                        log.Error(ex.Message);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Start the dark mode
        /// </summary>
        /// <param name="isCudaEnabled">whether to use cuda</param>
        public bool StartDarkMode(
            bool isCudaEnabled,
            bool filterImages,
            bool autoDisable)
        {
            log.Info("Starting dark mode");

            rendererProcess.StartInfo.Arguments = hWnd.ToString()
                + " " + (isCudaEnabled ? 1 : 0)
                + " " + ((int)RendererStartMode.DarkMode)
                + " " + (filterImages ? 1 : 0)
                + " " + (autoDisable ? 1 : 0);

            if (!rendererProcess.Start()) return false; // Failed to start renderer process

            if (!SetupPipeCommunication())
            {
                // Failed to setup communication with rendering process
                try
                {
                    rendererProcess.Kill();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Send message to rendering process
        /// </summary>
        /// <param name="commandId">command to send</param>
        bool SendMessage(int commandId, int commandValue = 0)
        {
            requestCommand.commandId = commandId;
            requestCommand.commandValue = commandValue;
            Marshal.StructureToPtr(requestCommand, requestCommandHBuffer, true);
            Marshal.Copy(requestCommandHBuffer, requestCommandBuffer, 0, requestCommandBufferSize);

            var writeEvent = new AutoResetEvent(false); // Write event flag

            Task writeTask;
            try
            {
                writeTask = pipeServer.WriteAsync(requestCommandBuffer, 0, requestCommandBufferSize);
                writeTask.GetAwaiter().OnCompleted(() => writeEvent.Set()); // Signal that the write event has occurred
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                log.Warn("Failed to send message to the RendererManager process. Error: {0}", ex.Message);
                writeEvent.Dispose();
                return false;
            }

            if(!writeEvent.WaitOne(10 * 1000))
            {
                // Didn't get a finished write of the message. Seems to have caused havoc.
                // Closing the process, allowing MS to retry
                try
                {
                    rendererProcess.Kill();
                    pipeServer.Close();
                }
                catch(Exception ex)
                {
                    log.Error(ex);
                }

                Thread.Sleep(500);
                return false;
            }

            writeEvent.Dispose();
            if (writeTask.IsFaulted || writeTask.IsCanceled)
            {
                log.Warn("Failed to send message to the RendererManager process. Error: {0}", writeTask.Exception?.GetBaseException().Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set opacity of the window
        /// </summary>
        /// <param name="opacityLevel">opacity level</param>
        /// <returns>true or false</returns>
        public bool SetOpacityLevel(double opacityLevel)
        {
            return SendMessage((int)RendererCommands.SetOpacity, (int)(opacityLevel * 100));
        }

        /// <summary>
        /// Set blur level of the window
        /// </summary>
        /// <param name="level">blur level</param>
        /// <returns>true or false</returns>
        public bool SetBlurLevel(int level)
        {
            return SendMessage((int)RendererCommands.SetBlurType, level);
        }

        /// <summary>
        /// Set brightness level
        /// </summary>
        /// <param name="level">brightness level</param>
        /// <returns>true or false</returns>
        public bool SetBrightnessLevel(double level)
        {
            return SendMessage((int)RendererCommands.SetBrightness, (int)(level * 100));
        }

        public bool SetExtraTextBrightness(double level)
        {
            return SendMessage((int)RendererCommands.SetTextBrightness, (int)(level * 100));
        }

        public bool SetImagesLevel(double level)
        {
            return SendMessage((int)RendererCommands.SetImageLevel, (int)(level * 100));
        }

        public bool SetDarkBackground(bool enable)
        {
            return SendMessage((int)RendererCommands.SetDarkBackground, enable ? 1 : 0);
        }
    }
}
