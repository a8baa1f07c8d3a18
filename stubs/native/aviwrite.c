/* Stand-in for an AviUtl output plug-in (.auo): writes RIFF AVI, with video as RGB24 (func_get_video),
   YUY2 or YC48 (func_get_video_ex) as its settings data say, and PCM audio (func_get_audio). Its
   settings (func_config) move the data on to the next video format; func_config_get and
   func_config_set hand the data out and back. */
#include <stdio.h>
#include <string.h>
#include "stubs.h"

typedef struct { int format; } CONFIG; /* 0: RGB24, 1: YUY2, 2: YC48 */
static CONFIG config;

static const DWORD formats[] = {0, FCC('Y', 'U', 'Y', '2'), FCC('Y', 'C', '4', '8')};
static const int format_bits[] = {24, 16, 48};

static void put(FILE *fp, DWORD value, int bytes)
{
    for (int i = 0; i < bytes; i++)
        fputc((value >> (8 * i)) & 0xff, fp);
}

static long begin_chunk(FILE *fp, DWORD id, DWORD list_type)
{
    put(fp, id, 4);
    put(fp, 0, 4);
    long start = ftell(fp);
    if (list_type != 0)
        put(fp, list_type, 4);
    return start;
}

static void end_chunk(FILE *fp, long start)
{
    long end = ftell(fp);
    if ((end - start) & 1)
        fputc(0, fp);
    long after = ftell(fp);
    fseek(fp, start - 4, SEEK_SET);
    put(fp, end - start, 4);
    fseek(fp, after, SEEK_SET);
}

static void patch(FILE *fp, long at, DWORD value)
{
    long here = ftell(fp);
    fseek(fp, at, SEEK_SET);
    put(fp, value, 4);
    fseek(fp, here, SEEK_SET);
}

/* AVIStreamHeader; returns where its dwLength is. */
static long stream_header(FILE *fp, DWORD type, DWORD handler, DWORD scale, DWORD rate, DWORD buffer,
                          DWORD sample_size, int w, int h)
{
    long strh = begin_chunk(fp, FCC('s', 't', 'r', 'h'), 0), length_at;
    put(fp, type, 4); put(fp, handler, 4); put(fp, 0, 4); put(fp, 0, 4); put(fp, 0, 4);
    put(fp, scale, 4); put(fp, rate, 4); put(fp, 0, 4);
    length_at = ftell(fp);
    put(fp, 0, 4); put(fp, buffer, 4); put(fp, 0xffffffff, 4); put(fp, sample_size, 4);
    put(fp, 0, 4); put(fp, w, 2); put(fp, h, 2);
    end_chunk(fp, strh);
    return length_at;
}

