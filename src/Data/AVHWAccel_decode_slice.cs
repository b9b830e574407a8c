/*
 * Slice callback signature: codec context, bytes passed by ref to their first byte, and an
 * unsigned length.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVHWAccel_decode_slice(ref AVCodecContext avctx, ref byte buf, uint buf_size);
}
