namespace MediaLibrary.AVLib.Data
{
    /// <summary>
    /// Native AVFormatParameters; no field of it is read, so it is passed around opaquely.
    /// </summary>
    public struct AVFormatParameters
    {
    }
}
