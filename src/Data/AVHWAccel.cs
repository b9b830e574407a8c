/*
 * Mirrors a native hardware acceleration descriptor. The three delegate fields marshal as function
 * pointers, and next is a raw pointer to another descriptor that must be read explicitly.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVHWAccel
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String name;
        public AVEnums.AVMediaType type;
        public AVEnums.CodecID id;
        public AVEnums.PixelFormat pix_fmt;
        public int capabilities;
        public IntPtr next;
        public AVHWAccel_start_frame start_frame;
        public AVHWAccel_decode_slice decode_slice;
        public AVHWAccel_end_frame end_frame;
        public int priv_data_size;
    }
}
