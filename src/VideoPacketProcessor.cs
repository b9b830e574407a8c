/*
 * Turns queued video packets into scaled RGB frames and copies them out to raw memory, to a
 * centred surface, or to a Bitmap. Each public GetFrame overload takes the queue lock and calls
 * the private GetFrame, which decodes until a picture at or after the requested pts is ready,
 * scales it through the SwsContextWrapper and copies from its RGB frame. Packets far behind the
 * requested pts are skipped up to a key frame; packets close behind it are decoded but not
 * returned.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using MediaLibrary.AVLib.Data;
using MediaLibrary.Helpers;

namespace MediaLibrary.AVLib
{
	public class VideoPacketProcessor : PacketProcessorBase
	{
		private readonly IntPtr _videoCodecCtxPtr;
		private readonly IntPtr _framePtr;
		private readonly SwsContextWrapper _swsContextWrapper;

		protected override int MaxSize
		{
			get
			{
				// 10 MiB, that is 10,485,760, replacing the base value.
				return 1024*1024*10;
			}
		}

		public VideoPacketProcessor(IntPtr framePtr, IntPtr videoCodecCtxPtr)
		{
			_framePtr = framePtr;
			_videoCodecCtxPtr = videoCodecCtxPtr;
			_swsContextWrapper = new SwsContextWrapper(framePtr, videoCodecCtxPtr);
		}

		public void FreeSwsContext()
		{
			if (_swsContextWrapper != null && _swsContextWrapper.IsContextAllocated)
				_swsContextWrapper.FreeContext();
		}

		public override void Clear()
		{
			LockQueue();
			base.Clear();
			UnlockQueue();
		}

		public bool GetFrame(IntPtr framePtr, ref long pts, int width, int height, int surfaceWidth, int surfaceHeight)
		{
			LockQueue();

			try
			{
				// Holds the queue lock across decode and copy so Clear cannot free data mid-frame;
				// it is released even when scaling or the copy throws.
				var result = GetFrame(ref pts, width, height);

				if (result)
					CopyFrameToMemory(framePtr, surfaceWidth, surfaceHeight);

				return result;
			}
			finally
			{
				UnlockQueue();
			}
		}

		public bool GetFrame(IntPtr framePtr, ref long pts, int width, int height)
		{
			LockQueue();

			try
			{
				var result = GetFrame(ref pts, width, height);

				if (result)
					CopyFrameToMemory(framePtr);

				return result;
			}
			finally
			{
				UnlockQueue();
			}
		}

		public bool GetFrame(ref Bitmap bitmap, ref long pts, int width, int height)
		{
			LockQueue();

			try
			{
				var result = GetFrame(ref pts, width, height);

				if (result)
					CopyFrameToBitmap(ref bitmap);

				return result;
			}
			finally
			{
				UnlockQueue();
			}
		}

		private bool GetFrame(ref long pts, int width, int height)
		{
			if (GetFrame(ref pts))
			{
				_swsContextWrapper.Scale(width, height);
				return true;
			}

			return false;
		}

		/// <summary>
		/// pts is both input and output: on entry it is the lowest timestamp wanted, and on exit it
		/// is the returned frame's timestamp. Returns false when the queue runs dry at EOF.
		/// </summary>
		private bool GetFrame(ref long pts)
		{
			var requestedPts = pts;

			while (true)
			{
				var skipDecodePacket = false;

				if (Count == 0 && !Eof)
				{
					WaitQueue();
				}

				if (Count != 0)
				{
					var packetPtr = DequeuePacket();
					PulseQueue();

					var currentPacket = MarshalHelper.PtrToAVPacket(packetPtr);
					pts = GetPts(currentPacket);

					if (pts < requestedPts)
					{
						// The gap scaled by the codec time base: a requested pts of 5000 and a pts
						// of 1000 with a time base of 1/25 give 4000 * 0.04 = 160, so the packet
						// is decoded but not shown; a result over 1000 jumps ahead instead.
						var timeDelta = (int) ((requestedPts - pts)*AVTools.av_q2d(MarshalHelper.PtrToAVCodecContext(_videoCodecCtxPtr).time_base));

						if (timeDelta > 1000)
						{
							AVLibInterop.avcodec_flush_buffers(_videoCodecCtxPtr);
							// A result of -1 means the last packet was already freed inside
							// SkipToKeyFrame, so returning without freeing it again is required.
							pts = SkipToKeyFrame(ref packetPtr, requestedPts);

							if (pts < 0)
								return false;
						}
						else
						{
							// Decoding the packet keeps the reference state for later frames, but
							// its picture is not returned.
							skipDecodePacket = true;
						}
					}

					var success = DecodePacket(packetPtr);

					AVLibInterop.av_free_packet(packetPtr);
					Marshal.FreeHGlobal(packetPtr);

					if (success && !skipDecodePacket)
					{
						break;
					}
				}
				else
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Frees the held packet before each dequeue, so only the returned packet remains
		/// allocated. Stops at the first packet whose pts is at or above requestedPts and whose
		/// lowest flag bit is set.
		/// </summary>
		private long SkipToKeyFrame(ref IntPtr packetPtr, long requestedPts)
		{
			AVPacket packet;
			long pts;

			while (true)
			{
				AVLibInterop.av_free_packet(packetPtr);
				Marshal.FreeHGlobal(packetPtr);

				if (Count == 0 && !Eof)
				{
					WaitQueue();
				}

				if (Count == 0)
					return -1;

				packetPtr = DequeuePacket();
				PulseQueue();

				packet = MarshalHelper.PtrToAVPacket(packetPtr);
				pts = GetPts(packet);

				if (pts >= requestedPts && (packet.flags & 1) != 0)
				{
					break;
				}
			}

			return pts;
		}

		private static long GetPts(AVPacket packet)
		{
			// long.MinValue is the library's no-value marker; falls back to dts, then takes the
			// smaller of the two where dts holds a value.
			var pts = packet.pts != long.MinValue ? packet.pts : packet.dts;
			return packet.dts != long.MinValue && packet.dts < pts ? packet.dts : pts;
		}

		private void CopyFrameToMemory(IntPtr framePtr)
		{
			var rgbFrame = MarshalHelper.PtrToAVFrame(_swsContextWrapper.RgbFramePtr);
			var rgbFrameLineSize = rgbFrame.linesize[0];
			// Row size is rounded up to a multiple of 4 to match DIB row padding: width 101 gives
			// 303 + 3 = 306, and & ~3 gives 304.
			var lineSize = _swsContextWrapper.Width * 3 + 3 & ~3;
			var line = new byte[lineSize];

			for (var y = 0; y < _swsContextWrapper.Height; y++)
			{
				Marshal.Copy(rgbFrame.data[0].OffsetOf(y * rgbFrameLineSize), line, 0, rgbFrameLineSize);
				// Rows are written bottom-up, so source row 0 lands in the last destination row.
				Marshal.Copy(line, 0, framePtr.OffsetOf((_swsContextWrapper.Height - y - 1) * lineSize), lineSize);
			}
		}

		private void CopyFrameToMemory(IntPtr framePtr, int surfaceWidth, int surfaceHeight)
		{
			var scaledWidth = _swsContextWrapper.Width;
			var scaledHeigth = _swsContextWrapper.Height;

			if (scaledWidth == surfaceWidth && scaledHeigth == surfaceHeight)
			{
				// no need to adjust the frame for the surface
				CopyFrameToMemory(framePtr);
				return;
			}

			var rgbFrame = MarshalHelper.PtrToAVFrame(_swsContextWrapper.RgbFramePtr);
			var rgbFrameLineSize = rgbFrame.linesize[0];

			var lineSize = surfaceWidth*3 + 3 & ~3;
			var line = new byte[lineSize];

			// Centring offsets: a 600-wide frame on a 640-wide surface starts (40 / 2) * 3 = 60
			// bytes in, and 400 rows on a 480-row surface start 40 rows down.
			var widthAdjustment = surfaceWidth == scaledWidth ? 0 : ((surfaceWidth - scaledWidth) / 2) * 3;
			var heightAdjustment = surfaceHeight == scaledHeigth ? 0 : (surfaceHeight - scaledHeigth) / 2;

			for (var y = 0; y < surfaceHeight; y++)
			{
				var invY = surfaceHeight - y - 1;

				// The row buffer is reset each time so the bands above, below and beside the frame
				// carry no data from an earlier row.
				line.ResetArray();

				if (y >= heightAdjustment && y < heightAdjustment + scaledHeigth)
				{
					Marshal.Copy(rgbFrame.data[0].OffsetOf((y - heightAdjustment) * rgbFrameLineSize), line, widthAdjustment, rgbFrameLineSize);
				}

				Marshal.Copy(line, 0, framePtr.OffsetOf(invY * lineSize), lineSize);
			}
		}

		private void CopyFrameToBitmap(ref Bitmap bitmap)
		{
			// The caller's Bitmap is replaced when its size or pixel format does not match the
			// scaled frame.
			if (bitmap.Size != new Size(_swsContextWrapper.Width, _swsContextWrapper.Height)
				|| bitmap.PixelFormat != PixelFormat.Format24bppRgb)
				bitmap = new Bitmap(_swsContextWrapper.Width, _swsContextWrapper.Height, PixelFormat.Format24bppRgb);

			var bmpData = bitmap.LockBits(new Rectangle(0, 0, _swsContextWrapper.Width, _swsContextWrapper.Height),
				ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

			var line = new byte[bmpData.Stride];

			var rgbFrame = MarshalHelper.PtrToAVFrame(_swsContextWrapper.RgbFramePtr);
			var rgbFrameLineSize = rgbFrame.linesize[0];

			for (var y = 0; y < _swsContextWrapper.Height; y++)
			{
				Marshal.Copy(rgbFrame.data[0].OffsetOf(y * rgbFrameLineSize), line, 0, rgbFrameLineSize);
				// Bitmap rows run top-down here, so unlike the memory copies, no vertical flip is
				// done.
				Marshal.Copy(line, 0, bmpData.Scan0.OffsetOf(y * bmpData.Stride), bmpData.Stride);
			}

			bitmap.UnlockBits(bmpData);
		}

		private bool DecodePacket(IntPtr packetPtr)
		{
			int gotPicture;
			// gotPicture is zero when the packet did not complete a picture; the caller then keeps
			// reading packets.
			AVLibInterop.avcodec_decode_video2(_videoCodecCtxPtr, _framePtr, out gotPicture, packetPtr);
			return gotPicture != 0;
		}
	}
}
