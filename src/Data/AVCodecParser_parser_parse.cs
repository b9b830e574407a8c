/*
 * Parser callback signature; the ref parameters let native code write back an output pointer and
 * its size.
 */
using System;

namespace MediaLibrary.AVLib.Data
{
    public delegate int AVCodecParser_parser_parse(ref AVCodecParserContext s, ref AVCodecContext avctx, ref IntPtr poutbuf, ref int poutbuf_size, ref byte buf, int buf_size);
}
