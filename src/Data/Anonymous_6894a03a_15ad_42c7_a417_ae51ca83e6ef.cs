using System;

namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// Single-argument work callback for a codec context.
    /// </summary>
    public delegate int Anonymous_6894a03a_15ad_42c7_a417_ae51ca83e6ef(ref AVCodecContext c2, IntPtr arg);
}
