/* Stand-in for msacm32.dll (Audio Compression Manager): the stream calls the library makes,
   converting PCM to PCM of another rate (linear interpolation), channel count (1 or 2) and
   sample size (8 or 16 bits). */
#include <stdlib.h>
#include <stdint.h>
#include "stubs.h"

#define ACMERR_NOTPOSSIBLE 512
#define MMSYSERR_INVALPARAM 11
#define ACMSTREAMHEADER_STATUSF_DONE 0x00010000
#define ACMSTREAMHEADER_STATUSF_PREPARED 0x00020000

typedef struct {
    DWORD cbStruct, fdwStatus; uintptr_t dwUser;
    uint8_t *pbSrc; DWORD cbSrcLength, cbSrcLengthUsed; uintptr_t dwSrcUser;
    uint8_t *pbDst; DWORD cbDstLength, cbDstLengthUsed; uintptr_t dwDstUser;
    DWORD dwReservedDriver[sizeof(void *) == 8 ? 15 : 10];
} ACMSTREAMHEADER;

typedef struct { WAVEFORMATEX src, dst; } STREAM;

static int is_pcm(const WAVEFORMATEX *f)
{
    return f->wFormatTag == 1 && (f->nChannels == 1 || f->nChannels == 2) &&
           (f->wBitsPerSample == 8 || f->wBitsPerSample == 16) && f->nSamplesPerSec > 0 &&
           f->nBlockAlign == f->nChannels * f->wBitsPerSample / 8;
}

unsigned acmStreamOpen(STREAM **phas, void *had, WAVEFORMATEX *src, WAVEFORMATEX *dst, void *filter,
                       uintptr_t callback, uintptr_t instance, DWORD flags)
{
    (void)had; (void)filter; (void)callback; (void)instance; (void)flags;
    if (phas == NULL || src == NULL || dst == NULL)
        return MMSYSERR_INVALPARAM;
    if (!is_pcm(src) || !is_pcm(dst))
        return ACMERR_NOTPOSSIBLE;
    *phas = malloc(sizeof(STREAM));
    (*phas)->src = *src;
    (*phas)->dst = *dst;
    return 0;
}

static DWORD output_samples(const STREAM *s, DWORD input_samples)
{
    return (DWORD)((uint64_t)input_samples * s->dst.nSamplesPerSec / s->src.nSamplesPerSec);
}

unsigned acmStreamSize(STREAM *has, DWORD input, DWORD *output, DWORD flags)
{
    (void)flags;
    *output = (output_samples(has, input / has->src.nBlockAlign) + 1) * has->dst.nBlockAlign;
    return 0;
}

unsigned acmStreamPrepareHeader(STREAM *has, ACMSTREAMHEADER *ash, DWORD flags)
{
    (void)has; (void)flags;
    ash->fdwStatus |= ACMSTREAMHEADER_STATUSF_PREPARED;
    return 0;
}

unsigned acmStreamUnprepareHeader(STREAM *has, ACMSTREAMHEADER *ash, DWORD flags)
{
    (void)has; (void)flags;
    ash->fdwStatus &= ~ACMSTREAMHEADER_STATUSF_PREPARED;
    return 0;
}

/* One channel of one sample as a 16-bit value. */
static double sample_at(const WAVEFORMATEX *f, const uint8_t *data, DWORD index, int channel)
{
    if (channel >= f->nChannels)
        channel = f->nChannels - 1;
    const uint8_t *p = data + (size_t)index * f->nBlockAlign;
    if (f->wBitsPerSample == 8)
        return (p[channel] - 128) * 256.0;
    return ((const int16_t *)p)[channel];
}

unsigned acmStreamConvert(STREAM *has, ACMSTREAMHEADER *ash, DWORD flags)
{
    (void)flags;
    if (!(ash->fdwStatus & ACMSTREAMHEADER_STATUSF_PREPARED))
        return MMSYSERR_INVALPARAM;
    const WAVEFORMATEX *src = &has->src, *dst = &has->dst;
    DWORD in = ash->cbSrcLength / src->nBlockAlign, out = output_samples(has, in);
    if (out > ash->cbDstLength / dst->nBlockAlign)
        out = ash->cbDstLength / dst->nBlockAlign;
    for (DWORD j = 0; j < out; j++) {
        double pos = (double)j * src->nSamplesPerSec / dst->nSamplesPerSec;
        DWORD i0 = (DWORD)pos, i1 = (i0 + 1 < in) ? i0 + 1 : i0;
        double frac = pos - i0;
        uint8_t *q = ash->pbDst + (size_t)j * dst->nBlockAlign;
        for (int c = 0; c < dst->nChannels; c++) {
            /* Stereo to mono takes the mean of both channels; mono to stereo repeats the one. */
            double v = 0;
            int first = (dst->nChannels < src->nChannels) ? 0 : c, last = (dst->nChannels < src->nChannels) ? 1 : c;
            for (int k = first; k <= last; k++)
                v += sample_at(src, ash->pbSrc, i0, k) * (1 - frac) + sample_at(src, ash->pbSrc, i1, k) * frac;
            v /= last - first + 1;
            long r = (long)(v < 0 ? v - 0.5 : v + 0.5);
            if (r > 32767) r = 32767;
            if (r < -32768) r = -32768;
            if (dst->wBitsPerSample == 8)
                q[c] = (uint8_t)((r >> 8) + 128);
            else
                ((int16_t *)q)[c] = (int16_t)r;
        }
    }
    ash->cbSrcLengthUsed = in * src->nBlockAlign;
    ash->cbDstLengthUsed = out * dst->nBlockAlign;
    ash->fdwStatus |= ACMSTREAMHEADER_STATUSF_DONE;
    return 0;
}

unsigned acmStreamClose(STREAM *has, DWORD flags)
{
    (void)flags;
    free(has);
    return 0;
}
