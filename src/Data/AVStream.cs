/*
 * Mirrors a native stream record laid out sequentially. Its fixed-size inline arrays and its
 * embedded AVProbeData and AVPacket structs add their full size to the layout, which must match
 * the native one exactly. Pointer fields such as codec, parser and info stay raw and need explicit
 * marshaling to read.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVStream
    {
        public int index;
        public int id;
        public IntPtr codec;
        public AVRational r_frame_rate;
        public IntPtr priv_data;
        public long first_dts;
        public AVFrac pts;
        public AVRational time_base;
        public int pts_wrap_bits;
        public int stream_copy;
        public AVEnums.AVDiscard discard;
        public float quality;
        public long start_time;
        public long duration;
        /// <summary>
        /// Four inline character slots, so at most three characters plus a terminator fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=4)]
        public String language;
        public AVEnums.AVStreamParseType need_parsing;
        public IntPtr parser;
        public long cur_dts;
        public int last_IP_duration;
        public long last_IP_pts;
        public IntPtr index_entries;
        public int nb_index_entries;
        public uint index_entries_allocated_size;
        public long nb_frames;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=5, ArraySubType=UnmanagedType.I8)]
        public long[] unused;
        public IntPtr filename;
        public int disposition;
        public AVProbeData probe_data;
        /// <summary>
        /// Seventeen inline 64-bit slots, which add 136 bytes to the layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=17, ArraySubType=UnmanagedType.I8)]
        public long[] pts_buffer;
        public AVRational sample_aspect_ratio;
        public IntPtr metadata;
        public IntPtr cur_ptr;
        public int cur_len;
        public AVPacket cur_pkt;
        public long reference_dts;
        public int probe_packets;
        public IntPtr last_in_packet_buffer;
        public AVRational avg_frame_rate;
        public int codec_info_nb_frames;
        public IntPtr info;
    }
}
