/*
 * Runs one hidden Renderer.exe per anchor window and drives it through a named pipe.
 * StartGlassMode or StartDarkMode puts the window reference, a mode flag and the initial settings
 * on the command line and starts the process. It then waits as pipe server for the child to
 * connect on a name built from the child's process id. Every later change goes through SendCommand
 * as an 8-byte code/value pair, reusing one struct, one unmanaged buffer and one byte array.
 * Shutdown asks the child to exit with code 0, waits up to five seconds, then closes the pipe and
 * kills the child if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Logging;
using NLog;
using WindowTargets;

namespace Renderer
{
	/// <summary>
	/// This class is responsible for managing the renderer process and the communication with it.
	/// IMPORTANT: Make sure to call the <see cref="Shutdown"/> method when the renderer process is no longer needed to avoid high memory usage.
	/// </summary>
	internal class RendererProcess
    {
        /// <summary>
        /// Exit is sent as command code 0. The setter methods below use codes 1 to 7.
        /// </summary>
        private enum RendererExitKind
        {
            Exit = 0
        }

        /* NOTE: Update this struct in the Renderer.exe too. */
        [StructLayout(LayoutKind.Sequential)]
        private struct RendererCommand
        {
            /// <summary>
            /// Two 32-bit fields with sequential layout make Marshal.SizeOf return 8, and the bytes
            /// on the pipe follow this field order.
            /// </summary>
            public int Command;

            public int Value;
        }

        private static readonly Logger2 Log = new Logger2("2TTOM");

        /// <summary>
        /// Assigned only in StartProcess, so Suspend and Resume, which log through it, need a
        /// renderer that has been started.
        /// </summary>
        private Logger rendererLog;

        private readonly AnchorWindowItem anchorWindow;

        /// <summary>
        /// Configured once in the constructor. Only Arguments changes from one start to the next.
        /// </summary>
        private readonly Process rendererProcess;

        /// <summary>
        /// Null until ConnectPipe runs, and null again after Shutdown.
        /// </summary>
        private NamedPipeServerStream pipe;

        /// <summary>
        /// Allocated once with AllocHGlobal and freed only by the finalizer. command, commandPtr
        /// and commandBytes are shared by every SendCommand call.
        /// </summary>
        private readonly IntPtr commandPtr;

        private readonly byte[] commandBytes;

        private RendererCommand command;

        private readonly int commandSize;

        /// <summary>
        /// Set by Suspend and Resume only after a send reports success, and cleared by Shutdown.
        /// </summary>
        private bool suspended;

        public bool IsSuspended()
        {
            return suspended;
        }

        private void SetSuspended(bool value)
        {
            suspended = value;
        }

        public RendererProcess(AnchorWindowItem iInstance)
        {
            anchorWindow = iInstance;
            // Packaged installs look for the renderer in a Renderer folder one level above the
            // base directory, and other installs use lib under it. The process is only configured
            // here, not started.
            rendererProcess = new Process
            {
                StartInfo =
                {
                    FileName = (PackageIcons.PackageHelper.IsRunningInPackage() ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Renderer", "Renderer.exe") : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "Renderer.exe")),
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            command = default(RendererCommand);
            commandSize = Marshal.SizeOf(command);
            commandBytes = new byte[commandSize];
            // StructureToPtr writes to unmanaged memory, so SendCommand goes through this buffer
            // before copying into commandBytes for the pipe write.
            commandPtr = Marshal.AllocHGlobal(commandSize);
        }

        ~RendererProcess()
        {
            Marshal.FreeHGlobal(commandPtr);
        }

        public void Shutdown()
        {
            if (IsRendererRunning())
            {
                SendCommand((int)RendererExitKind.Exit);
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Polls IsRendererRunning without pausing, for at most five seconds, and stops
                // waiting as soon as the child is gone.
                while (stopwatch.Elapsed.TotalSeconds <= 5.0)
                {
                    /* waiting for process to end gracefully */
                    if (!IsRendererRunning())
                    {
                        break;
                    }
                }
            }
            // Close failures are only logged, and the field is cleared either way.
            if (pipe != null)
            {
                try
                {
                    pipe.Close();
                }
                catch (Exception ex)
                {
                    Log.Y5t(string.Format("Failed to close the pipe, assuming that it is already closed. Error: {0}", ex));
                }
                pipe = null;
            }
            // Still running here only when the child did not exit within the wait.
            if (IsRendererRunning())
            {
                rendererProcess.Kill();
            }
            SetSuspended(false);
        }

        /// <summary>
        /// Sends code 5 with true as 1 and false as 0. SetFlagSix does the same with code 6.
        /// </summary>
        public bool SetFlagFive(bool iSync)
        {
            return SendCommand(5, iSync ? 1 : 0);
        }

        public bool SetFlagSix(bool bEnableHide)
        {
            return SendCommand(6, bEnableHide ? 1 : 0);
        }

        /// <summary>
        /// Returns true only when the child connected within four seconds and EndWaitForConnection
        /// did not throw. Every failure path logs and returns false.
        /// </summary>
        private bool ConnectPipe()
        {
            try
            {
                int num;
                try
                {
                    // Reading Id throws when no process is associated with the object, so it is
                    // caught on its own and also passed to KmA().NAl.
                    num = rendererProcess.Id;
                }
                catch (Exception ex)
                {
                    Log.A5Y(ex);
                    AppHost.AppContext.KmA().NAl(ex);
                    return false;
                }
                // The child's process id makes the name unique per renderer, and the single
                // instance allows just one connection.
                pipe = new NamedPipeServerStream("WINDOWTOP_CS_SERVER_RENDERER_" + num, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                Log.Info("pipe name: WINDOWTOP_CS_SERVER_RENDERER" + num.ToString());
                // The callback runs on another thread. The event and the captured success flag
                // carry its outcome back to this thread.
                var waitEvent = new AutoResetEvent(initialState: false);
                bool success = true;
                pipe.BeginWaitForConnection(delegate (IAsyncResult ar)
                {
                    try
                    {
                        pipe.EndWaitForConnection(ar);
                    }
                    catch (Exception ex3)
                    {
                        success = false;
                        Log.h5c("AYDVK");
                        Log.A5Y(ex3);
                    }
                    waitEvent.Set();
                }, null);
                // After 4000 ms without a connection the pipe is closed, which also ends the
                // pending wait.
                if (!waitEvent.WaitOne(4000))
                {
                    pipe.Close();
                    return false;
                }
                return success;
            }
            catch (Exception ex2)
            {
                Log.h5c("UYWOG");
                Log.A5Y(ex2);
                return false;
            }
        }

        public bool IsRendererRunning()
        {
            try
            {
                Process.GetProcessById(rendererProcess.Id);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            return true;
        }

        private void KillProcess()
        {
            try
            {
                rendererProcess.Kill();
            }
            catch (Exception ex)
            {
                Log.h5c("FGFZL");
                Log.i5A(ex);
            }
        }

        private bool StartProcess()
        {
            if (!rendererProcess.Start())
            {
                Log.S50("Failed to start the renderer for process " + anchorWindow.h8u(), false);
                return false;
            }
            rendererLog = NLog.LogManager.LogFactory.GetLogger(string.Format("Renderer_{0}_{1}", anchorWindow.h8u(), rendererProcess.Id));
            return true;
        }

        public bool StartGlassMode(bool bTransCont, bool bEnableHide, double dBlurAmount, double dOpacity, double dSaturation, int iTintColor)
        {
            // Setting the arguments, starting the process and connecting all happen under a lock
            // on rendererProcess.
            lock (rendererProcess)
            {
                Log.Info("Starting glass mode");
                // The arguments are the reference, "1" for glass, bTransCont and bEnableHide as
                // 1/0, then blur, opacity, saturation and tint. StartDarkMode puts bEnableHide
                // before bEnableTransCont instead.
                rendererProcess.StartInfo.Arguments = string.Format("{0} {1} {2} {3} {4} {5} {6} {7}", anchorWindow.s8t(), "1", bTransCont ? "1" : "0", bEnableHide ? "1" : "0", dBlurAmount, dOpacity, dSaturation, iTintColor);
                if (!StartProcess()) return false;
                if (!ConnectPipe())
                {
                    Log.h5c("V72O6");
                    // A child that started but never connected is killed, so it does not keep
                    // running without a channel.
                    KillProcess();
                    return false;
                }
            }
            return true;
        }

        public bool StartDarkMode(bool bEnableHide, bool bEnableTransCont)
        {
            try
            {
                Log.Info("Starting dark mode");
                // Mode "0" selects dark rendering. Exceptions here are caught and logged, unlike
                // in StartGlassMode.
                rendererProcess.StartInfo.Arguments = string.Format("{0} {1} {2} {3}", anchorWindow.s8t(), "0", bEnableHide ? "1" : "0", bEnableTransCont ? "1" : "0");
                if (!StartProcess()) return false;
                if (!ConnectPipe())
                {
                    Log.h5c("0M86S");
                    KillProcess();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.h5c("CV03I");
                Log.A5Y(ex);
                return false;
            }
        }

        /// <summary>
        /// For example, on little-endian x86/x64, SendCommand(5, 1) writes 05 00 00 00 01 00 00 00.
        /// The result is false when starting the write throws, for instance when pipe is null,
        /// when the write fails, or when it does not complete in time.
        /// </summary>
        private bool SendCommand(int messageCode, int arg = 0)
        {
            /* The message code is placed in the first 32 bits (Command) and the arg is placed in the next 32 bits (Value) */
            command.Command = messageCode;
            command.Value = arg;
            // fDeleteOld frees the old contents first, and for a struct of two ints that frees
            // nothing.
            Marshal.StructureToPtr(command, commandPtr, fDeleteOld: true);
            Marshal.Copy(commandPtr, commandBytes, 0, commandSize);
            var waitEvent = new AutoResetEvent(initialState: false);
            Task writeTask;
            try
            {
                // The event is set when the write task completes, whether it succeeded or not.
                writeTask = pipe.WriteAsync(commandBytes, 0, commandSize);
                writeTask.GetAwaiter().OnCompleted(delegate
                {
                    waitEvent.Set();
                });
            }
            catch (Exception ex)
            {
                Log.n5e("Failed to send message to the RendererManager process. Error: {0}", ex.Message);
                waitEvent.Dispose();
                return false;
            }
            // If the write has not completed after 10 seconds, the child is killed and the pipe
            // closed, followed by a 500 ms pause.
            if (!waitEvent.WaitOne(10000))
            {
                try
                {
                    rendererProcess.Kill();
                    pipe.Close();
                }
                catch (Exception ex)
                {
                    Log.i5A(ex);
                }
                Thread.Sleep(500);
                return false;
            }
            if (writeTask.IsFaulted || writeTask.IsCanceled)
            {
                Log.n5e("Failed to send message to the RendererManager process. Error: {0}", writeTask.Exception != null ? writeTask.Exception.GetBaseException().Message : "canceled");
                waitEvent.Dispose();
                return false;
            }
            waitEvent.Dispose();
            return true;
        }

        public bool SetShadeLevel(double dOpacity)
        {
            // The value is scaled by 100 and truncated toward zero, so 0.755 gives 75 and 1.0
            // gives 100. Codes 2 and 4 use the same scaling.
            return SendCommand(1, (int)(dOpacity * 100.0));
        }

        public bool SetMode(int iTintColor)
        {
            // The tint value is sent unchanged with code 3.
            return SendCommand(3, iTintColor);
        }

        public bool SetOpacityLevel(double dBlurAmount)
        {
            return SendCommand(2, (int)(dBlurAmount * 100.0));
        }

        public bool SetBlurLevel(double dSaturation)
        {
            return SendCommand(4, (int)(dSaturation * 100.0));
        }

        // <summary>
        // Pauses the tasks of the renderer process.
        // Don't use this method until correct testing.
        // </summary>
        public bool Suspend()
        {
            rendererLog.Info("Suspending");
            // Code 7 with value 1 pauses the renderer. Resume sends code 7 with 0.
            if (SendCommand(7, 1))
            {
                SetSuspended(true);
                return true;
            }
            rendererLog.Error("Suspend failed");
            return false;
        }

        // <summary>
        // Resumes the tasks of the renderer process.
        // Don't use this method until correct testing.
        // </summary>
        public bool Resume()
        {
            rendererLog.Info("Resuming");
            if (SendCommand(7, 0))
            {
                SetSuspended(false);
                return true;
            }
            rendererLog.Error("Resume failed");
            return false;
        }
    }
}
