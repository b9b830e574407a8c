/*
 * Timestamp callback signature; pos is passed by ref so the callee can update the position it
 * reports.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate long AVInputFormat_read_timestamp(ref AVFormatContext s, int stream_index, ref long pos, long pos_limit);
}
