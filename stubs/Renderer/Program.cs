// Stand-in for Renderer.exe, the dark/glass mode renderer that RendererManager starts for one window:
// it draws nothing, but connects to the program's pipe and reads its commands until told to exit.
using System;
using System.IO.Pipes;

namespace Renderer
{
    internal static class Program
    {
        /// <summary>
        /// RendererManager's RendererCommands.Exit.
        /// </summary>
        private const int ExitCommand = 0;

        /// <summary>
        /// Arguments: window handle, GPU flag, start mode, then the mode's settings.
        /// Commands arrive as two 32-bit integers: command id, value.
        /// </summary>
        private static int Main(string[] args)
        {
            var pipeName = "WINDOWTOP_CS_SERVER_RENDERER_" + Environment.ProcessId;
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                pipe.Connect(10 * 1000);
            }
            catch (TimeoutException)
            {
                return 1;
            }

            var buffer = new byte[8];
            while (ReadCommand(pipe, buffer))
            {
                if (BitConverter.ToInt32(buffer, 0) == ExitCommand)
                {
                    break;
                }
            }
            return 0;
        }

        /// <summary>
        /// False once the program closes the pipe.
        /// </summary>
        private static bool ReadCommand(NamedPipeClientStream pipe, byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var count = pipe.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
