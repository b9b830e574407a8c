/*
 * Stand-in for FFmpeg 0.6's avformat-52, avcodec-52, avutil-50 and swscale-0 DLLs, which can't be
 * had here. It exports the calls that AVLibInterop declares, with FFmpeg 0.6's arguments and
 * results, on memory laid out as the C# mirrors in src/Data (64-bit), and hands the real work on
 * to Debian's FFmpeg: libavformat, libavcodec, libswresample. av_free and the sws_ calls take 0.6's
 * arguments unchanged and are Debian's own, found through this library's dependencies.
 */
#define av_read_frame debian_av_read_frame
#define av_seek_frame debian_av_seek_frame
#define avformat_alloc_context debian_avformat_alloc_context
#define avcodec_find_decoder debian_avcodec_find_decoder
#define avcodec_close debian_avcodec_close
#define avcodec_flush_buffers debian_avcodec_flush_buffers
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libavutil/avstring.h>
#include <libavutil/imgutils.h>
#include <libswresample/swresample.h>
#undef av_read_frame
#undef av_seek_frame
#undef avformat_alloc_context
#undef avcodec_find_decoder
#undef avcodec_close
#undef avcodec_flush_buffers
#include <dlfcn.h>
#include <string.h>

#define MAX_STREAMS 20

typedef struct Packet06 {
    int64_t pts, dts;
    uint8_t *data;
    int size, stream_index, flags, duration;
    void *destruct;
    AVPacket *priv; /* Debian's packet, which owns data; it travels with the struct's bytes */
    int64_t pos, convergence_duration;
} Packet06;

typedef struct CodecContext06 {
    AVRational time_base;
    int width, height, pix_fmt, sample_rate, channels, codec_type, codec_id, request_channels;
    /* the stand-in's own state, after the members that the C# mirror holds */
    AVStream *st;
    AVCodecContext *dec;
    SwrContext *swr;
    AVFrame *frame;
    AVPacket *pkt;
} CodecContext06;

typedef struct Codec06 {
    const AVRational *supported_framerates;
    const int *supported_samplerates;
    const AVCodec *codec;
    struct Codec06 *next;
} Codec06;

typedef struct Frame06 {
    uint8_t *data[4];
    int linesize[4];
} Frame06;

typedef struct Stream06 {
    int index, id;
    CodecContext06 *codec;
    AVRational r_frame_rate;
    void *priv_data;
    int64_t first_dts;
    struct { int64_t val, num, den; } pts;
    AVRational time_base;
    int pts_wrap_bits, stream_copy, discard;
    float quality;
    int64_t start_time, duration;
    char language[4];
    int need_parsing;
    void *parser;
    int64_t cur_dts;
    int last_IP_duration;
    int64_t last_IP_pts;
    void *index_entries;
    int nb_index_entries;
    unsigned int index_entries_allocated_size;
    int64_t nb_frames, unused[5];
    char *filename;
    int disposition;
    struct { char *filename; unsigned char *buf; int buf_size; } probe_data;
    int64_t pts_buffer[17];
    AVRational sample_aspect_ratio;
    void *metadata;
    uint8_t *cur_ptr;
    int cur_len;
    Packet06 cur_pkt;
    int64_t reference_dts;
    int probe_packets;
    void *last_in_packet_buffer;
    AVRational avg_frame_rate;
    int codec_info_nb_frames;
    void *info;
} Stream06;

typedef struct FormatContext06 {
    void *av_class, *iformat, *oformat;
    AVFormatContext *priv_data; /* Debian's context */
    void *pb;
    unsigned int nb_streams;
    Stream06 *streams[MAX_STREAMS];
    char filename[1024];
    int64_t timestamp;
    char title[512], author[512], copyright[512], comment[512], album[512];
    int year, track;
    char genre[32];
    int ctx_flags;
    void *packet_buffer;
    int64_t start_time, duration, file_size;
    int bit_rate;
    void *cur_st;
    uint8_t *cur_ptr_deprecated;
    int cur_len_deprecated;
    Packet06 cur_pkt_deprecated;
    int64_t data_offset;
    int index_built, mux_rate;
    unsigned int packet_size;
    int preload, max_delay, loop_output, flags, loop_input;
    unsigned int probesize;
    int max_analyze_duration;
    uint8_t *key;
    int keylen;
    unsigned int nb_programs;
    void *programs;
    int video_codec_id, audio_codec_id, subtitle_codec_id;
    unsigned int max_index_size, max_picture_buffer, nb_chapters;
    void *chapters;
    int debug;
    void *raw_packet_buffer, *raw_packet_buffer_end, *packet_buffer_end, *metadata;
    int raw_packet_buffer_remaining_size;
    int64_t start_time_realtime;
} FormatContext06;

/* Debian's functions of the names this library exports, looked up in Debian's own libraries. */
static int (*debian_read_frame)(AVFormatContext *, AVPacket *);
static int (*debian_seek_frame)(AVFormatContext *, int, int64_t, int);
static const AVCodec *(*debian_find_decoder)(enum AVCodecID);
static void (*debian_flush_buffers)(AVCodecContext *);

