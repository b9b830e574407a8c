/*
 * Trailer-writing callback signature taking a format context by reference and returning an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVOutputFormat_write_trailer(ref AVFormatContext param0);
}
