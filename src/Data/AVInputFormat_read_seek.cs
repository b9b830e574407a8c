/*
 * Seek callback signature: format context, stream index, 64-bit timestamp and flags.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_seek(ref AVFormatContext param0, int stream_index, long timestamp, int flags);
}
