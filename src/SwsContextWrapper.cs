/*
 * Converts the picture in a caller-owned decoded AVFrame into a BGR24 picture of a requested size
 * using libswscale. On its first call, Scale builds the conversion context, an output frame and
 * its buffer, and it rebuilds them whenever the requested size changes. The sws_scale arguments
 * are computed once per allocation and reused. The caller decodes into the frame, calls Scale,
 * then reads the converted picture through RgbFramePtr, and calls FreeContext to release the
 * native resources.
 */
using System;
using System.Runtime.InteropServices;
using MediaLibrary.AVLib.Data;
using MediaLibrary.AVLib.Exceptions;
using MediaLibrary.Helpers;

namespace MediaLibrary.AVLib
{
    public class SwsContextWrapper
    {
        /// <summary>
        /// The frame's address is fixed, but its contents are read on every Scale call, so it must
        /// hold the current decoded picture.
        /// </summary>
        private readonly IntPtr _framePtr;
        private bool _isContextAllocated;
        private int _width;
        private int _height;

        private IntPtr _swsContextPtr;
        private readonly IntPtr _videoCodecContextPtr;
        private IntPtr _rgbFramePtr;
        private IntPtr _rgbFrameBufferPtr;
        /// <summary>
        /// Holds the plane and stride array addresses and slice bounds, set in AllocateContext.
        /// </summary>
        private readonly SwsScaleCachedArguments _swsScaleCachedArguments;
        public IntPtr RgbFramePtr
        {
            get { return _rgbFramePtr; }
        }

        public int Width
        {
            get { return _width; }
        }

        public int Height
        {
            get { return _height; }
        }
        public bool IsContextAllocated
        {
            get { return _isContextAllocated; }
        }
        public SwsContextWrapper(IntPtr framePtr, IntPtr videoCodecContextPtr)
        {
            _framePtr = framePtr;
            _videoCodecContextPtr = videoCodecContextPtr;
            _swsScaleCachedArguments = new SwsScaleCachedArguments();
        }
        /// <summary>
        /// Example: Scale(640, 480) twice reuses one context; a following Scale(320, 240) frees it
        /// and builds a new one.
        /// </summary>
        public void Scale(int width, int height)
        {
            if (!_isContextAllocated)
                AllocateContext(width, height);
            else
                if (_width != width ||_height != height)
                {
                    FreeContext();
                    AllocateContext(width, height);
                }
            int heightSacled = AVLibInterop.sws_scale(
                _swsContextPtr,
                _swsScaleCachedArguments.SrcSlice,
                _swsScaleCachedArguments.SrcStride,
                _swsScaleCachedArguments.SrcSliceY,
                _swsScaleCachedArguments.SrcSliceH,
                _swsScaleCachedArguments.Dst,
                _swsScaleCachedArguments.DstStride);
            // sws_scale returns the output height, and a negative value means failure.
            if (heightSacled < 0)
                throw new Exception("sws_scale failure");
        }
        private void AllocateContext(int width, int height)
        {
            if (_isContextAllocated)
                throw new AVLibException("Context is already allocated.");
            // The source width, height and pixel format are read only here, when the context is
            // built.
            AVCodecContext videoCodecContext =
                MarshalHelper.PtrToAVCodecContext(_videoCodecContextPtr);
            _rgbFramePtr = AVLibInterop.avcodec_alloc_frame();
            if (_rgbFramePtr == IntPtr.Zero)
                throw new AVLibException("Can't allocate frame");
            // At three bytes per pixel, 320 by 240 needs 230400 bytes.
            int bytes = AVLibInterop.avpicture_get_size(
                AVEnums.PixelFormat.PIX_FMT_RGB24,
                width,
                height);
            _rgbFrameBufferPtr = Marshal.AllocHGlobal(bytes);
            if (_rgbFrameBufferPtr == IntPtr.Zero)
                throw new AVLibException("Can't allocate memory");
            // Points the output frame's data and linesize at the new buffer, so RgbFramePtr
            // describes that memory.
            AVLibInterop.avpicture_fill(
                _rgbFramePtr,
                _rgbFrameBufferPtr,
                AVEnums.PixelFormat.PIX_FMT_BGR24,
                width,
                height);
            _swsContextPtr = AVLibInterop.sws_getContext(
                videoCodecContext.width,
                videoCodecContext.height,
                videoCodecContext.pix_fmt,
                width,
                height,
                AVEnums.PixelFormat.PIX_FMT_BGR24,
                1,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
            // The addresses of the data and linesize arrays inside each AVFrame are what sws_scale
            // takes as its plane-pointer and stride arrays.
            _swsScaleCachedArguments.SrcSlice = MarshalHelper.OffsetOf(_framePtr, typeof(AVFrame), "data");
            _swsScaleCachedArguments.SrcStride = MarshalHelper.OffsetOf(_framePtr, typeof(AVFrame), "linesize");
            // The whole source picture is converted as one slice starting at row 0.
            _swsScaleCachedArguments.SrcSliceY = 0;
            _swsScaleCachedArguments.SrcSliceH = videoCodecContext.height;                        
            _swsScaleCachedArguments.Dst = MarshalHelper.OffsetOf(_rgbFramePtr, typeof(AVFrame), "data");
            _swsScaleCachedArguments.DstStride = MarshalHelper.OffsetOf(_rgbFramePtr, typeof(AVFrame), "linesize");            
            _width = width;
            _height = height;
            _isContextAllocated = true;
        }
        /// <summary>
        /// Throws if nothing is allocated, and releases the context, the output frame and its
        /// buffer.
        /// </summary>
        public void FreeContext()
        {
            if (!_isContextAllocated)
                throw new AVLibException("Context is not allocated.");
            if (_swsContextPtr != IntPtr.Zero)
                AVLibInterop.sws_freeContext(_swsContextPtr);
            if (_rgbFramePtr != IntPtr.Zero)
                AVLibInterop.av_free(_rgbFramePtr);
            if (_rgbFrameBufferPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(_rgbFrameBufferPtr); 
            _isContextAllocated = false;
        }
    }
}
