/*
 * Probe input holding a file name, a buffer marshaled as an ANSI string pointer, and the buffer
 * size as an int.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVProbeData
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String filename;
        [MarshalAs(UnmanagedType.LPStr)]
        public String buf;
        public int buf_size;
    }
}
