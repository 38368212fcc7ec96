using System;
using System.Runtime.InteropServices;
using Windows.System;

namespace WindowTop.Helpers
{
    public static class CoreMessagingHelper
    {
        private const int DQTYPE_THREAD_CURRENT = 2;
        private const int DQTAT_COM_NONE = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;
            public int apartmentType;
        }

        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out IntPtr dispatcherQueueController);

        /// <summary>
        /// Keeps the controller of each thread's queue alive as long as the thread runs.
        /// </summary>
        [ThreadStatic]
        private static DispatcherQueueController currentThreadController;

        /// <summary>
        /// Gives the calling thread a DispatcherQueue, which the thread must pump with a message
        /// loop.
        /// </summary>
        public static DispatcherQueueController CreateDispatcherQueueControllerForCurrentThread()
        {
            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf(typeof(DispatcherQueueOptions)),
                threadType = DQTYPE_THREAD_CURRENT,
                apartmentType = DQTAT_COM_NONE
            };
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out var pController));
            try
            {
                currentThreadController = DispatcherQueueController.FromAbi(pController);
                return currentThreadController;
            }
            finally
            {
                Marshal.Release(pController);
            }
        }
    }
}
