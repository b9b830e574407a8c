/*
 * Packet-writing callback signature taking a format context and a packet, both by reference.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVOutputFormat_write_packet(ref AVFormatContext param0, ref AVPacket pkt);
}
