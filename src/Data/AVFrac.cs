/*
 * Three 64-bit integers laid out sequentially to mirror a native fraction record.
 */
namespace MediaLibrary.AVLib.Data
{
    public struct AVFrac
    {
        public long val;
        public long num;
        public long den;
    }
}
