/*
 * Frame-start callback signature with a codec context, bytes passed by ref to their first byte,
 * and an unsigned length.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVHWAccel_start_frame(ref AVCodecContext avctx, ref byte buf, uint buf_size);
}
