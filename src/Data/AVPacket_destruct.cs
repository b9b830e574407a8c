/*
 * Destructor callback signature receiving a packet by reference, with no return value.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate void AVPacket_destruct(ref AVPacket param0);
}
