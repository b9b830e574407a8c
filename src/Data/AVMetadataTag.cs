/*
 * Key and value strings, each marshaled as a pointer to null-terminated ANSI text.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVMetadataTag
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String key;
        [MarshalAs(UnmanagedType.LPStr)]
        public String value;
    }
}
