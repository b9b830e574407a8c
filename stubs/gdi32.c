/*
 * Stand-in for the gdi32.dll calls that DibSectionWrapper makes, which don't exist on Linux. A
 * renderer is not rebuilt: memory DCs hold 24-bit DIB sections, and the screen is the BMP file
 * named by the environment variable GDI32_STUB_FILE, to which BitBlt writes the rectangle it
 * copies (nothing is written when it is unset). A handle that this stand-in never made, or has
 * already deleted, is refused and touches nothing.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SRCCOPY 0x00CC0020

typedef struct BITMAPINFOHEADER {
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* A memory DC or a DIB section; its address is its handle. */
typedef struct Object {
    int is_dc;
    struct Object *next;
    struct Object *selected; /* DC: the section selected into it */
    int stretch_mode;        /* DC */
    int width, height, stride; /* section: bottom-up rows of stride bytes */
    uint8_t *bits;
} Object;

static Object *objects;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Object *find(void *handle, int is_dc)
{
    Object *o;
    pthread_mutex_lock(&lock);
    for (o = objects; o && (o != handle || o->is_dc != is_dc); o = o->next)
        ;
    pthread_mutex_unlock(&lock);
    return o;
}

static Object *add(Object *o)
{
    pthread_mutex_lock(&lock);
    o->next = objects;
    objects = o;
    pthread_mutex_unlock(&lock);
    return o;
}

/* Unlinks the object if it is one of ours, leaving no DC selecting it; NULL when it is not. */
static Object *take(void *handle, int is_dc)
{
    Object *o, **link;
    pthread_mutex_lock(&lock);
    for (link = &objects; *link && (*link != handle || (*link)->is_dc != is_dc); link = &(*link)->next)
        ;
    if ((o = *link))
        *link = o->next;
    for (Object *dc = objects; o && dc; dc = dc->next)
        if (dc->selected == o)
            dc->selected = NULL;
    pthread_mutex_unlock(&lock);
    return o;
}

void *CreateCompatibleDC(void *hdc)
{
    Object *dc = calloc(1, sizeof(Object));
    dc->is_dc = 1;
    dc->stretch_mode = 1;
    return add(dc);
}

int SetStretchBltMode(void *hdc, int mode)
{
    Object *dc = find(hdc, 1);
    int previous = dc ? dc->stretch_mode : 0;
    if (dc)
        dc->stretch_mode = mode;
    return previous;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *info, unsigned int usage, void **bits, void *section, unsigned int offset)
{
    Object *o;
    if (info->biBitCount != 24 || info->biWidth <= 0 || info->biHeight <= 0)
        return NULL;
    o = calloc(1, sizeof(Object));
    o->width = info->biWidth;
    o->height = info->biHeight;
    o->stride = (o->width * 3 + 3) & ~3;
    o->bits = calloc(o->height, o->stride);
    *bits = o->bits;
    return add(o);
}

void *SelectObject(void *hdc, void *handle)
{
    Object *dc = find(hdc, 1), *section = find(handle, 0), *previous;
    if (!dc || !section)
        return NULL;
    previous = dc->selected;
    dc->selected = section;
    return previous;
}

int DeleteObject(void *handle)
{
    Object *o = take(handle, 0);
    if (!o)
        return 0;
    free(o->bits);
    free(o);
    return 1;
}

int DeleteDC(void *hdc)
{
    Object *dc = take(hdc, 1);
    free(dc);
    return dc != NULL;
}

/* Copies the rectangle of the section selected into hdcSrc to the screen, the BMP file. */
int BitBlt(void *hdc, int x, int y, int cx, int cy, void *hdcSrc, int x1, int y1, uint32_t rop)
{
    const char *name = getenv("GDI32_STUB_FILE");
    Object *dc = find(hdcSrc, 1), *s = dc ? dc->selected : NULL;
    FILE *file;
    if (!s || rop != SRCCOPY || x1 < 0 || y1 < 0 || x1 + cx > s->width || y1 + cy > s->height || cx <= 0 || cy <= 0)
        return 0;
    if (!name)
        return 1;
    if (!(file = fopen(name, "wb")))
        return 0;
    int stride = (cx * 3 + 3) & ~3;
    struct __attribute__((packed)) {
        char magic[2]; uint32_t size, reserved, offset; BITMAPINFOHEADER info;
    } header = {"BM", 54 + stride * cy, 0, 54, {40, cx, cy, 1, 24, 0, stride * cy, 0, 0, 0, 0}};
    uint8_t *row = calloc(1, stride);
    fwrite(&header, sizeof(header), 1, file);
    /* Both are bottom-up: the rectangle's lowest row is the section's row y1 + cy - 1 from the top. */
    for (int r = 0; r < cy; r++) {
        memcpy(row, s->bits + (size_t)(s->height - y1 - cy + r) * s->stride + x1 * 3, cx * 3);
        fwrite(row, 1, stride, file);
    }
    free(row);
    fclose(file);
    return 1;
}
