/* Stand-in for an AviUtl input plug-in (.aui): reads RIFF AVI files. It hands over the first video
   stream as stored (its format with any palette or masks, and its handler) and the first PCM audio
   stream. Its settings (func_config) switch the audio stream off and on again; they are kept in a
   file beside the plug-in (aviread.aui.ini). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "stubs.h"

typedef struct {
    FILE *fp;
    int streams, video_stream, audio_stream;
    DWORD rate, scale, handler;
    BITMAPINFOHEADER *format;
    int format_size;
    WAVEFORMATEX *audio_format;
    int audio_format_size;
    long *frame_offset;
    DWORD *frame_size;
    int frames;
    uint8_t *audio;
    size_t audio_bytes;
} AVI;

static int no_audio = 0;

static DWORD read32(FILE *fp)
{
    uint8_t b[4] = {0};
    if (fread(b, 1, 4, fp) != 4)
        return 0;
    return b[0] | b[1] << 8 | b[2] << 16 | (DWORD)b[3] << 24;
}

static void *read_block(FILE *fp, DWORD size)
{
    void *p = calloc(1, size + sizeof(WAVEFORMATEX));
    if (fread(p, 1, size, fp) != size) {
        free(p);
        return NULL;
    }
    return p;
}

/* Walks the chunks up to end, descending into lists; a stream's data chunk is named by its number. */
static void walk(AVI *a, long end)
{
    FILE *fp = a->fp;
    while (ftell(fp) + 8 <= end) {
        DWORD id = read32(fp), size = read32(fp);
        long data = ftell(fp), next = data + size + (size & 1);
        int c0 = (id & 0xff) - '0', c1 = ((id >> 8) & 0xff) - '0', stream = c0 * 10 + c1;
        if (size > (DWORD)(end - data))
            break;
        if (id == FCC('L', 'I', 'S', 'T')) {
            read32(fp);
            walk(a, data + size);
        } else if (id == FCC('s', 't', 'r', 'h') && size >= 36) {
            DWORD type = read32(fp), handler = read32(fp);
            fseek(fp, data + 20, SEEK_SET);
            DWORD scale = read32(fp), rate = read32(fp);
            if (type == FCC('v', 'i', 'd', 's') && a->video_stream < 0) {
                a->video_stream = a->streams;
                a->handler = handler;
                a->scale = scale;
                a->rate = rate;
            } else if (type == FCC('a', 'u', 'd', 's') && a->audio_stream < 0) {
                a->audio_stream = a->streams;
            }
            a->streams++;
        } else if (id == FCC('s', 't', 'r', 'f')) {
            if (a->streams - 1 == a->video_stream && a->format == NULL && size >= sizeof(BITMAPINFOHEADER)) {
                a->format = read_block(fp, size);
                a->format_size = size;
            } else if (a->streams - 1 == a->audio_stream && a->audio_format == NULL && size >= 16) {
                a->audio_format = read_block(fp, size);
                a->audio_format_size = size;
            }
        } else if (c0 >= 0 && c0 <= 9 && c1 >= 0 && c1 <= 9 && stream == a->video_stream) {
            a->frame_offset = realloc(a->frame_offset, sizeof(long) * (a->frames + 1));
            a->frame_size = realloc(a->frame_size, sizeof(DWORD) * (a->frames + 1));
            /* An empty chunk repeats the frame before it. */
            a->frame_offset[a->frames] = (size == 0 && a->frames > 0) ? a->frame_offset[a->frames - 1] : data;
            a->frame_size[a->frames] = (size == 0 && a->frames > 0) ? a->frame_size[a->frames - 1] : size;
            a->frames++;
        } else if (c0 >= 0 && c0 <= 9 && c1 >= 0 && c1 <= 9 && stream == a->audio_stream) {
            a->audio = realloc(a->audio, a->audio_bytes + size);
            if (fread(a->audio + a->audio_bytes, 1, size, fp) == size)
                a->audio_bytes += size;
        }
        fseek(fp, next, SEEK_SET);
    }
}