__attribute__((constructor)) static void find_debian_functions(void)
{
    void *format = dlopen("libavformat.so." AV_STRINGIFY(LIBAVFORMAT_VERSION_MAJOR), RTLD_NOW);
    void *codec = dlopen("libavcodec.so." AV_STRINGIFY(LIBAVCODEC_VERSION_MAJOR), RTLD_NOW);
    debian_read_frame = dlsym(format, "av_read_frame");
    debian_seek_frame = dlsym(format, "av_seek_frame");
    debian_find_decoder = dlsym(codec, "avcodec_find_decoder");
    debian_flush_buffers = dlsym(codec, "avcodec_flush_buffers");
}

void av_register_all(void)
{
    /* Debian's FFmpeg registers its formats and codecs itself. */
}

FormatContext06 *avformat_alloc_context(void)
{
    return av_mallocz(sizeof(FormatContext06));
}

int av_open_input_file(FormatContext06 **ic_ptr, const char *filename, void *fmt, int buf_size, void *ap)
{
    if (!*ic_ptr && !(*ic_ptr = avformat_alloc_context()))
        return AVERROR(ENOMEM);
    av_strlcpy((*ic_ptr)->filename, filename, sizeof((*ic_ptr)->filename));
    return avformat_open_input(&(*ic_ptr)->priv_data, filename, NULL, NULL);
}

int av_find_stream_info(FormatContext06 *ic)
{
    AVFormatContext *s = ic->priv_data;
    int ret = avformat_find_stream_info(s, NULL);
    if (ret < 0)
        return ret;
    ic->nb_streams = FFMIN(s->nb_streams, MAX_STREAMS);
    for (unsigned int i = 0; i < ic->nb_streams; i++) {
        AVStream *st = s->streams[i];
        Stream06 *st06 = ic->streams[i] = av_mallocz(sizeof(Stream06));
        CodecContext06 *c = av_mallocz(sizeof(CodecContext06));
        if (!st06 || !c)
            return AVERROR(ENOMEM);
        st06->index = st->index;
        st06->id = st->id;
        st06->codec = c;
        st06->time_base = st->time_base;
        st06->r_frame_rate = st->r_frame_rate;
        st06->start_time = st->start_time;
        st06->duration = st->duration;
        st06->nb_frames = st->nb_frames;
        c->st = st;
        c->codec_type = st->codecpar->codec_type;
        c->codec_id = st->codecpar->codec_id;
        if (c->codec_type == AVMEDIA_TYPE_VIDEO) {
            c->width = st->codecpar->width;
            c->height = st->codecpar->height;
            c->pix_fmt = st->codecpar->format;
            c->time_base = av_inv_q(st->r_frame_rate);
        } else if (c->codec_type == AVMEDIA_TYPE_AUDIO) {
            c->sample_rate = st->codecpar->sample_rate;
            c->channels = st->codecpar->ch_layout.nb_channels;
            c->time_base = (AVRational){1, c->sample_rate};
        }
    }
    ic->start_time = s->start_time;
    ic->duration = s->duration;
    ic->bit_rate = (int)s->bit_rate;
    return ret;
}

int av_read_frame(FormatContext06 *s, Packet06 *pkt)
{
    AVPacket *p = av_packet_alloc();
    int ret = p ? debian_read_frame(s->priv_data, p) : AVERROR(ENOMEM);
    if (ret < 0) {
        av_packet_free(&p);
        return ret;
    }
    *pkt = (Packet06){p->pts, p->dts, p->data, p->size, p->stream_index, p->flags, (int)p->duration, NULL, p, p->pos, 0};
    return 0;
}

int av_dup_packet(Packet06 *pkt)
{
    AVPacket *own;
    if (pkt->priv)
        return 0;
    own = av_packet_alloc();
    if (!own || av_new_packet(own, pkt->size) < 0) {
        av_packet_free(&own);
        return AVERROR(ENOMEM);
    }
    memcpy(own->data, pkt->data, pkt->size);
    pkt->data = own->data;
    pkt->priv = own;
    return 0;
}

void av_free_packet(Packet06 *pkt)
{
    av_packet_free(&pkt->priv);
    pkt->data = NULL;
    pkt->size = 0;
}

int av_seek_frame(FormatContext06 *s, int stream_index, int64_t timestamp, int flags)
{
    return debian_seek_frame(s->priv_data, stream_index, timestamp, flags);
}

void av_close_input_file(FormatContext06 *s)
{
    for (unsigned int i = 0; i < s->nb_streams; i++) {
        av_free(s->streams[i]->codec);
        av_free(s->streams[i]);
    }
    avformat_close_input(&s->priv_data);
    av_free(s);
}

/* One per decoder, kept for the process as FFmpeg 0.6 kept its codecs. */
static Codec06 *codecs;

