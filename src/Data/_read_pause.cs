/*
 * Callback signature taking an opaque handle and an int pause flag.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int _read_pause(IntPtr opaque, int pause);
}
