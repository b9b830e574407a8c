/*
 * Tests a WaveOutWrapper whose output goes to a temporary WAV file, named through an environment
 * variable, rather than to a device. Fill supplies constant samples with fixed session and pts
 * values. Play runs the wrapper until three completion reports arrive. The tests then compare
 * those reports, and the samples read back from the file, with the expected values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MediaLibrary.WaveOut;
using Xunit;

namespace MediaLibrary.Tests
{
    public class WaveOutWrapperTests : IDisposable
    {
        // The wave-out stand-in writes what it plays to this WAV file; its header is 46 bytes.
        private readonly string _file = Path.GetTempFileName();
        private const int HeaderSize = 46;
        private int _blocks;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own file and a fresh
        /// block counter; the variable must be set before any wrapper is created.
        /// </summary>
        public WaveOutWrapperTests()
        {
            Environment.SetEnvironmentVariable("WAVEOUT_STUB_FILE", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WAVEOUT_STUB_FILE", null);
            File.Delete(_file);
        }

        /// <summary>
        /// Fills each block with samples of 1000, in session 7; block k has pts k * 100 (block 1
        /// none) and duration 100.
        /// </summary>
        private void Fill(IntPtr data, int size, out int sessionId, out long pts, out long duration)
        {
            // Samples are 16-bit, so a block of size bytes holds size / 2 of them.
            var samples = new short[size / 2];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = 1000;
            Marshal.Copy(samples, 0, data, samples.Length);
            sessionId = 7;
            // Block 0 gets pts 0, block 1 gets -1 and block 2 gets 200.
            pts = _blocks == 1 ? -1 : _blocks * 100;
            duration = 100;
            _blocks++;
        }

        /// <summary>
        /// Plays until three blocks are reported; returns the reports as session id and pts pairs.
        /// </summary>
        private List<long[]> Play(WaveOutWrapper wrapper)
        {
            var reports = new List<long[]>();
            wrapper.SetFormat(44100, 16, 2);
            wrapper.AudioBlockCompleaded += (sessionId, pts) => { lock (reports) reports.Add(new long[] { sessionId, pts }); };
            wrapper.Run();
            // Polls for at most about five seconds (500 rounds of 10 ms) before stopping, whether
            // or not three reports came in.
            for (var i = 0; i < 500 && reports.Count < 3; i++)
                Thread.Sleep(10);
            wrapper.Stop();
            wrapper.Close();
            return reports;
        }

        private short SampleInFile(int index)
        {
            return BitConverter.ToInt16(File.ReadAllBytes(_file), HeaderSize + 2 * index);
        }

        [Fact]
        public void PlayedBlocksAreReportedWithTheirEndPts()
        {
            var reports = Play(new WaveOutWrapper(Fill));

            Assert.True(reports.Count >= 3);
            // Each report is expected to carry pts plus duration: 0 + 100 gives 100, a pts of -1
            // is passed through as -1, and 200 + 100 gives 300.
            Assert.Equal(new long[] { 7, 100 }, reports[0]);
            Assert.Equal(new long[] { 7, -1 }, reports[1]);
            Assert.Equal(new long[] { 7, 300 }, reports[2]);
            // These asserts assume blocks of 8192 bytes, or 4096 samples, so index 3 * 4096 - 1 is
            // the last sample of the third block.
            Assert.True(new FileInfo(_file).Length >= HeaderSize + 3 * 8192);
            Assert.Equal(1000, SampleInFile(0));
            Assert.Equal(1000, SampleInFile(3 * 4096 - 1));
        }

        [Fact]
        public void VolumeSetBeforePlayingScalesBothChannels()
        {
            var wrapper = new WaveOutWrapper(Fill);
            wrapper.SetVolume(0x80008000);
            Play(wrapper);

            // With two channels, samples 0 and 1 are the left and right values of the first frame;
            // each is expected to drop from 1000 to 500.
            Assert.Equal(500, SampleInFile(0));
            Assert.Equal(500, SampleInFile(1));
        }

        [Fact]
        public void MisuseIsRefused()
        {
            var wrapper = new WaveOutWrapper(Fill, 44100, 16, 2);
            Assert.Throws<InvalidOperationException>(() => wrapper.Stop());
            wrapper.Run();
            // Assert.Throws matches the exact type, so this expects a plain Exception and not a
            // subclass of it.
            Assert.Throws<Exception>(() => wrapper.SetFormat(22050, 16, 1));
            wrapper.Close();
            Assert.Throws<InvalidOperationException>(() => wrapper.Close());
        }
    }
}
