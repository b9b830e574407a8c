/*
 * A count plus a raw pointer to native elements, which must be marshaled separately.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public struct AVMetadata
    {
        public int count;
        public IntPtr elems;
    }
}
