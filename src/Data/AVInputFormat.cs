using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// Describes a demuxer; the delegate fields stand for native function pointers and must stay in
    /// native slot order.
    /// </summary>
    public struct AVInputFormat
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String name;
        [MarshalAs(UnmanagedType.LPStr)]
        public String long_name;
        public int priv_data_size;
        /// <summary>
        /// Probe, open, read, close, seek and timestamp callbacks, in the order of the native
        /// table.
        /// </summary>
        public AVInputFormat_read_probe AnonymousMember1;
        public AVInputFormat_read_header AnonymousMember2;
        public AVInputFormat_read_packet AnonymousMember3;
        public AVInputFormat_read_close AnonymousMember4;
        public AVInputFormat_read_seek AnonymousMember5;
        public AVInputFormat_read_timestamp AnonymousMember6;
        public int flags;
        [MarshalAs(UnmanagedType.LPStr)]
        public String extensions;
        public int value;
        public AVInputFormat_read_play AnonymousMember7;
        public AVInputFormat_read_pause AnonymousMember8;
        public IntPtr codec_tag;
        public AVInputFormat_read_seek2 AnonymousMember9;
        public IntPtr metadata_conv;
        /// <summary>
        /// Points to the next registered input format, forming a linked list that ends at zero.
        /// </summary>
        public IntPtr next;
    }
}
