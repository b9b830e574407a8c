/*
 * Seek callback on an opaque handle with a stream index, a timestamp and flags, returning a 64-bit
 * value.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate long _read_seek(IntPtr opaque, int stream_index, long timestamp, int flags);
}
