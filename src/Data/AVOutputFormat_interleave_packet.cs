/*
 * Interleave callback signature; @out and @in escape C# keywords, and flush is passed as an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVOutputFormat_interleave_packet(ref AVFormatContext param0, ref AVPacket @out, ref AVPacket @in, int flush);
}
