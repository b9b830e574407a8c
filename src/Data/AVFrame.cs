using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// A decoded or converted picture: up to four planes and the bytes per row of each.
    /// </summary>
    public struct AVFrame
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public IntPtr[] data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public int[] linesize;
    }
}
