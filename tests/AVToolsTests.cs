/*
 * Tests AVTools' formatting of microsecond durations and its reading of zero-terminated rate lists
 * from native memory built by hand.
 */
using System;
using System.Runtime.InteropServices;
using MediaLibrary.AVLib;
using MediaLibrary.AVLib.Data;
using Xunit;

namespace MediaLibrary.Tests
{
    public class AVToolsTests
    {
        [Fact]
        public void TimeStringShowsUnknownAsNotAvailableAndScalesMicroseconds()
        {
            Assert.Equal("N/A", AVTools.TimeString(long.MinValue));
            // The expected text comes from 1.5.ToString(), so the test follows the current
            // culture's decimal separator.
            Assert.Equal(1.5.ToString(), AVTools.TimeString(1500000));
        }

        [Fact]
        public void SupportedFrameratesAreReadUpToTheZeroEntry()
        {
            // Room for three rationals of two 4-byte ints each: 25/1, 30000/1001 and the {0,0}
            // that ends the list.
            IntPtr rates = Marshal.AllocHGlobal(8 * 3);
            try
            {
                int[] values = { 25, 1, 30000, 1001, 0, 0 };
                Marshal.Copy(values, 0, rates, values.Length);

                AVRational[] result = AVTools.GetSupportedFramerates(new AVCodec { supported_framerates = rates });

                Assert.Equal(2, result.Length);
                Assert.Equal(30000, result[1].num);
                Assert.Equal(1001, result[1].den);
                // A codec with no list pointer gives null, not an empty array.
                Assert.Null(AVTools.GetSupportedFramerates(new AVCodec()));
            }
            finally
            {
                Marshal.FreeHGlobal(rates);
            }
        }

        [Fact]
        public void SupportedSampleratesStopAtZero()
        {
            // Three ints, the last of them the 0 that ends the list.
            IntPtr rates = Marshal.AllocHGlobal(4 * 3);
            try
            {
                Marshal.Copy(new[] { 44100, 48000, 0 }, 0, rates, 3);

                Assert.Equal(new[] { 44100, 48000 }, AVTools.GetSupportedSamplerates(new AVCodec { supported_samplerates = rates }));
            }
            finally
            {
                Marshal.FreeHGlobal(rates);
            }
        }
    }
}
