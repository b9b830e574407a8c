/*
 * Callback signature taking a codec context by reference and returning an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodec_init(ref AVCodecContext param0);
}
