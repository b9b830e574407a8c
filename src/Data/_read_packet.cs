/*
 * Read callback: an opaque handle, bytes passed by ref to their first byte, and the buffer size.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int _read_packet(IntPtr opaque, ref byte buf, int buf_size);
}
