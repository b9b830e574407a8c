using System;

namespace MediaLibrary.Helpers
{
    /// <summary>
    /// Extension methods used when copying frames between native and managed memory.
    /// </summary>
    public static class ExtensionMethods
    {
        public static IntPtr OffsetOf(this IntPtr ptr, int offset)
        {
            return MarshalHelper.OffsetOf(ptr, offset);
        }

        public static void ResetArray(this byte[] array)
        {
            Array.Clear(array, 0, array.Length);
        }
    }
}
