/*
 * Seek callback signature with a stream index, a minimum timestamp, a target timestamp and a
 * maximum timestamp.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_seek2(ref AVFormatContext s, int stream_index, long min_ts, long ts, long max_ts, int flags);
}
