/*
 * Packet-reading callback signature; the packet is passed by ref so the callee can fill it.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_packet(ref AVFormatContext param0, ref AVPacket pkt);
}
