/*
 * Holds the source slice pointers, strides, slice row range, destination and destination strides
 * for sws_scale, so they can be worked out once and passed on every call while one conversion
 * context is used; the properties store whatever they are given without checks.
 */
using System;

namespace MediaLibrary.AVLib
{
    /// <summary>
    /// The sws_scale arguments that stay the same while the conversion context is kept.
    /// </summary>
    public class SwsScaleCachedArguments
    {
        /// <summary>
        /// Like the other pointer fields, refers to native memory that this class never frees.
        /// </summary>
        private IntPtr _srcSlice;
        private IntPtr _srcStride;
        private int _srcSliceY;
        private int _srcSliceH;
        private IntPtr _dst;
        private IntPtr _dstStride;

        public IntPtr SrcSlice
        {
            get { return _srcSlice; }
            set { _srcSlice = value; }
        }

        public IntPtr SrcStride
        {
            get { return _srcStride; }
            set { _srcStride = value; }
        }

        public int SrcSliceY
        {
            get { return _srcSliceY; }
            set { _srcSliceY = value; }
        }

        public int SrcSliceH
        {
            get { return _srcSliceH; }
            set { _srcSliceH = value; }
        }

        public IntPtr Dst
        {
            get { return _dst; }
            set { _dst = value; }
        }

        public IntPtr DstStride
        {
            get { return _dstStride; }
            set { _dstStride = value; }
        }
    }
}
