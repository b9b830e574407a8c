/*
 * Mirrors a native format context so it can be marshaled field by field. C# structs default to
 * sequential layout, so the field order and every fixed size below must match the native layout
 * exactly. Pointers to other native objects stay as IntPtr and must be read with explicit
 * marshaling calls. Inline strings and arrays, by contrast, are copied in and out by the
 * marshaller.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVFormatContext
    {
        public IntPtr av_class;
        public IntPtr iformat;
        public IntPtr oformat;
        public IntPtr priv_data;
        public IntPtr pb;
        public uint nb_streams;

        /// <summary>
        /// Marshals as 20 pointer-sized slots stored inline in the struct, not as a pointer to a
        /// separate array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=20, ArraySubType=UnmanagedType.SysUInt)]
        public IntPtr[] streams;

        /// <summary>
        /// Inline character buffer of 1024 slots, so the text lives inside the struct rather than
        /// behind a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)]
        public String filename;

        public long timestamp;

        /// <summary>
        /// This and the metadata strings after it are fixed 512-slot inline buffers; changing any
        /// SizeConst shifts the offset of every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)]
        public String title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)]
        public String author;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)]
        public String copyright;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)]
        public String comment;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)]
        public String album;
        public int year;
        public int track;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
        public String genre;

        public int ctx_flags;
        public IntPtr packet_buffer;
        public long start_time;
        public long duration;
        public long file_size;
        public int bit_rate;
        public IntPtr cur_st;
        public IntPtr cur_ptr_deprecated;
        public int cur_len_deprecated;
        /// <summary>
        /// Embedded by value, so the packet's whole size counts toward this struct's layout.
        /// </summary>
        public AVPacket cur_pkt_deprecated;
        public long data_offset;
        public int index_built;
        public int mux_rate;
        public uint packet_size;
        public int preload;
        public int max_delay;
        public int loop_output;
        public int flags;
        public int loop_input;
        public uint probesize;
        public int max_analyze_duration;
        public IntPtr key;
        public int keylen;
        public uint nb_programs;
        public IntPtr programs;
        public AVEnums.CodecID video_codec_id;
        public AVEnums.CodecID audio_codec_id;
        public AVEnums.CodecID subtitle_codec_id;
        public uint max_index_size;
        public uint max_picture_buffer;
        public uint nb_chapters;
        public IntPtr chapters;
        public int debug;
        public IntPtr raw_packet_buffer;
        public IntPtr raw_packet_buffer_end;
        public IntPtr packet_buffer_end;
        public IntPtr metadata;
        public int raw_packet_buffer_remaining_size;
        public long start_time_realtime;
    }
}
