/* Stand-in for msvfw32.dll (Video for Windows): the decompressor calls the library makes, with one
   codec, UYVY (U Y0 V Y1, top-down, Y 16-235, U and V 16-240, BT.601) to 32-bit RGB. */
#include <stdlib.h>
#include <stdint.h>
#include "stubs.h"

#define ICERR_OK 0
#define ICERR_BADFORMAT (-2)
#define ICERR_UNSUPPORTED (-1)
#define ICM_DECOMPRESS_BEGIN (0x4000 + 12)
#define ICM_DECOMPRESS_END (0x4000 + 14)

typedef struct { int open; } DECOMPRESSOR;

static int can_decompress(const BITMAPINFOHEADER *in, const BITMAPINFOHEADER *out)
{
    if (in == NULL || in->biCompression != FCC('U', 'Y', 'V', 'Y'))
        return 0;
    return out == NULL || (out->biCompression == 0 && out->biBitCount == 32 &&
                           out->biWidth == in->biWidth && abs(out->biHeight) == abs(in->biHeight));
}

void *ICLocate(DWORD type, DWORD handler, BITMAPINFOHEADER *in, BITMAPINFOHEADER *out, uint16_t mode)
{
    (void)handler;
    if (type != FCC('v', 'i', 'd', 'c') || mode != 2 || !can_decompress(in, out))
        return NULL;
    return calloc(1, sizeof(DECOMPRESSOR));
}

intptr_t ICSendMessage(void *hic, unsigned msg, void *dw1, void *dw2)
{
    switch (msg) {
    case ICM_DECOMPRESS_BEGIN:
        return can_decompress(dw1, dw2) ? ICERR_OK : ICERR_BADFORMAT;
    case ICM_DECOMPRESS_END:
        return ICERR_OK;
    default:
        return ICERR_UNSUPPORTED;
    }
    (void)hic;
}

static uint8_t clamp(double v) { return v < 0 ? 0 : v > 255 ? 255 : (uint8_t)(v + 0.5); }

DWORD ICDecompress(void *hic, DWORD flags, BITMAPINFOHEADER *in, void *data, BITMAPINFOHEADER *out, void *bits)
{
    (void)hic; (void)flags;
    if (!can_decompress(in, out))
        return (DWORD)ICERR_BADFORMAT;
    int w = in->biWidth, h = abs(in->biHeight), stride = (w + 1) / 2 * 4;
    for (int y = 0; y < h; y++) {
        const uint8_t *src = (const uint8_t *)data + stride * y;
        uint8_t *dst = (uint8_t *)bits + (size_t)w * 4 * (out->biHeight > 0 ? h - 1 - y : y);
        for (int x = 0; x < w; x++, dst += 4) {
            const uint8_t *pair = src + (x / 2) * 4;
            double luma = (pair[1 + (x & 1) * 2] - 16) * 255.0 / 219;
            double cb = (pair[0] - 128) * 255.0 / 224, cr = (pair[2] - 128) * 255.0 / 224;
            dst[0] = clamp(luma + 1.772 * cb);
            dst[1] = clamp(luma - 0.344 * cb - 0.714 * cr);
            dst[2] = clamp(luma + 1.402 * cr);
            dst[3] = 0;
        }
    }
    return ICERR_OK;
}

intptr_t ICClose(void *hic)
{
    free(hic);
    return ICERR_OK;
}
