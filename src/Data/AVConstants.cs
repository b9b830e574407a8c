namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// FFmpeg constants that are values rather than enumerations.
    /// </summary>
    public static class AVConstants
    {
        /// <summary>
        /// AV_TIME_BASE as a fraction: timestamps of the format context are in microseconds.
        /// </summary>
        public static readonly AVRational AV_TIME_BASE_Q = new AVRational { num = 1, den = 1000000 };
    }
}
