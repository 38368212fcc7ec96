/*
 * Pairs an index with a native handle and an integer tag in a sequential layout; the parameterless
 * constructor leaves all three zero.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeHandles
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class NativeHandleInfo
    {
        public int Index;
        public IntPtr Handle;
        public int Tag;

        public NativeHandleInfo() { }
        public NativeHandleInfo(int index)
        {
            Index = index;
        }
    }
}