static BOOL func_close(INPUT_HANDLE ih)
{
    AVI *a = ih;
    if (a->fp)
        fclose(a->fp);
    free(a->format);
    free(a->audio_format);
    free(a->frame_offset);
    free(a->frame_size);
    free(a->audio);
    free(a);
    return TRUE;
}

static INPUT_HANDLE func_open(LPSTR file)
{
    AVI *a = calloc(1, sizeof(AVI));
    a->video_stream = a->audio_stream = -1;
    a->fp = fopen(file, "rb");
    if (a->fp != NULL && read32(a->fp) == FCC('R', 'I', 'F', 'F')) {
        long end = read32(a->fp) + 8;
        if (read32(a->fp) == FCC('A', 'V', 'I', ' '))
            walk(a, end);
    }
    if (a->format == NULL && (a->audio_format == NULL || a->audio_format->wFormatTag != 1)) {
        func_close(a);
        return NULL;
    }
    return a;
}

static BOOL func_info_get(INPUT_HANDLE ih, INPUT_INFO *iip)
{
    AVI *a = ih;
    iip->flag = 0;
    if (a->format != NULL) {
        iip->flag |= INPUT_INFO_FLAG_VIDEO;
        iip->rate = a->rate;
        iip->scale = a->scale;
        iip->n = a->frames;
        iip->format = a->format;
        iip->format_size = a->format_size;
        iip->handler = a->handler;
    }
    if (a->audio_format != NULL && a->audio_format->wFormatTag == 1 && !no_audio) {
        iip->flag |= INPUT_INFO_FLAG_AUDIO;
        iip->audio_n = a->audio_bytes / a->audio_format->nBlockAlign;
        iip->audio_format = a->audio_format;
        iip->audio_format_size = a->audio_format_size;
    }
    return TRUE;
}

static int func_read_video(INPUT_HANDLE ih, int frame, void *buf)
{
    AVI *a = ih;
    if (frame < 0 || frame >= a->frames || fseek(a->fp, a->frame_offset[frame], SEEK_SET) != 0)
        return 0;
    return fread(buf, 1, a->frame_size[frame], a->fp);
}

static int func_read_audio(INPUT_HANDLE ih, int start, int length, void *buf)
{
    AVI *a = ih;
    int block = a->audio_format->nBlockAlign, total = a->audio_bytes / block;
    if (start < 0 || start >= total || length <= 0)
        return 0;
    if (length > total - start)
        length = total - start;
    memcpy(buf, a->audio + (size_t)start * block, (size_t)length * block);
    return length;
}

static BOOL func_is_keyframe(INPUT_HANDLE ih, int frame)
{
    (void)ih; (void)frame;
    return TRUE;
}

static FILE *open_settings(const char *mode)
{
    Dl_info info;
    char path[4096];
    if (dladdr((void *)&open_settings, &info) == 0)
        return NULL;
    snprintf(path, sizeof(path), "%s.ini", info.dli_fname);
    return fopen(path, mode);
}

static BOOL func_config(HWND hwnd, HINSTANCE dll_hinst)
{
    (void)hwnd; (void)dll_hinst;
    no_audio = !no_audio;
    FILE *fp = open_settings("w");
    if (fp != NULL) {
        fputc(no_audio ? '1' : '0', fp);
        fclose(fp);
    }
    return TRUE;
}

static BOOL func_init(void)
{
    FILE *fp = open_settings("r");
    if (fp != NULL) {
        no_audio = fgetc(fp) == '1';
        fclose(fp);
    }
    return TRUE;
}
static BOOL func_exit(void) { return TRUE; }

static INPUT_PLUGIN_TABLE table = {
    INPUT_INFO_FLAG_VIDEO | INPUT_INFO_FLAG_AUDIO, "AVI File Reader (stand-in)",
    "AVI File (*.avi)\0*.avi\0", "AVI File Reader (stand-in) version 1.00",
    func_init, func_exit, func_open, func_close, func_info_get, func_read_video, func_read_audio,
    func_is_keyframe, func_config, {0}};

EXPORT INPUT_PLUGIN_TABLE *GetInputPluginTable(void) { return &table; }
