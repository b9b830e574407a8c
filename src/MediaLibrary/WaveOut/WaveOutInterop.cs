/*
 * Declares the winmm calls for playing PCM through a waveOut device with a function callback,
 * together with the buffer header and format structures they take by pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.WaveOut
{
    /// <summary>
    /// P/Invoke declarations for winmm's waveOut calls and the structures they take.
    /// </summary>
    public static class WaveOutInterop
    {
        private const string WinMM = "winmm.dll";

        /// <summary>
        /// Called by winmm; for WaveOutDone, param1 points at the WAVEHDR of the buffer that
        /// finished.
        /// </summary>
        public delegate void WaveCallback(IntPtr hWaveOut, WaveMessage message, IntPtr dwInstance, IntPtr param1, IntPtr param2);

        public enum WaveMessage
        {
            WaveOutDone = 0x3BD
        }

        public enum MmResult
        {
            NoError = 0
        }

        /// <summary>
        /// A header must be prepared before waveOutWrite and unprepared after it is done, and its
        /// memory and lpData must not move in between.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Packed to 18 bytes, as Windows lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WAVEFORMATEX
        {
            /// <summary>
            /// For PCM, nBlockAlign is channels times bytes per sample and nAvgBytesPerSec is rate
            /// times that, e.g. 44100 Hz stereo 16-bit gives 4 and 176400; cbSize is 0.
            /// </summary>
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        [DllImport(WinMM)]
        public static extern MmResult waveOutOpen(ref IntPtr hWaveOut, uint uDeviceID, IntPtr lpFormat, IntPtr dwCallback, int dwInstance, int dwFlags);

        [DllImport(WinMM)]
        public static extern MmResult waveOutClose(IntPtr hWaveOut);

        [DllImport(WinMM)]
        public static extern MmResult waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport(WinMM)]
        public static extern MmResult waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport(WinMM)]
        public static extern MmResult waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        /// <summary>
        /// dwVolume holds left in the low word and right in the high word, each 0 to 0xFFFF.
        /// </summary>
        [DllImport(WinMM)]
        public static extern MmResult waveOutSetVolume(IntPtr hWaveOut, uint dwVolume);
    }
}
