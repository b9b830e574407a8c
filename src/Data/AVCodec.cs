using System;

namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// A decoder's lists: supported_framerates ends at {0,0}, supported_samplerates at 0; either may
    /// be zero.
    /// </summary>
    public struct AVCodec
    {
        public IntPtr supported_framerates;
        public IntPtr supported_samplerates;
    }
}
