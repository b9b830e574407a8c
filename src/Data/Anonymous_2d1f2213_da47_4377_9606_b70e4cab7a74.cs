using System;

namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// Per-job work callback, given the job and thread numbers.
    /// </summary>
    public delegate int Anonymous_2d1f2213_da47_4377_9606_b70e4cab7a74(ref AVCodecContext c2, IntPtr arg, int jobnr, int threadnr);
}
