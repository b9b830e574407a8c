/*
 * Callback signature taking a codec context, a byte buffer passed by ref to its first byte, and
 * the buffer length.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodecParser_split(ref AVCodecContext avctx, ref byte buf, int buf_size);
}
