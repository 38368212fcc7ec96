/*
 * Serves one client over a named pipe and sends it two fixed integers as raw bytes. Send blocks
 * until a client connects. It then lays a sequential two-int struct out in unmanaged memory,
 * copies those bytes into a managed array, writes them and closes the pipe.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace PipeMarshal
{
    public class PipeSender
    {
        /// <summary>
        /// Sequential layout keeps FirstValue ahead of SecondValue, so the client reads two 4-byte
        /// ints in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PipePayload
        {
            public int FirstValue;
            public int SecondValue;
        }

        private NamedPipeServerStream pipeServer;
        private IntPtr payloadPointer;
        private byte[] payloadBytes;
        private PipePayload payload;
        private int payloadSize;

        public void Send()
        {
            payload = new PipePayload();

            // With two ints this is 8 bytes, and it sizes both the managed array and the unmanaged
            // buffer.
            payloadSize = Marshal.SizeOf(payload);
            payloadBytes = new byte[payloadSize];
            payloadPointer = Marshal.AllocHGlobal(payloadSize);

            // set-up pipe here
            pipeServer = new NamedPipeServerStream("MY_PIPE_RESOURCE_KEY", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                // Blocks here until a client connects, and only one pipe instance is allowed.
                pipeServer.WaitForConnection();

                // write payload to pipe

                payload.FirstValue = 123;
                payload.SecondValue = 456;

                Marshal.StructureToPtr(payload, payloadPointer, true);
                // Write takes a byte array, so the marshaled bytes are copied out of unmanaged
                // memory first.
                Marshal.Copy(payloadPointer, payloadBytes, 0, payloadSize);
                pipeServer.Write(payloadBytes, 0, payloadSize);
            }
            finally
            {
                Marshal.FreeHGlobal(payloadPointer);
                // finish up pipe write here
                pipeServer.Close();
            }
        }
    }
}
