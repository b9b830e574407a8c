namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// Native AVCodecParserContext; no field of it is read, so it is passed around opaquely.
    /// </summary>
    public struct AVCodecParserContext
    {
    }
}
