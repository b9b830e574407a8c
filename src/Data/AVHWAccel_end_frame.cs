/*
 * Callback signature taking a codec context by reference and returning an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVHWAccel_end_frame(ref AVCodecContext avctx);
}
