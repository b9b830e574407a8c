/*
 * Mirrors a native demuxer descriptor. Its name strings marshal as pointers to null-terminated
 * ANSI text. Each delegate field marshals as a function pointer that the native side calls for
 * probing, header and packet reading, seeking and closing.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVInputFormat
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String name;
        [MarshalAs(UnmanagedType.LPStr)]
        public String long_name;
        public int priv_data_size;
        public AVInputFormat_read_probe read_probe;
        public AVInputFormat_read_header read_header;
        public AVInputFormat_read_packet read_packet;
        public AVInputFormat_read_close read_close;
        public AVInputFormat_read_seek read_seek;
        public AVInputFormat_read_timestamp read_timestamp;
        public int flags;
        [MarshalAs(UnmanagedType.LPStr)]
        public String extensions;
        public int value;
        public AVInputFormat_read_play read_play;
        public AVInputFormat_read_pause read_pause;
        public IntPtr codec_tag;
        public AVInputFormat_read_seek2 read_seek2;
        public IntPtr metadata_conv;
        /// <summary>
        /// Raw pointer to another descriptor; it is not followed automatically and must be read
        /// with explicit marshaling.
        /// </summary>
        public IntPtr next;
    }
}
