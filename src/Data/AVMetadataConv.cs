/*
 * Pairs two names, each marshaled as a pointer to a null-terminated ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVMetadataConv
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String native;
        [MarshalAs(UnmanagedType.LPStr)]
        public String generic;
    }
}
