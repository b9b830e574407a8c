/*
 * Callback signature taking a format context and format parameters, both by reference.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVOutputFormat_set_parameters(ref AVFormatContext param0, ref AVFormatParameters param1);
}
