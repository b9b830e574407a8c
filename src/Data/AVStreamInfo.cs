/*
 * Per-stream analysis data; its inline array of 725 doubles alone takes 5800 bytes of the struct.
 */
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVStreamInfo
    {
        public long last_dts;
        public long duration_gcd;
        public int duration_count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=725, ArraySubType=UnmanagedType.R8)]
        public double[] duration_error;
        public long codec_info_duration;
    }
}
