/*
 * Mirrors a native byte I/O context. Each callback delegate marshals as a function pointer, and
 * the read, write and seek callbacks take an opaque pointer as their first argument, matching the
 * opaque field kept here. The pos, flag and checksum fields hold the stream's state.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct ByteIOContext
    {
        /// <summary>
        /// This field and its two cursor fields are declared LPStr, so each marshals as a pointer
        /// to null-terminated ANSI text.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public String buffer;
        public int buffer_size;
        [MarshalAs(UnmanagedType.LPStr)]
        public String buf_ptr;
        [MarshalAs(UnmanagedType.LPStr)]
        public String buf_end;
        public IntPtr opaque;
        public _read_packet read_packet;
        public _write_packet write_packet;
        public _seek seek;
        public long pos;
        public int must_flush;
        public int eof_reached;
        public int write_flag;
        public int is_streamed;
        public int max_packet_size;
        public uint checksum;
        [MarshalAs(UnmanagedType.LPStr)]
        public String checksum_ptr;
        public _update_checksum update_checksum;
        public int error;
        public _read_pause read_pause;
        public _read_seek read_seek;
    }
}
