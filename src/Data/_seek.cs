/*
 * Seek callback taking an opaque handle, a 64-bit offset and a whence mode, returning a 64-bit
 * result.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate long _seek(IntPtr opaque, long offset, int whence);
}
