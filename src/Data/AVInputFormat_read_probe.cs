/*
 * Probe callback signature that receives probe data by reference and returns an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVInputFormat_read_probe(ref AVProbeData param0);
}
