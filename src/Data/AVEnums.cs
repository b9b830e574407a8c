namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// FFmpeg enumerations with their native values; only the members the library names.
    /// </summary>
    public static class AVEnums
    {
        public enum AVMediaType
        {
            AVMEDIA_TYPE_VIDEO = 0,
            AVMEDIA_TYPE_AUDIO = 1
        }

        public enum PixelFormat
        {
            PIX_FMT_RGB24 = 2,
            PIX_FMT_BGR24 = 3
        }

        /// <summary>
        /// Passed through from the codec context to avcodec_find_decoder.
        /// </summary>
        public enum CodecID
        {
        }

        public enum AVDiscard
        {
        }

        public enum AVStreamParseType
        {
        }
    }
}
