namespace MediaLibrary.Helpers
{
    /// <summary>
    /// Size calculations for fitting a picture onto a drawing surface.
    /// </summary>
    public class ResizeHelper
    {
        /// <summary>
        /// The largest size with the ratio of width to height that fits inside the surface.
        /// </summary>
        public static void GetAspectSize(int width, int height, int surfaceWidth, int surfaceHeight, out int scaledWidth, out int scaledHeight)
        {
            if (width * surfaceHeight > surfaceWidth * height)
            {
                scaledWidth = surfaceWidth;
                scaledHeight = height * surfaceWidth / width;
            }
            else
            {
                scaledWidth = width * surfaceHeight / height;
                scaledHeight = surfaceHeight;
            }
        }
    }
}
