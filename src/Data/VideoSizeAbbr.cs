/*
 * Pairs an ANSI abbreviation string with an integer width and height.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct VideoSizeAbbr
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String abbr;
        public int width;
        public int height;
    }
}
