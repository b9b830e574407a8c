/*
 * Mirrors a native muxer descriptor. Its name, MIME type and extension strings marshal as ANSI
 * string pointers, and it carries default codec ids. Its delegate fields marshal as function
 * pointers for writing the header, the packets and the trailer.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVOutputFormat
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String name;
        [MarshalAs(UnmanagedType.LPStr)]
        public String long_name;
        [MarshalAs(UnmanagedType.LPStr)]
        public String mime_type;
        [MarshalAs(UnmanagedType.LPStr)]
        public String extensions;
        public int priv_data_size;
        public AVEnums.CodecID audio_codec;
        public AVEnums.CodecID video_codec;
        public AVOutputFormat_write_header write_header;
        public AVOutputFormat_write_packet write_packet;
        public AVOutputFormat_write_trailer write_trailer;
        public int flags;
        public AVOutputFormat_set_parameters set_parameters;
        public AVOutputFormat_interleave_packet interleave_packet;
        public IntPtr codec_tag;
        public AVEnums.CodecID subtitle_codec;
        public IntPtr metadata_conv;
        /// <summary>
        /// Raw pointer to another descriptor; read it through explicit marshaling.
        /// </summary>
        public IntPtr next;
    }
}
