/*
 * Mirrors a native packet: two 64-bit timestamps, a raw data pointer with its size, and a destruct
 * delegate that marshals as a function pointer.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public struct AVPacket
    {
        public long pts;
        public long dts;
        public IntPtr data;
        public int size;
        public int stream_index;
        public int flags;
        public int duration;
        public AVPacket_destruct destruct;
        public IntPtr priv;
        public long pos;
        public long convergence_duration;
    }
}
