/*
 * Pause callback signature taking a format context by reference and returning an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_pause(ref AVFormatContext param0);
}
