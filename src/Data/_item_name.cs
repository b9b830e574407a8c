/*
 * Callback signature that maps a context pointer to a raw pointer, which the caller must marshal.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate IntPtr _item_name(IntPtr ctx);
}
