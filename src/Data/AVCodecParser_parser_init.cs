/*
 * Callback signature that receives a parser context by reference and returns an int.
 */
namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodecParser_parser_init(ref AVCodecParserContext s);
}
