/*
 * Stand-in for winmm.dll's waveOut calls, which don't exist on Linux. A sound device is not
 * rebuilt: a device thread "plays" each written block in order at the format's byte rate, by
 * appending its samples, scaled by the volume, to the WAV file named by the environment variable
 * WAVEOUT_STUB_FILE (none is written when it is unset), then marks the block done and calls the
 * CALLBACK_FUNCTION with WOM_DONE from that thread, as the driver does.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define CALLBACK_FUNCTION 0x30000
#define WOM_DONE 0x3BD
#define WAVERR_STILLPLAYING 33

typedef struct __attribute__((packed)) WAVEFORMATEX {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    void *dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    void *reserved;
} WAVEHDR;

typedef void (*WaveCallback)(void *hWaveOut, int message, intptr_t instance, intptr_t param1, intptr_t param2);

typedef struct Device {
    WAVEFORMATEX format;
    WaveCallback callback;
    intptr_t instance;
    uint32_t volume;
    FILE *file;
    uint32_t data_bytes;
    WAVEHDR *first, *last; /* the queue of written blocks, linked through lpNext */
    int closing;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
} Device;

static void write_wav_header(Device *d)
{
    struct __attribute__((packed)) {
        char riff[4]; uint32_t riff_size; char wave[4], fmt[4]; uint32_t fmt_size;
        WAVEFORMATEX format; char data[4]; uint32_t data_size;
    } header = {"RIFF", 38 + d->data_bytes, "WAVE", "fmt ", 18, d->format, "data", d->data_bytes};
    header.format.cbSize = 0;
    rewind(d->file);
    fwrite(&header, sizeof(header), 1, d->file);
    fseek(d->file, 0, SEEK_END);
}

/* Appends the block to the file, 16-bit samples scaled by the volume (low word left, high word
   right); other sample sizes are written as they are. */
static void play(Device *d, WAVEHDR *h)
{
    if (d->file) {
        int16_t *samples = malloc(h->dwBufferLength);
        memcpy(samples, h->lpData, h->dwBufferLength);
        for (uint32_t i = 0; d->format.wBitsPerSample == 16 && i < h->dwBufferLength / 2; i++) {
            uint32_t volume = i % d->format.nChannels % 2 ? d->volume >> 16 : d->volume & 0xFFFF;
            samples[i] = samples[i] * (int32_t)volume / 0xFFFF;
        }
        fwrite(samples, 1, h->dwBufferLength, d->file);
        d->data_bytes += h->dwBufferLength;
        free(samples);
    }
    usleep((useconds_t)(h->dwBufferLength * 1000000ULL / d->format.nAvgBytesPerSec));
}

static void *device_thread(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    for (;;) {
        WAVEHDR *h = d->first;
        if (!h) {
            if (d->closing)
                break;
            pthread_cond_wait(&d->wake, &d->lock);
            continue;
        }
        pthread_mutex_unlock(&d->lock);
        play(d, h);
        pthread_mutex_lock(&d->lock);
        if (!(d->first = h->lpNext))
            d->last = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        pthread_mutex_unlock(&d->lock);
        if (d->callback)
            d->callback(d, WOM_DONE, d->instance, (intptr_t)h, 0);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(Device **phwo, unsigned int device, const WAVEFORMATEX *format, WaveCallback callback, int instance, int flags)
{
    const char *name = getenv("WAVEOUT_STUB_FILE");
    Device *d = calloc(1, sizeof(Device));
    d->format = *format;
    d->callback = (flags & CALLBACK_FUNCTION) == CALLBACK_FUNCTION ? callback : NULL;
    d->instance = instance;
    d->volume = 0xFFFFFFFF;
    if (name && (d->file = fopen(name, "wb")))
        write_wav_header(d);
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    pthread_create(&d->thread, NULL, device_thread, d);
    *phwo = d;
    return 0;
}

/* Plays what is still queued, ends the device thread and completes the WAV header. */
int waveOutClose(Device *d)
{
    pthread_mutex_lock(&d->lock);
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->file) {
        write_wav_header(d);
        fclose(d->file);
    }
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, unsigned int size)
{
    h->dwFlags |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, unsigned int size)
{
    if (h->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(Device *d, WAVEHDR *h, unsigned int size)
{
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->last)
        d->last->lpNext = h;
    else
        d->first = h;
    d->last = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutSetVolume(Device *d, uint32_t volume)
{
    d->volume = volume;
    return 0;
}