Codec06 *avcodec_find_decoder(enum AVCodecID id)
{
    const AVCodec *codec = debian_find_decoder(id);
    Codec06 *c;
    if (!codec)
        return NULL;
    for (c = codecs; c; c = c->next)
        if (c->codec == codec)
            return c;
    if (!(c = av_mallocz(sizeof(Codec06))))
        return NULL;
    *c = (Codec06){codec->supported_framerates, codec->supported_samplerates, codec, codecs};
    return codecs = c;
}

int avcodec_open(CodecContext06 *c, Codec06 *codec)
{
    int ret;
    if (!(c->dec = avcodec_alloc_context3(codec->codec)) || !(c->frame = av_frame_alloc()) || !(c->pkt = av_packet_alloc()))
        return AVERROR(ENOMEM);
    avcodec_parameters_to_context(c->dec, c->st->codecpar);
    c->dec->pkt_timebase = c->st->time_base;
    c->dec->thread_count = 1;
    if ((ret = avcodec_open2(c->dec, codec->codec, NULL)) < 0)
        return ret;
    if (c->codec_type == AVMEDIA_TYPE_AUDIO && c->request_channels > 0 && c->request_channels < c->channels)
        c->channels = c->request_channels;
    return 0;
}

int avcodec_close(CodecContext06 *c)
{
    avcodec_free_context(&c->dec);
    swr_free(&c->swr);
    av_frame_free(&c->frame);
    av_packet_free(&c->pkt);
    return 0;
}

void avcodec_flush_buffers(CodecContext06 *c)
{
    debian_flush_buffers(c->dec);
}

Frame06 *avcodec_alloc_frame(void)
{
    return av_mallocz(sizeof(Frame06));
}

/* Sends the packet's bytes to the decoder, which copies them. */
static int send_packet(CodecContext06 *c, const Packet06 *pkt)
{
    c->pkt->data = pkt->data;
    c->pkt->size = pkt->size;
    c->pkt->pts = pkt->pts;
    c->pkt->dts = pkt->dts;
    c->pkt->flags = pkt->flags;
    c->pkt->duration = pkt->duration;
    return avcodec_send_packet(c->dec, c->pkt);
}

/* Audio comes out as interleaved signed 16-bit at the stream's rate, in c->channels channels. */
int avcodec_decode_audio3(CodecContext06 *c, int16_t *samples, int *frame_size_ptr, const Packet06 *avpkt)
{
    int capacity = *frame_size_ptr, frame_bytes = 2 * c->channels, ret;
    *frame_size_ptr = 0;
    if ((ret = send_packet(c, avpkt)) < 0)
        return ret;
    while (avcodec_receive_frame(c->dec, c->frame) == 0) {
        uint8_t *out = (uint8_t *)samples + *frame_size_ptr;
        if (!c->swr) {
            AVChannelLayout layout;
            av_channel_layout_default(&layout, c->channels);
            ret = swr_alloc_set_opts2(&c->swr, &layout, AV_SAMPLE_FMT_S16, c->frame->sample_rate,
                                      &c->frame->ch_layout, c->frame->format, c->frame->sample_rate, 0, NULL);
            if (ret < 0 || (ret = swr_init(c->swr)) < 0)
                return ret;
        }
        ret = swr_convert(c->swr, &out, (capacity - *frame_size_ptr) / frame_bytes,
                          (const uint8_t **)c->frame->extended_data, c->frame->nb_samples);
        if (ret < 0)
            return ret;
        *frame_size_ptr += ret * frame_bytes;
    }
    return avpkt->size;
}

/* At most one picture a call; it stays valid until the next call. */
int avcodec_decode_video2(CodecContext06 *c, Frame06 *picture, int *got_picture_ptr, const Packet06 *avpkt)
{
    int ret = send_packet(c, avpkt);
    *got_picture_ptr = avcodec_receive_frame(c->dec, c->frame) == 0;
    /* The decoder still held a picture: now that it is out, the packet goes in. */
    if (ret == AVERROR(EAGAIN))
        ret = send_packet(c, avpkt);
    if (*got_picture_ptr) {
        memcpy(picture->data, c->frame->data, sizeof(picture->data));
        memcpy(picture->linesize, c->frame->linesize, sizeof(picture->linesize));
        c->width = c->frame->width;
        c->height = c->frame->height;
        c->pix_fmt = c->frame->format;
    }
    return ret < 0 ? ret : avpkt->size;
}

/* Packed pictures, rows not aligned. */
int avpicture_get_size(enum AVPixelFormat pix_fmt, int width, int height)
{
    return av_image_get_buffer_size(pix_fmt, width, height, 1);
}

int avpicture_fill(Frame06 *picture, const uint8_t *ptr, enum AVPixelFormat pix_fmt, int width, int height)
{
    return av_image_fill_arrays(picture->data, picture->linesize, ptr, pix_fmt, width, height, 1);
}
