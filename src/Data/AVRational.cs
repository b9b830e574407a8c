/*
 * A fraction stored as num over den; for example, num 1 and den 25 give 0.04.
 */
namespace MediaLibrary.AVLib.Data
{
    public struct AVRational
    {
        public int num;
        public int den;
    }
}
