/*
 * Decode callback signature; outdata_size is passed by ref so the callee can report how much it
 * wrote.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodec_decode(ref AVCodecContext param0, IntPtr outdata, ref int outdata_size, ref AVPacket avpkt);
}
