/*
 * Opens a media file through the native AV library, picks its first video and first audio stream,
 * opens their decoders and feeds their packets to two packet processors. A BackgroundWorker runs
 * DecodingWorkerDoWork, which reads packets under _seekLock and routes each one to the video or
 * audio processor, while callers on other threads pull decoded audio and frames through GetAudio
 * and the GetFrame methods. Seeks take the same lock, so they never interleave with a read, and
 * they require both queues to be empty first, which StopDecoding provides. Close stops decoding,
 * frees the native frame and codecs, closes the file and releases the tracked unmanaged buffers,
 * and throws if called a second time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MediaLibrary.AVLib.Data;
using MediaLibrary.AVLib.Exceptions;
using MediaLibrary.Helpers;

namespace MediaLibrary.AVLib
{
	public class AVLibContext
	{
		/// <summary>
		/// Size in bytes of the single unmanaged buffer the audio decoder writes into; each decode
		/// call is told it may fill up to this many bytes.
		/// </summary>
		private const int AudioBufferSize = 600000;

		/// <summary>
		/// Written by the worker thread as it leaves and polled by StopDecoding, so it is volatile
		/// to keep that poll from reading a stale value.
		/// </summary>
		private volatile bool _decodingWorkerBusy;
		/// <summary>
		/// Static, so it is shared by every instance: registration runs once per process, and
		/// RegisterAll throws on a second call.
		/// </summary>
		private static bool _avLibInitialized;
		private bool _mediaFileInitialized;
		private readonly FileInfo _mediaFile;
		private IntPtr _formatContextPtr;
		private bool _videoCodecOpened;
		private bool _audioCodecOpened;
		private bool _avLibContextClosed;
		/// <summary>
		/// Holds every block from AllocateMemory so Close can free them all; the list is created on
		/// the first allocation.
		/// </summary>
		private List<IntPtr> _allocatedMemory;
		private BackgroundWorker _decodingWorker;
		/// <summary>
		/// One packet struct that the worker reuses for every av_read_frame call.
		/// </summary>
		private readonly IntPtr _packetPtr;
		private readonly IntPtr _audioBufferPtr;
		private readonly IntPtr _framePtr;
		private readonly AudioPacketProcessor _audioPacketProcessor;
		private readonly VideoPacketProcessor _videoPacketProcessor;
		/// <summary>
		/// -1 means no stream of that kind was picked, which is what HasVideoStream and
		/// HasAudioStream test.
		/// </summary>
		private int _videoStreamIndex = -1;
		private int _audioStreamIndex = -1;
		/// <summary>
		/// Held by the worker around each read and by both seek methods, so a seek never runs in
		/// the middle of a read.
		/// </summary>
		private readonly object _seekLock = new object();
		/// <summary>
		/// Bumped by RunDecoding and StopDecoding and handed back by GetAudio and the GetFrame
		/// methods, so a caller can tell which run its data belongs to.
		/// </summary>
		private int _sessionId;
		/// <summary>
		/// Source frame size from the video codec, which GetAspectFrame uses to keep the picture's
		/// proportions.
		/// </summary>
		private int _width;
		private int _height;

		public int SessionId { get { return _sessionId; } }

		public static bool AvLibInitialized
		{
			get { return _avLibInitialized; }
		}

		public bool MediaFileInitialized
		{
			get { return _mediaFileInitialized; }
			set { _mediaFileInitialized = value; }
		}

		public FileInfo MediaFile
		{
			get { return _mediaFile; }
		}

		public IntPtr FormatContextPtr
		{
			get { return _formatContextPtr; }
		}

		public bool HasAudioStream
		{
			get { return _audioStreamIndex >= 0; }
		}

		public bool HasVideoStream
		{
			get { return _videoStreamIndex >= 0; }
		}

		public bool IsDecodingRunning
		{
			// Stays true after the worker ends while either queue still holds packets, so decoding
			// counts as running until consumers drain both queues or StopDecoding clears them.
			get { return _decodingWorker != null && (_decodingWorkerBusy || (HasVideoStream && !_videoPacketProcessor.IsEmpty()) || (HasAudioStream && !_audioPacketProcessor.IsEmpty())); }
		}

		public bool IsClosed
		{
			get { return _avLibContextClosed; }
		}

		public AVLibContext(string fileName)
			: this(fileName, false, false)
		{ }

		/// <summary>
		/// Registers the library's formats and codecs; the constructor calls it when the first
		/// instance is built.
		/// </summary>
		public static void RegisterAll()
		{
			if (_avLibInitialized)
				throw new AVLibException("AVLib is already initialized");

			AVLibInterop.av_register_all();

			_avLibInitialized = true;
		}

		/// <summary>
		/// Each flag lets a caller skip one stream kind; with both set, the file is opened but no
		/// stream is picked.
		/// </summary>
		public AVLibContext(string fileName, bool disableAudio, bool disableVideo)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentException("fileName is null or empty");

			_mediaFile = new FileInfo(fileName);

			if (!_mediaFile.Exists)
				throw new InvalidOperationException(string.Format("Media file \"{0}\" is not exists", fileName));

			if (!_avLibInitialized)
			{
				RegisterAll();
			}

			try
			{
				InitializeMediaFile(disableAudio, disableVideo);
			}
			catch
			{
				// Closes what was opened before the failure: codecs and the format context.
				Close();
				throw;
			}

			// The packet struct and the audio buffer come from AllocateMemory, so Close frees them
			// along with the rest of the tracked memory.
			_packetPtr = AllocateMemory(Marshal.SizeOf(typeof(AVPacket)));

			if (HasAudioStream)
			{
				_audioBufferPtr = AllocateMemory(AudioBufferSize);
				_audioPacketProcessor = new AudioPacketProcessor(AudioBufferSize, _audioBufferPtr, GetAudioStream().codec);
			}

			if (HasVideoStream)
			{
				// The picture frame is allocated natively and freed with av_free in Close, not
				// through the tracked list.
				_framePtr = AVLibInterop.avcodec_alloc_frame();

				if (_framePtr == IntPtr.Zero)
					throw new AVLibException("Can't allocate frame");

				_videoPacketProcessor = new VideoPacketProcessor(_framePtr, GetVideoStream().codec);
			}
		}

		/// <summary>
		/// Seeking with packets still queued would leave packets from the old position ahead of new
		/// ones, so seeks require empty queues; StopDecoding empties both.
		/// </summary>
		private void CheckPacketQueuesEmpty()
		{
			if (HasAudioStream)
				if (_audioPacketProcessor.Count > 0)
					throw new InvalidOperationException("Audio queue is not empty");

			if (HasVideoStream)
				if (_videoPacketProcessor.Count > 0)
					throw new InvalidOperationException("Video queue is not empty");
		}

		public void SeekStart()
		{
			lock (_seekLock)
			{
				CheckPacketQueuesEmpty();

				// Stream index -1 lets the library seek on its default stream, here to timestamp
				// 0.
				AVLibInterop.av_seek_frame(_formatContextPtr, -1, 0, 0);
				// The decoders drop their buffered state, so frames from before the seek are not
				// output afterward.
				FlushBuffers();
			}
		}

		public void Seek(int streamIndex, long timestamp)
		{
			lock (_seekLock)
			{
				CheckPacketQueuesEmpty();

				AVLibInterop.av_seek_frame(_formatContextPtr, streamIndex, timestamp, HasVideoStream ? 8 : 0);
				FlushBuffers();
			}
		}

		private void FlushBuffers()
		{
			if (HasAudioStream)
			{
				AVLibInterop.avcodec_flush_buffers(GetAudioStream().codec);
			}

			if (HasVideoStream)
			{
				AVLibInterop.avcodec_flush_buffers(GetVideoStream().codec);
			}
		}

		/// <summary>
		/// Worker loop that handles one packet per iteration until it is cancelled or the file
		/// ends. The lock is taken per packet, not around the whole loop, so a seek can run between
		/// two reads.
		/// </summary>
		public void DecodingWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			while (!((BackgroundWorker)sender).CancellationPending)
			{
				lock (_seekLock)
				{
					// A negative result means end of file or a read error; both queues get EOF so
					// their consumers stop waiting once the queues are drained.
					if (AVLibInterop.av_read_frame(_formatContextPtr, _packetPtr) < 0)
					{
						if (HasAudioStream)
							_audioPacketProcessor.SetEof(true);

						if (HasVideoStream)
							_videoPacketProcessor.SetEof(true);

						break;
					}

					var packet = MarshalHelper.PtrToAVPacket(_packetPtr);

					// Packets for a selected stream go to its processor; packets from any other
					// stream are freed here, since nothing else uses them.
					if (HasVideoStream && packet.stream_index == _videoStreamIndex)
					{
						_videoPacketProcessor.AddPacket(_packetPtr);
					}
					else if (HasAudioStream && packet.stream_index == _audioStreamIndex)
					{
						_audioPacketProcessor.AddPacket(_packetPtr);
					}
					else
					{
						AVLibInterop.av_free_packet(_packetPtr);
					}
				}
			}

			// Cleared only after the loop ends, which releases the wait in StopDecoding.
			_decodingWorkerBusy = false;
		}

		public AVFormatContext GetFormatContext()
		{
			return MarshalHelper.PtrToAVFormatContext(_formatContextPtr);
		}

		public AVStream GetVideoStream()
		{
			if (_videoStreamIndex < 0)
				throw new InvalidOperationException("Video stream is not exists");

			return MarshalHelper.PtrToAVStream(GetFormatContext().streams[_videoStreamIndex]);
		}

		public int GetVideoStreamIndex()
		{
			if (_videoStreamIndex < 0)
				throw new InvalidOperationException("Video stream is not exists");

			return _videoStreamIndex;
		}

		public int GetAudioStreamIndex()
		{
			if (_audioStreamIndex < 0)
				throw new InvalidOperationException("Audio stream is not exists");

			return _audioStreamIndex;
		}

		public AVStream GetAudioStream()
		{
			if (_audioStreamIndex < 0)
				throw new InvalidOperationException("Audio stream is not exists");

			return MarshalHelper.PtrToAVStream(GetFormatContext().streams[_audioStreamIndex]);
		}

		public AVCodecContext GetAudioCodecContext()
		{
			return MarshalHelper.PtrToAVCodecContext(GetAudioStream().codec);
		}

		public AVCodecContext GetVideoCodecContext()
		{
			return MarshalHelper.PtrToAVCodecContext(GetVideoStream().codec);
		}

		private void InitializeMediaFile(bool disableAudio, bool disableVideo)
		{
			_formatContextPtr = AVLibInterop.avformat_alloc_context();

			if (_formatContextPtr == IntPtr.Zero)
				throw new AVLibException("Can't allocate format context");

			if (AVLibInterop.av_open_input_file(ref _formatContextPtr, _mediaFile.FullName, IntPtr.Zero, 0, IntPtr.Zero) != 0)
				throw new AVLibException(string.Format("Can't open input file: \"{0}\"", _mediaFile.FullName));

			if (AVLibInterop.av_find_stream_info(_formatContextPtr) < 0)
				throw new AVLibException(string.Format("Can't find stream information for media file \"{0}\"", _mediaFile.FullName));

			var formatContext = GetFormatContext();

			// Picks the first video and the first audio stream; the index < 0 checks ignore later
			// streams of the same kind.
			for (var i = 0; i < formatContext.nb_streams; i++)
			{
				AVStream stream = MarshalHelper.PtrToAVStream(formatContext.streams[i]);
				AVCodecContext codecContext = MarshalHelper.PtrToAVCodecContext(stream.codec);

				if (!disableVideo && codecContext.codec_type == AVEnums.AVMediaType.AVMEDIA_TYPE_VIDEO && _videoStreamIndex < 0)
				{
					_videoStreamIndex = i;
				}

				if (!disableAudio && codecContext.codec_type == AVEnums.AVMediaType.AVMEDIA_TYPE_AUDIO && _audioStreamIndex < 0)
				{
					// Asks the decoder for at most two channels: a 6-channel track requests 2, and
					// a mono track requests 1.
					MarshalHelper.SetInt32FieldValue(stream.codec, typeof (AVCodecContext), "request_channels", Math.Min(codecContext.channels, 2));
					_audioStreamIndex = i;
				}

				if (_videoStreamIndex > 0 && _audioStreamIndex > 0)
				{
					break;
				}
			}

			if (_videoStreamIndex >= 0)
			{
				var videoStream = MarshalHelper.PtrToAVStream(formatContext.streams[_videoStreamIndex]);
				var videoCodecContext = MarshalHelper.PtrToAVCodecContext(videoStream.codec);

				// Looks up a decoder by the stream's codec id; a zero pointer means no decoder is
				// available, and construction fails.
				IntPtr codec = AVLibInterop.avcodec_find_decoder(videoCodecContext.codec_id);

				if (codec == IntPtr.Zero)
					throw new AVLibException("Video codec not found");

				if (AVLibInterop.avcodec_open(videoStream.codec, codec) < 0)
					throw new AVLibException("Could not open video codec");

				_width = videoCodecContext.width;
				_height = videoCodecContext.height;

				// Marks the codec as open so Close closes it only if this step was reached,
				// including when Close runs after a constructor failure.
				_videoCodecOpened = true;
			}

			if (_audioStreamIndex >= 0)
			{
				var audioStream = MarshalHelper.PtrToAVStream(formatContext.streams[_audioStreamIndex]);
				var audioCodecContext = MarshalHelper.PtrToAVCodecContext(audioStream.codec);

				var codec = AVLibInterop.avcodec_find_decoder(audioCodecContext.codec_id);

				if (codec == IntPtr.Zero)
					throw new AVLibException("Audio codec not found");

				if (AVLibInterop.avcodec_open(audioStream.codec, codec) < 0)
					throw new AVLibException("Could not open audio codec");

				_audioCodecOpened = true;
			}

			_mediaFileInitialized = true;
		}

		/// <summary>
		/// Allocates unmanaged memory and records it so Close can free it later.
		/// </summary>
		public IntPtr AllocateMemory(int size)
		{
			var memory = Marshal.AllocHGlobal(size);

			if (memory == IntPtr.Zero)
				throw new Exception("Allocating memory failure");

			if (_allocatedMemory == null)
				_allocatedMemory = new List<IntPtr>();

			_allocatedMemory.Add(memory);

			return memory;
		}

		/// <summary>
		/// Frees one tracked block; a pointer that did not come from AllocateMemory, or was already
		/// freed, throws instead of being freed.
		/// </summary>
		public void FreeMemory(IntPtr memPtr)
		{
			if (!_allocatedMemory.Contains(memPtr))
				throw new InvalidOperationException("Buffer is not allocated");

			Marshal.FreeHGlobal(memPtr);

			_allocatedMemory.Remove(memPtr);
		}

		private void FreeMemory()
		{
			if (_allocatedMemory != null)
			{
				// Walks from the end because each call removes its own entry, which keeps the
				// remaining indices valid.
				for (var i = _allocatedMemory.Count - 1; i >= 0; i--)
				{
					FreeMemory(_allocatedMemory[i]);
				}
			}
		}

		/// <summary>
		/// Starts a new worker. sessionId is the caller's counter: it is incremented and the new
		/// value is stored here too, so 4 becomes 5 for both. Throws while a previous run is still
		/// busy or its queues still hold packets.
		/// </summary>
		public void RunDecoding(ref int sessionId)
		{
			if (IsDecodingRunning)
				throw new InvalidOperationException("Decoding is already running");

			_sessionId = ++sessionId;
			_decodingWorker = new BackgroundWorker {WorkerSupportsCancellation = true};
			_decodingWorker.DoWork += DecodingWorkerDoWork;

			// EOF is cleared so consumers wait for new packets again instead of returning at once.
			if (HasAudioStream)
				_audioPacketProcessor.SetEof(false);

			if (HasVideoStream)
				_videoPacketProcessor.SetEof(false);

			// Set before the worker starts so IsDecodingRunning is true at once, and a Stop or
			// Close that follows right away still stops the reader.
			_decodingWorkerBusy = true;
			_decodingWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Cancels the worker and waits for it to finish, bumping the session id the same way
		/// RunDecoding does; does nothing when decoding is not running.
		/// </summary>
		public void StopDecoding(ref int sessionId)
		{
			if (!IsDecodingRunning)
				return;

			_sessionId = ++sessionId;
			_decodingWorker.CancelAsync();

			// Setting EOF and clearing the queue lets consumers stop waiting while the worker may
			// still be adding packets.
			if (HasAudioStream)
			{
				_audioPacketProcessor.SetEof(true);
				_audioPacketProcessor.Clear();
			}

			if (HasVideoStream)
			{
				_videoPacketProcessor.SetEof(true);
				_videoPacketProcessor.Clear();
			}

			// Polls every 10 ms until the worker loop has finished its current packet and exited.
			while (_decodingWorkerBusy)
			{
				Thread.Sleep(10);
			}

			// Cleared a second time to drop any packets the worker added between the first clear
			// and its exit.
			if (HasAudioStream)
				_audioPacketProcessor.Clear();

			if (HasVideoStream)
				_videoPacketProcessor.Clear();
		}

		/// <summary>
		/// The id is read before the data is dequeued, so a caller can compare it with its own
		/// counter and discard results from a stopped session.
		/// </summary>
		public DecodedAudio GetAudio(int bytesToRead, out int sessionId)
		{
			sessionId = _sessionId;
			return _audioPacketProcessor.DequeueDecodedData(bytesToRead);
		}

		public bool GetFrame(out int sessionId, ref Bitmap bitmap, ref long pts, int width, int height)
		{
			sessionId = _sessionId;
			return _videoPacketProcessor.GetFrame(ref bitmap, ref pts, width, height);
		}

		/// <summary>
		/// Gets a scaled size from the source size and the surface size through ResizeHelper, then
		/// copies the frame into a surface-sized buffer with the frame centred.
		/// </summary>
		public bool GetAspectFrame(out int sessionId, IntPtr framePtr, ref long pts, int surfaceWidth, int surfaceHeight)
		{
			sessionId = _sessionId;

			int scaledWidth, scaledHeight;
			ResizeHelper.GetAspectSize(_width, _height, surfaceWidth, surfaceHeight, out scaledWidth, out scaledHeight);

			return _videoPacketProcessor.GetFrame(framePtr, ref pts, scaledWidth, scaledHeight, surfaceWidth, surfaceHeight);
		}

		public bool GetFrame(out int sessionId, IntPtr framePtr, ref long pts, int width, int height)
		{
			sessionId = _sessionId;
			return _videoPacketProcessor.GetFrame(framePtr, ref pts, width, height);
		}

		/// <summary>
		/// Decoding stops first so the worker no longer reads the file while it is being torn down.
		/// </summary>
		public void Close()
		{
			if (_avLibContextClosed)
				throw new InvalidOperationException("AVLibContext is already closed");

			if (IsDecodingRunning)
				StopDecoding(ref _sessionId);

			if (HasVideoStream)
			{
				if (_framePtr != IntPtr.Zero)
					AVLibInterop.av_free(_framePtr);

				if (_videoPacketProcessor != null) 
					_videoPacketProcessor.FreeSwsContext();
			}

			// Codecs are closed before the format context, because GetVideoStream and
			// GetAudioStream read the codec pointers from it.
			if (_videoCodecOpened)
				AVLibInterop.avcodec_close(GetVideoStream().codec);

			if (_audioCodecOpened)
				AVLibInterop.avcodec_close(GetAudioStream().codec);

			if (_formatContextPtr != IntPtr.Zero)
				AVLibInterop.av_close_input_file(_formatContextPtr);

			// Frees the packet struct, the audio buffer and any other block from AllocateMemory.
			FreeMemory();

			_avLibContextClosed = true;
		}
	}
}
