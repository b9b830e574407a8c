/*
 * Callback signature that receives a parser context by reference and returns nothing.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate void AVCodecParser_parser_close(ref AVCodecParserContext s);
}
