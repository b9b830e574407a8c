/*
 * Binds the native FFmpeg functions the library calls as static extern methods, each with the
 * Cdecl convention, grouped by the DLL that exports them: container opening, reading and seeking;
 * decoder lookup, opening and decoding; packet and picture buffer handling; freeing; and pixel
 * format conversion. Native structures cross as IntPtr, so the caller owns every allocation and
 * must release it with the matching call.
 */
using System;
using System.Runtime.InteropServices;
using MediaLibrary.AVLib.Data;

namespace MediaLibrary.AVLib
{
	/// <summary>
	/// P/Invoke declarations for the FFmpeg 0.6 functions the library calls, from its Windows DLLs.
	/// </summary>
	public static class AVLibInterop
	{
		private const string AVFormat = "avformat-52.dll";
		private const string AVCodec = "avcodec-52.dll";
		private const string AVUtil = "avutil-50.dll";
		private const string SwScale = "swscale-0.dll";

		/// <summary>
		/// Must run before any file is opened; AVLibContext refuses a second registration.
		/// </summary>
		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern void av_register_all();

		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr avformat_alloc_context();

		/// <summary>
		/// ic_ptr receives the opened format context; a negative result means failure.
		/// </summary>
		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern int av_open_input_file(ref IntPtr ic_ptr, string filename, IntPtr fmt, int buf_size, IntPtr ap);

		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern int av_find_stream_info(IntPtr ic);

		/// <summary>
		/// Returns a negative value at end of file or on error; each packet read must later go to
		/// av_free_packet.
		/// </summary>
		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern int av_read_frame(IntPtr s, IntPtr pkt);

		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern int av_seek_frame(IntPtr s, int stream_index, long timestamp, int flags);

		[DllImport(AVFormat, CallingConvention = CallingConvention.Cdecl)]
		public static extern void av_close_input_file(IntPtr s);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr avcodec_find_decoder(AVEnums.CodecID id);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avcodec_open(IntPtr avctx, IntPtr codec);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avcodec_close(IntPtr avctx);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr avcodec_alloc_frame();

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern void avcodec_flush_buffers(IntPtr avctx);

		/// <summary>
		/// frame_size_ptr goes in as the byte size of samples and comes back as the bytes decoded;
		/// the result is the packet bytes used, negative on error.
		/// </summary>
		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avcodec_decode_audio3(IntPtr avctx, IntPtr samples, ref int frame_size_ptr, IntPtr avpkt);

		/// <summary>
		/// got_picture_ptr is nonzero only when a whole picture came out of this packet.
		/// </summary>
		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avcodec_decode_video2(IntPtr avctx, IntPtr picture, out int got_picture_ptr, IntPtr avpkt);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern void av_free_packet(IntPtr pkt);

		/// <summary>
		/// Makes the packet hold its own copy of the data so it can stay queued after the next
		/// av_read_frame.
		/// </summary>
		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int av_dup_packet(IntPtr pkt);

		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avpicture_get_size(AVEnums.PixelFormat pix_fmt, int width, int height);

		/// <summary>
		/// Points the picture's planes into ptr, a buffer of avpicture_get_size bytes, without
		/// copying.
		/// </summary>
		[DllImport(AVCodec, CallingConvention = CallingConvention.Cdecl)]
		public static extern int avpicture_fill(IntPtr picture, IntPtr ptr, AVEnums.PixelFormat pix_fmt, int width, int height);

		[DllImport(AVUtil, CallingConvention = CallingConvention.Cdecl)]
		public static extern void av_free(IntPtr ptr);

		[DllImport(SwScale, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sws_getContext(int srcW, int srcH, AVEnums.PixelFormat srcFormat, int dstW, int dstH, AVEnums.PixelFormat dstFormat, int flags, IntPtr srcFilter, IntPtr dstFilter, IntPtr param);

		/// <summary>
		/// srcSlice and srcStride point at the source frame's plane pointer and linesize arrays;
		/// the context fixes sizes and formats.
		/// </summary>
		[DllImport(SwScale, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sws_scale(IntPtr context, IntPtr srcSlice, IntPtr srcStride, int srcSliceY, int srcSliceH, IntPtr dst, IntPtr dstStride);

		[DllImport(SwScale, CallingConvention = CallingConvention.Cdecl)]
		public static extern void sws_freeContext(IntPtr swsContext);
	}
}
