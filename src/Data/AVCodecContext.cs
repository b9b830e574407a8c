namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// The members of the native codec context that the library reads or writes, in native order;
    /// the native side keeps this layout.
    /// </summary>
    public struct AVCodecContext
    {
        public AVRational time_base;
        public int width;
        public int height;
        public AVEnums.PixelFormat pix_fmt;
        public int sample_rate;
        public int channels;
        public AVEnums.AVMediaType codec_type;
        public AVEnums.CodecID codec_id;
        /// <summary>
        /// Set before the codec is opened to ask the decoder for fewer channels.
        /// </summary>
        public int request_channels;
    }
}
