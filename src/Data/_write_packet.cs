/*
 * Write callback: an opaque handle, bytes passed by ref to their first byte, and their length.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int _write_packet(IntPtr opaque, ref byte buf, int buf_size);
}
