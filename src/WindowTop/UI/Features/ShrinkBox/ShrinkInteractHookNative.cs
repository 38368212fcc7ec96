/*
 * Declares InstallHook, the native entry point of ShrinkInteractHook.dll, which takes a thread id
 * and returns a pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowTop.UI.Features.ShrinkBox
{
    public class ShrinkInteractHookNative
    {
        [DllImport("ShrinkInteractHook.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr InstallHook(uint threadId);
    }
}
