/*
 * Encode callback signature: codec context, output bytes by ref to their first byte plus a size,
 * and an input pointer.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodec_encode(ref AVCodecContext param0, ref byte buf, int buf_size, IntPtr data);
}
