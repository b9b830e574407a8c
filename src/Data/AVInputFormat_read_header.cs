/*
 * Header callback signature taking a format context and format parameters, both by reference.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_header(ref AVFormatContext param0, ref AVFormatParameters ap);
}