static BOOL func_output(OUTPUT_INFO *oip)
{
    int fmt = config.format, w = oip->w, h = oip->h;
    int video = (oip->flag & OUTPUT_INFO_FLAG_VIDEO) && oip->n > 0;
    int audio = (oip->flag & OUTPUT_INFO_FLAG_AUDIO) && oip->audio_n > 0 && oip->audio_size > 0;
    int line = fmt == 0 ? (w * 3 + 3) & ~3 : fmt == 1 ? (w + 1) / 2 * 4 : w * 6;
    DWORD frame_size = (DWORD)line * h, frames = 0, samples = 0;
    long frames_at = 0, video_length_at = 0, audio_length_at = 0;
    FILE *fp = fopen(oip->savefile, "wb+");
    if (fp == NULL)
        return FALSE;

    long riff = begin_chunk(fp, FCC('R', 'I', 'F', 'F'), FCC('A', 'V', 'I', ' '));
    long hdrl = begin_chunk(fp, FCC('L', 'I', 'S', 'T'), FCC('h', 'd', 'r', 'l'));
    long avih = begin_chunk(fp, FCC('a', 'v', 'i', 'h'), 0);
    put(fp, video ? (DWORD)(1000000.0 * oip->scale / oip->rate) : 0, 4);
    put(fp, 0, 4); put(fp, 0, 4); put(fp, 0, 4);
    frames_at = ftell(fp);
    put(fp, 0, 4); put(fp, 0, 4); put(fp, video + audio, 4); put(fp, frame_size, 4);
    put(fp, w, 4); put(fp, h, 4);
    for (int i = 0; i < 4; i++)
        put(fp, 0, 4);
    end_chunk(fp, avih);
    if (video) {
        long strl = begin_chunk(fp, FCC('L', 'I', 'S', 'T'), FCC('s', 't', 'r', 'l'));
        video_length_at = stream_header(fp, FCC('v', 'i', 'd', 's'), formats[fmt], oip->scale, oip->rate,
                                        frame_size, 0, w, h);
        long strf = begin_chunk(fp, FCC('s', 't', 'r', 'f'), 0);
        BITMAPINFOHEADER bi = {sizeof(BITMAPINFOHEADER), w, h, 1, format_bits[fmt], formats[fmt], frame_size, 0, 0, 0, 0};
        fwrite(&bi, sizeof(bi), 1, fp);
        end_chunk(fp, strf);
        end_chunk(fp, strl);
    }
    if (audio) {
        long strl = begin_chunk(fp, FCC('L', 'I', 'S', 'T'), FCC('s', 't', 'r', 'l'));
        audio_length_at = stream_header(fp, FCC('a', 'u', 'd', 's'), 0, oip->audio_size,
                                        oip->audio_rate * oip->audio_size, oip->audio_rate * oip->audio_size,
                                        oip->audio_size, 0, 0);
        long strf = begin_chunk(fp, FCC('s', 't', 'r', 'f'), 0);
        WAVEFORMATEX wf = {1, oip->audio_ch, oip->audio_rate, oip->audio_rate * oip->audio_size,
                           oip->audio_size, oip->audio_size * 8 / oip->audio_ch, 0};
        fwrite(&wf, sizeof(wf), 1, fp);
        end_chunk(fp, strf);
        end_chunk(fp, strl);
    }
    end_chunk(fp, hdrl);

    BOOL ok = TRUE;
    long movi = begin_chunk(fp, FCC('L', 'I', 'S', 'T'), FCC('m', 'o', 'v', 'i'));
    for (int i = 0; video && i < oip->n; i++) {
        if (oip->func_is_abort()) {
            ok = FALSE;
            break;
        }
        oip->func_rest_time_disp(i, oip->n);
        /* A copy frame is stored as an empty chunk, which repeats the frame before it. */
        int copy = (oip->func_get_flag(i) & 2) && frames > 0;
        void *data = copy ? NULL : fmt == 0 ? oip->func_get_video(i) : oip->func_get_video_ex(i, formats[fmt]);
        if (!copy && data == NULL) {
            ok = FALSE;
            break;
        }
        long chunk = begin_chunk(fp, FCC('0', '0', 'd', fmt == 0 ? 'b' : 'c'), 0);
        if (!copy)
            fwrite(data, 1, frame_size, fp);
        end_chunk(fp, chunk);
        frames++;
        oip->func_update_preview();
    }
    for (int start = 0; ok && audio && start < oip->audio_n;) {
        if (oip->func_is_abort()) {
            ok = FALSE;
            break;
        }
        int readed = 0, length = oip->audio_n - start < oip->audio_rate ? oip->audio_n - start : oip->audio_rate;
        void *data = oip->func_get_audio(start, length, &readed);
        if (data == NULL || readed <= 0)
            break;
        long chunk = begin_chunk(fp, FCC('0', video ? '1' : '0', 'w', 'b'), 0);
        fwrite(data, oip->audio_size, readed, fp);
        end_chunk(fp, chunk);
        samples += readed;
        start += readed;
    }
    end_chunk(fp, movi);
    end_chunk(fp, riff);
    patch(fp, frames_at, frames);
    if (video)
        patch(fp, video_length_at, frames);
    if (audio)
        patch(fp, audio_length_at, samples);
    fclose(fp);
    return ok;
}

static BOOL func_config(HWND hwnd, HINSTANCE dll_hinst)
{
    (void)hwnd; (void)dll_hinst;
    config.format = (config.format + 1) % 3;
    return TRUE;
}

static int func_config_get(void *data, int size)
{
    if (data == NULL)
        return sizeof(config);
    if (size < (int)sizeof(config))
        return 0;
    memcpy(data, &config, sizeof(config));
    return sizeof(config);
}

static int func_config_set(void *data, int size)
{
    if (size != (int)sizeof(config) || ((CONFIG *)data)->format < 0 || ((CONFIG *)data)->format > 2)
        return 0;
    memcpy(&config, data, sizeof(config));
    return size;
}

static OUTPUT_PLUGIN_TABLE table = {
    0, "AVI File Writer (stand-in)", "AVI File (*.avi)\0*.avi\0", "AVI File Writer (stand-in) version 1.00",
    NULL, NULL, func_output, func_config, func_config_get, func_config_set, {0}};

EXPORT OUTPUT_PLUGIN_TABLE *GetOutputPluginTable(void) { return &table; }
