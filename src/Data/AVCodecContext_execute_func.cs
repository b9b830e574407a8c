/*
 * Callback signature that passes a codec context by reference plus one opaque pointer, and returns
 * an int.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodecContext_execute_func(ref AVCodecContext c2, IntPtr arg);
}
