using System;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace WindowTop.Helpers
{
    /// <summary>
    /// Creates the Direct3D 11 device that Windows.Graphics.Capture works with, and reaches the
    /// native D3D11 interfaces behind its WinRT wrappers.
    /// </summary>
    public static class Direct3D11Helper
    {
        public static readonly Guid ID3D11Device = new Guid("DB6F6DDB-AC77-4E88-8253-819DF9BBF140");
        public static readonly Guid ID3D11Texture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface([In] ref Guid iid);
        }

        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        private static readonly object deviceLock = new object();
        private static IDirect3DDevice device;

        /// <summary>
        /// The one hardware device with BGRA support, as the capture frame pool needs, made on the
        /// first call and returned every time: Direct3D 11 uses a resource only with the device that
        /// made it, and the window captures' textures are copied into the monitors' textures. The
        /// capture threads and the positioning thread share it, so it is multithread protected.
        /// </summary>
        public static IDirect3DDevice GetDevice()
        {
            lock (deviceLock)
            {
                if (device != null)
                {
                    return device;
                }

                using (var d3dDevice = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware, SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport))
                using (var multithread = d3dDevice.QueryInterface<SharpDX.Direct3D11.Multithread>())
                using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
                {
                    multithread.SetMultithreadProtected(true);
                    Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var pGraphicsDevice));
                    try
                    {
                        device = MarshalInterface<IDirect3DDevice>.FromAbi(pGraphicsDevice);
                        return device;
                    }
                    finally
                    {
                        Marshal.Release(pGraphicsDevice);
                    }
                }
            }
        }

        public static SharpDX.Direct3D11.Device CreateSharpDXDevice(IDirect3DDevice device)
        {
            var access = device.As<IDirect3DDxgiInterfaceAccess>();
            var iid = ID3D11Device;
            return new SharpDX.Direct3D11.Device(access.GetInterface(ref iid));
        }
    }
}
