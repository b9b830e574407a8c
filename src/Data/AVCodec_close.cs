/*
 * Callback signature taking a codec context by reference and returning an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodec_close(ref AVCodecContext param0);
}
