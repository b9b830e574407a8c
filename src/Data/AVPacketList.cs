/*
 * Holds a packet by value, followed by a raw pointer to the next list node.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public struct AVPacketList
    {
        public AVPacket pkt;
        public IntPtr next;
    }
}
