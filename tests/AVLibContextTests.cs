/*
 * Exercises AVLibContext end to end on the files built by the MediaFiles fixture: opening and
 * stream discovery, error kinds, video scaled into bitmaps or raw DIB memory, letterboxing, audio
 * up to its end marker, restarting after stop and seek, and two cases that must not block. Most
 * tests open a context, start decoding through Start, read, check pixels by snapping colours with
 * Nearest, and close. Calls that might block run through ReturnsInTime so a hang fails the test
 * instead of stalling the run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MediaLibrary.AVLib;
using MediaLibrary.AVLib.Exceptions;
using Xunit;

// AVLibContext registers FFmpeg once per process from whichever constructor comes first.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaLibrary.Tests
{
    /// <summary>
    /// The fixture builds the media files once for all tests in this class and deletes them
    /// afterwards.
    /// </summary>
    public class AVLibContextTests : IClassFixture<MediaFiles>
    {
        private readonly MediaFiles _files;
        /// <summary>
        /// xUnit creates a new instance per test, so this starts at 0 in each test; RunDecoding and
        /// StopDecoding take it by reference.
        /// </summary>
        private int _sessionId;

        public AVLibContextTests(MediaFiles files)
        {
            _files = files;
        }

        private AVLibContext Start(string name)
        {
            var context = new AVLibContext(_files.Path(name));
            context.RunDecoding(ref _sessionId);
            return context;
        }

        [Fact]
        public void OpenFindsTheStreamsAndTheirFormats()
        {
            var context = new AVLibContext(_files.Path("av.avi"));
            Assert.True(context.HasVideoStream && context.HasAudioStream);
            Assert.Equal(64, context.GetVideoCodecContext().width);
            Assert.Equal(48, context.GetVideoCodecContext().height);
            Assert.Equal(44100, context.GetAudioCodecContext().sample_rate);
            context.Close();

            var sixChannels = new AVLibContext(_files.Path("six.wav"));
            Assert.False(sixChannels.HasVideoStream);
            // six.wav was made with six channels, yet the context must report two.
            Assert.Equal(2, sixChannels.GetAudioCodecContext().channels);
            sixChannels.Close();
        }

        [Fact]
        public void OpenRejectsWhatIsNoMediaFile()
        {
            // An empty path, a missing file and a file that is no media each raise their own
            // exception type.
            Assert.Throws<ArgumentException>(() => new AVLibContext(""));
            Assert.Throws<InvalidOperationException>(() => new AVLibContext(_files.Path("missing.avi")));
            Assert.Throws<AVLibException>(() => new AVLibContext(_files.Path("text.txt")));
        }

        [Fact]
        public void DisabledOrMissingStreamsAreLeftOut()
        {
            // The two flags switch the video and audio streams on, in that order.
            var noAudio = new AVLibContext(_files.Path("av.avi"), true, false);
            Assert.True(noAudio.HasVideoStream && !noAudio.HasAudioStream);
            noAudio.Close();

            var noVideo = new AVLibContext(_files.Path("av.avi"), false, true);
            Assert.True(noVideo.HasAudioStream && !noVideo.HasVideoStream);
            noVideo.Close();

            var videoOnly = new AVLibContext(_files.Path("video.avi"));
            Assert.Throws<InvalidOperationException>(() => videoOnly.GetAudioStream());
            videoOnly.Close();
        }

        [Fact]
        public void VideoIsScaledIntoABitmapFromTheRequestedPts()
        {
            var context = Start("av.avi");
            // A 1x1 bitmap goes in; GetFrame leaves one of the requested 32x24 size in its place.
            var bitmap = new Bitmap(1, 1);
            long pts = 0;
            int sessionId;

            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            Assert.Equal(new Size(32, 24), bitmap.Size);
            // Rows 2 and 21 sit well inside the red upper and blue lower halves of a 24-row
            // picture, away from the boundary at row 12.
            Assert.Equal(Color.Red.ToArgb(), Nearest(bitmap.GetPixel(16, 2)));
            Assert.Equal(Color.Blue.ToArgb(), Nearest(bitmap.GetPixel(16, 21)));

            // Asking for pts 10 must yield exactly that frame, not simply the next one.
            pts = 10;
            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            Assert.Equal(10, pts);
            context.Close();
        }

        [Fact]
        public void PacketsWithoutDtsAreTimedByTheirPts()
        {
            var context = Start("h264.mkv");
            var bitmap = new Bitmap(1, 1);
            long pts = 0;
            int sessionId;

            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            Assert.True(pts >= 0);
            Assert.Equal(Color.Red.ToArgb(), Nearest(bitmap.GetPixel(16, 2)));
            context.Close();
        }

        [Fact]
        public void VideoIsWrittenToMemoryBottomUpInPaddedRows()
        {
            var context = Start("av.avi");
            // 30 pixels make 90 bytes a row, padded to 92.
            var memory = Marshal.AllocHGlobal(92 * 20);
            long pts = 0;
            int sessionId;

            Assert.True(context.GetFrame(out sessionId, memory, ref pts, 30, 20));
            // Memory row 0 is the picture's bottom row, so it is blue and row 19 is red; x 29 is
            // the last pixel before the two padding bytes.
            Assert.Equal(Color.Blue.ToArgb(), Nearest(PixelAt(memory, 92, 29, 0)));
            Assert.Equal(Color.Red.ToArgb(), Nearest(PixelAt(memory, 92, 29, 19)));

            Marshal.FreeHGlobal(memory);
            context.Close();
        }

        [Fact]
        public void AspectFrameIsCentredBetweenBlackBars()
        {
            var context = Start("av.avi");
            // 64x48 fits 128x48 as 64x48, with 32-pixel bars; rows are 384 bytes.
            var memory = Marshal.AllocHGlobal(384 * 48);
            long pts = 0;
            int sessionId;

            Assert.True(context.GetAspectFrame(out sessionId, memory, ref pts, 128, 48));
            // Bars are checked for exact black, without Nearest: x 31 is the last left-bar pixel,
            // 32 the first picture pixel, 95 = 32 + 64 - 1 its last, 96 the first right-bar pixel.
            Assert.Equal(Color.Black.ToArgb(), PixelAt(memory, 384, 31, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Nearest(PixelAt(memory, 384, 32, 0)));
            Assert.Equal(Color.Red.ToArgb(), Nearest(PixelAt(memory, 384, 95, 47)));
            Assert.Equal(Color.Black.ToArgb(), PixelAt(memory, 384, 96, 47).ToArgb());

            Marshal.FreeHGlobal(memory);
            context.Close();
        }

        [Fact]
        public void AudioComesOutAsSoundWithRisingPtsUntilTheEnd()
        {
            var context = Start("av.avi");
            int sessionId;

            var first = context.GetAudio(8192, out sessionId);
            var second = context.GetAudio(8192, out sessionId);
            Assert.Contains(first.DecodedData, b => b != 0);
            Assert.True(second.Pts > first.Pts);

            DecodedAudio audio = second;
            // Reads until the end marker, pts -1, with at most 1000 reads so a missing marker
            // fails instead of looping forever; the read after it must still give -1 and all
            // zeros.
            for (var i = 0; i < 1000 && audio.Pts != -1; i++)
                audio = context.GetAudio(8192, out sessionId);
            audio = context.GetAudio(8192, out sessionId);
            Assert.Equal(-1, audio.Pts);
            Assert.True(audio.DecodedData.All(b => b == 0));
            context.Close();
        }

        [Fact]
        public void DecodingStartsAgainFromTheStartAfterStopAndSeek()
        {
            var context = Start("av.avi");
            var bitmap = new Bitmap(1, 1);
            long pts = 0;
            int sessionId;
            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            // The second frame read in order has pts 1.
            Assert.Equal(1, pts);

            // Packets are still queued: seeking now would mix old and new data.
            Thread.Sleep(200);
            Assert.Throws<InvalidOperationException>(() => context.Seek(context.GetVideoStreamIndex(), 0));

            // Stopping, seeking to the start and running again must start a new session whose
            // first frame has pts 0.
            context.StopDecoding(ref _sessionId);
            context.SeekStart();
            var oldSession = sessionId;
            context.RunDecoding(ref _sessionId);
            pts = 0;
            Assert.True(context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24));
            Assert.Equal(0, pts);
            Assert.NotEqual(oldSession, sessionId);
            context.Close();
        }

        [Fact]
        public void AFrameLargerThanTheQueueLimitIsStillQueued()
        {
            // large.avi's one frame is 2048 x 2048 x 3 = 12,582,912 bytes in a single packet;
            // GetFrame must still get it within the time limit.
            var context = Start("large.avi");
            var bitmap = new Bitmap(1, 1);
            long pts = 0;
            int sessionId;
            var got = false;

            Assert.True(ReturnsInTime(() => got = context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24)));
            Assert.True(got);
            context.Close();
        }

        [Fact]
        public void AFailedScaleLeavesTheQueueToOtherReaders()
        {
            var context = Start("av.avi");
            var bitmap = new Bitmap(1, 1);
            long pts = 0;
            int sessionId;

            // A 0x0 target makes the call throw; the next call must not stay blocked, so the
            // failed one has to let go of the queue.
            Assert.ThrowsAny<Exception>(() => context.GetFrame(out sessionId, ref bitmap, ref pts, 0, 0));
            Assert.True(ReturnsInTime(() => context.GetFrame(out sessionId, ref bitmap, ref pts, 32, 24)));
            context.Close();
        }

        [Fact]
        public void CloseAndRegisterAllRefuseASecondTime()
        {
            var context = new AVLibContext(_files.Path("av.avi"));
            context.Close();
            Assert.Throws<InvalidOperationException>(() => context.Close());
            // The constructor above has already registered FFmpeg, so a further registration
            // throws.
            Assert.Throws<AVLibException>(() => AVLibContext.RegisterAll());
        }

        /// <summary>
        /// Runs the call on another thread and tells whether it returned within ten seconds.
        /// </summary>
        private static bool ReturnsInTime(ThreadStart call)
        {
            // A background thread, so a call that never returns does not keep the test process
            // alive; Join gives false after ten seconds.
            var thread = new Thread(call) { IsBackground = true };
            thread.Start();
            return thread.Join(10000);
        }

        /// <summary>
        /// The pixel at x of row y of a 24-bit DIB, whose rows lie bottom-up in memory.
        /// </summary>
        private static Color PixelAt(IntPtr memory, int rowSize, int x, int y)
        {
            // Rows are rowSize bytes and pixels three bytes in blue, green, red order, e.g.
            // rowSize 92, x 29, y 19 gives offset 1748 + 87 = 1835.
            var offset = rowSize * y + 3 * x;
            return Color.FromArgb(Marshal.ReadByte(memory, offset + 2), Marshal.ReadByte(memory, offset + 1), Marshal.ReadByte(memory, offset));
        }

        /// <summary>
        /// The colour whose channels are each full or off, as a decoded picture's colours are near one.
        /// </summary>
        private static int Nearest(Color color)
        {
            // Each channel above 127 becomes 255, the rest 0.
            return Color.FromArgb(color.R > 127 ? 255 : 0, color.G > 127 ? 255 : 0, color.B > 127 ? 255 : 0).ToArgb();
        }
    }
}
