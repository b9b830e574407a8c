/*
 * Opens the one media file named on the command line, prints its stream formats and duration, and
 * starts background decoding. Audio is pulled on demand: the waveOut callback asks the context for
 * as many decoded bytes as the device buffer holds and copies them in. Video is pulled in the main
 * loop, letterboxed into a DIB section, blitted to an offscreen bitmap and paced by sleeping one
 * frame time. When frames run out it waits for decoding to stop, shuts audio down before the
 * context it reads from, and prints the counts.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using MediaLibrary.AVLib;
using MediaLibrary.AVLib.Data;
using MediaLibrary.Gdi;
using MediaLibrary.WaveOut;

namespace Play
{
	/// <summary>
	/// Plays a media file through MediaLibrary: the audio through WaveOutWrapper while the video is
	/// drawn frame by frame through a DibSectionWrapper, then prints what was drawn and heard.
	/// </summary>
	internal class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: Play.exe FILE");
				// Exit code 2 means wrong usage; 1 means the file could not be opened.
				return 2;
			}

			AVLibContext context;
			try
			{
				context = new AVLibContext(args[0]);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			if (context.HasVideoStream)
			{
				AVCodecContext video = context.GetVideoCodecContext();
				Console.WriteLine("Video: {0}x{1}, {2} frames/s", video.width, video.height, AVTools.av_q2d(context.GetVideoStream().r_frame_rate));
			}
			if (context.HasAudioStream)
			{
				AVCodecContext audio = context.GetAudioCodecContext();
				Console.WriteLine("Audio: {0} Hz, {1} channels", audio.sample_rate, audio.channels);
			}
			Console.WriteLine("Duration: {0} s", AVTools.TimeString(context.GetFormatContext().duration));

			int sessionId = 0;
			context.RunDecoding(ref sessionId);

			WaveOutWrapper waveOut = null;
			int blocks = 0;
			if (context.HasAudioStream)
			{
				// Runs once per device buffer; after the stream ends GetAudio gives pts -1 and
				// zeroed data, so silence is played.
				waveOut = new WaveOutWrapper(delegate(IntPtr data, int size, out int session, out long pts, out long duration)
				{
					DecodedAudio audio = context.GetAudio(size, out session);
					Marshal.Copy(audio.DecodedData, 0, data, size);
					pts = audio.Pts;
					duration = audio.Duration;
				});
				waveOut.SetFormat(context.GetAudioCodecContext().sample_rate, 16, context.GetAudioCodecContext().channels);
				waveOut.AudioBlockCompleaded += delegate { Interlocked.Increment(ref blocks); };
				waveOut.Run();
			}

			int frames = 0;
			if (context.HasVideoStream)
			{
				AVCodecContext video = context.GetVideoCodecContext();
				// Frame time in whole milliseconds from the codec time base, e.g. 1/25 gives 40;
				// the cast truncates 1/30 to 33.
				int frameTime = (int)(1000 * AVTools.av_q2d(video.time_base));
				using (Bitmap screen = new Bitmap(video.width, video.height))
				using (Graphics graphics = Graphics.FromImage(screen))
				{
					DibSectionWrapper dibSection = new DibSectionWrapper(graphics.GetHdc());
					long pts = 0;
					int session;
					while (context.GetAspectFrame(out session, dibSection.GetFramePtr(video.width, video.height), ref pts, video.width, video.height))
					{
						dibSection.BitBlt();
						frames++;
						Thread.Sleep(frameTime);
					}
					dibSection.FreeDibSection();
					// Released only after the DIB section is freed, pairing the GetHdc above.
					graphics.ReleaseHdc();
				}
			}

			// The audio queue is drained when decoding no longer counts as running.
			while (context.IsDecodingRunning)
				Thread.Sleep(10);

			if (waveOut != null)
			{
				waveOut.Stop();
				waveOut.Close();
			}
			context.Close();

			Console.WriteLine("Drew {0} frames; {1} audio blocks played.", frames, blocks);
			return 0;
		}
	}
}
