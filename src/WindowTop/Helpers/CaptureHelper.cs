using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using WinRT;

namespace WindowTop.Helpers
{
    public static class CaptureHelper
    {
        private static readonly Guid IGraphicsCaptureItem = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        }

        /// <summary>
        /// GraphicsCaptureSession.IsCursorCaptureEnabled (Windows 10 2004). WinRT interfaces derive
        /// from IInspectable, whose three methods come first in the vtable.
        /// </summary>
        [ComImport]
        [Guid("2C39AE40-7D2E-5044-804E-8B6799D4CF9E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IGraphicsCaptureSession2
        {
            void GetIids();
            void GetRuntimeClassName();
            void GetTrustLevel();

            bool IsCursorCaptureEnabled { [return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set; }
        }

        /// <summary>
        /// GraphicsCaptureSession.IsBorderRequired (Windows 11), laid out like IGraphicsCaptureSession2.
        /// </summary>
        [ComImport]
        [Guid("F2CDD966-22AE-5EA1-9596-3A289344C3BE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IGraphicsCaptureSession3
        {
            void GetIids();
            void GetRuntimeClassName();
            void GetTrustLevel();

            bool IsBorderRequired { [return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set; }
        }

        public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
        {
            using (var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem"))
            {
                var interop = factory.AsInterface<IGraphicsCaptureItemInterop>();
                var iid = IGraphicsCaptureItem;
                var pItem = interop.CreateForWindow(hwnd, ref iid);
                try
                {
                    return GraphicsCaptureItem.FromAbi(pItem);
                }
                finally
                {
                    Marshal.Release(pItem);
                }
            }
        }
    }
}
