using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using MediaLibrary.AVLib.Data;
using MediaLibrary.Helpers;

namespace MediaLibrary.AVLib
{
    public class AVTools
    {
        /// <summary>
        /// Divides num by den in floating point, so a den of zero gives infinity or NaN instead of
        /// throwing.
        /// </summary>
        public static double av_q2d(AVRational a)
        {
            return (double)a.num / a.den;
        }

        /// <summary>
        /// long.MinValue is treated as the "no value" marker and gives "N/A". Any other value is
        /// scaled by AV_TIME_BASE_Q and formatted with the current culture.
        /// </summary>
        public static string TimeString(long value)
        {
            return (value != long.MinValue) ? (value * av_q2d(AVConstants.AV_TIME_BASE_Q)).ToString() : "N/A";
        }

        /// <summary>
        /// Uses the same scaling as TimeString but skips the marker check, so long.MinValue is
        /// converted as a huge negative number.
        /// </summary>
        public static double ToTime(long value)
        {
            return value * av_q2d(AVConstants.AV_TIME_BASE_Q);
        }

        public static VideoRateAbbr GetVideoRateAbbr(string abbr,AVRational rate)
        {
            return new VideoRateAbbr() { abbr = abbr, rate = rate };
        }
        public static AVRational GetAVRational(int num, int den)
        {
            return new AVRational() { num = num, den = den };
        }

        public static VideoSizeAbbr GetVideoSizeAbbr(string abbr, int width,int height)
        {
            return new VideoSizeAbbr() { width = width, height = height, abbr = abbr };
        }

        /// <summary>
        /// codec.supported_framerates 到 AVRational[]
        /// </summary>
        public static AVRational[] GetSupportedFramerates(AVCodec codec)
        {
            //检查IntPtr是不是NULL
            if (codec.supported_framerates == IntPtr.Zero)
                return null;

            // Copies the native array one AVRational at a time, stepping by the marshalled struct
            // size, until the loop's end check matches. A null pointer returns null rather than an
            // empty array, so callers must handle both.
            List<AVRational> rates = new List<AVRational>();

            int i = 0;
            while(true)
            {
                //使用偏移量
                AVRational rate = MediaLibrary.Helpers.MarshalHelper.PtrToAVRational(
                    MediaLibrary.Helpers.MarshalHelper.OffsetOf(codec.supported_framerates, i * Marshal.SizeOf(typeof(AVRational)))
                    );

                if (rate.den == 0 && rate.den == 0)
                {
                    break;
                }

                rates.Add(rate);
                i++;
            }

            return rates.ToArray();
        }

        /// <summary>
        /// codec.supported_samplerates
        /// </summary>
        public static int[] GetSupportedSamplerates(AVCodec codec)
        {
            //检查IntPtr是不是NULL
            if (codec.supported_samplerates == IntPtr.Zero)
                return null;

            // Reads consecutive 32-bit ints, with element i at byte offset i*4 (for example, i=2
            // reads offset 8). The first zero entry ends the list and is not included in the
            // result.
            List<int> rates = new List<int>();

            int i = 0;
            while(true)
            {
                //使用偏移量
                int rate = Marshal.ReadInt32(
                    MediaLibrary.Helpers.MarshalHelper.OffsetOf(codec.supported_samplerates,i*Marshal.SizeOf(typeof(int)))
                    );

                if(rate == 0)
                {
                    break;
                }

                rates.Add(rate);
                i++;
            }

            return rates.ToArray();
        }

    }
}
