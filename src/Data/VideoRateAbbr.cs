/*
 * Pairs an ANSI abbreviation string with a frame rate held as a fraction.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct VideoRateAbbr
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String abbr;
        public AVRational rate;
    }
}
