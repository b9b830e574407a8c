/*
 * Decodes queued audio packets on demand and hands out exactly the requested number of bytes,
 * stitching them together from one or more decoded packets. The unread remainder of the last
 * decoded packet, with its read position, is kept between calls, and Clear drops it along with the
 * queue. All work runs under the base queue lock, and an empty queue is waited on until EOF is
 * set.
 */
using System;
using System.Runtime.InteropServices;

using MediaLibrary.AVLib.Data;
using MediaLibrary.Helpers;

namespace MediaLibrary.AVLib
{
	public class AudioPacketProcessor:PacketProcessorBase
	{
		private readonly int _audioBufferSize;
		private readonly IntPtr _audioBufferPtr;
		private readonly IntPtr _audioCodecCtxPtr;

		/// <summary>
		/// The decoded packet currently being read from, and how many of its bytes have already
		/// been handed out.
		/// </summary>
		private DecodedAudio _currentPacket;
		private int _currentPacketIndex;

		public AudioPacketProcessor(int audioBufferSize, IntPtr audioBufferPtr, IntPtr audioCodecCtxPtr)
		{
			_audioBufferSize = audioBufferSize;
			_audioBufferPtr = audioBufferPtr;
			_audioCodecCtxPtr = audioCodecCtxPtr;
		}

		public override void Clear()
		{
			LockQueue();
			base.Clear();
			_currentPacket = null;
			_currentPacketIndex = 0;
			UnlockQueue();
		}

		/// <summary>
		/// Returns bytesToRead bytes with a timestamp and a duration derived from the current
		/// packet. If the queue is empty at EOF, it returns the bytes gathered so far with both
		/// times set to -1, and the unfilled tail of the buffer stays zero.
		/// </summary>
		public DecodedAudio DequeueDecodedData(int bytesToRead)
		{
			LockQueue();
			var buf = new byte[bytesToRead];

			while (bytesToRead > 0)
			{
				if (_currentPacket == null || _currentPacketIndex >= _currentPacket.DecodedData.Length)
				{
					if (Count == 0 && !Eof)
					{
						WaitQueue();
					}

					if (Count != 0)
					{
						var packetPtr = DequeuePacket();
						PulseQueue();
						_currentPacket = DecodePacket(packetPtr);
						_currentPacketIndex = 0;

						// The decoded bytes have been copied out, so the native packet and the
						// memory holding it are freed at once.
						AVLibInterop.av_free_packet(packetPtr);
						Marshal.FreeHGlobal(packetPtr);
					}
					else
					{
						UnlockQueue();
						return new DecodedAudio(-1, -1, buf);
					}
				}

				var bytesLeft = _currentPacket.DecodedData.Length - _currentPacketIndex;
				var bytesToCopy = bytesLeft >= bytesToRead ? bytesToRead : bytesLeft;
				Buffer.BlockCopy(_currentPacket.DecodedData, _currentPacketIndex, buf, buf.Length - bytesToRead, bytesToCopy);
				bytesToRead -= bytesToCopy;
				_currentPacketIndex += bytesToCopy;
			}

			// Takes the position after the copy as a share of the packet: with a 4000-byte packet
			// lasting 100, index 1000 gives 25, which is added to the packet's pts; reading 2000
			// bytes gives a duration of 50.
			var pts = (long)(_currentPacket.Duration * (_currentPacketIndex * (1f / _currentPacket.DecodedData.Length)));
			var duration = (long) (buf.Length*(_currentPacket.Duration*(1f/_currentPacket.DecodedData.Length)));

			var result = new DecodedAudio(_currentPacket.Pts + pts, duration, buf);
			UnlockQueue();
			return result;
		}

		private DecodedAudio DecodePacket(IntPtr packetPtr)
		{
			var packet = MarshalHelper.PtrToAVPacket(packetPtr);
			var decodedData = new byte[0];

			// A packet may hold several frames and each call decodes only the first, returning the
			// bytes it used; the rest goes in again until the packet is used up or a call fails.
			for (var used = 0; used < packet.size; )
			{
				var audio_size = _audioBufferSize;
				var length = AVLibInterop.avcodec_decode_audio3(_audioCodecCtxPtr, _audioBufferPtr, ref audio_size, packetPtr);

				if (length <= 0)
					break;

				Array.Resize(ref decodedData, decodedData.Length + audio_size);
				Marshal.Copy(_audioBufferPtr, decodedData, decodedData.Length - audio_size, audio_size);
				used += length;
				MarshalHelper.SetIntPtrFieldValue(packetPtr, typeof(AVPacket), "data", packet.data.OffsetOf(used));
				MarshalHelper.SetInt32FieldValue(packetPtr, typeof(AVPacket), "size", packet.size - used);
			}

			// The packet gets its own data and size back, so it is freed whole.
			MarshalHelper.SetIntPtrFieldValue(packetPtr, typeof(AVPacket), "data", packet.data);
			MarshalHelper.SetInt32FieldValue(packetPtr, typeof(AVPacket), "size", packet.size);

			return new DecodedAudio(packet.pts, packet.duration, decodedData);
		}
	}
}
