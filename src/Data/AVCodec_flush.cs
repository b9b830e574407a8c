/*
 * Callback signature taking a codec context by reference, with no return value.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate void AVCodec_flush(ref AVCodecContext param0);
}
