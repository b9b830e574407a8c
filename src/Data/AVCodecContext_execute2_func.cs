/*
 * Callback signature that receives a codec context by reference, an opaque pointer, a job index
 * and a thread index.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodecContext_execute2_func(ref AVCodecContext c2, IntPtr arg, int jobnr, int threadnr);
}
