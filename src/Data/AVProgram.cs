/*
 * Mirrors a native program record. It holds ANSI string names and a discard setting. Its stream
 * indexes and metadata are raw pointers that need explicit marshaling to read.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaLibrary.AVLib.Data
{
    public struct AVProgram
    {
        public int id;
        [MarshalAs(UnmanagedType.LPStr)]
        public String provider_name;
        [MarshalAs(UnmanagedType.LPStr)]
        public String name;
        public int flags;
        public AVEnums.AVDiscard discard;
        public IntPtr stream_index;
        public uint nb_stream_indexes;
        public IntPtr metadata;
    }
}
