/*
 * Takes a running checksum and bytes with an unsigned length, and returns an unsigned checksum.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate uint _update_checksum(uint checksum, ref byte buf, uint size);
}
