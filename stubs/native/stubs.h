/* Stand-in for the parts of the Win32 and AviUtl plug-in SDK headers that the native stand-ins
   use: the Win32 types and the plug-in tables, laid out as those headers lay them out. */
#ifndef NATIVE_STUBS_H
#define NATIVE_STUBS_H
#include <stdint.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef char *LPSTR;
typedef void *HWND, *HINSTANCE;
#define TRUE 1
#define FALSE 0

#pragma pack(push, 1)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)
typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
                 uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter;
                 uint32_t biClrUsed, biClrImportant; } BITMAPINFOHEADER;

#define INPUT_INFO_FLAG_VIDEO 1
#define INPUT_INFO_FLAG_AUDIO 2
typedef struct { int flag; int rate, scale; int n; BITMAPINFOHEADER *format; int format_size;
                 int audio_n; WAVEFORMATEX *audio_format; int audio_format_size; DWORD handler;
                 int reserve[7]; } INPUT_INFO;
typedef void *INPUT_HANDLE;
typedef struct { int flag; LPSTR name; LPSTR filefilter; LPSTR information;
                 BOOL (*func_init)(void); BOOL (*func_exit)(void);
                 INPUT_HANDLE (*func_open)(LPSTR file); BOOL (*func_close)(INPUT_HANDLE ih);
                 BOOL (*func_info_get)(INPUT_HANDLE ih, INPUT_INFO *iip);
                 int (*func_read_video)(INPUT_HANDLE ih, int frame, void *buf);
                 int (*func_read_audio)(INPUT_HANDLE ih, int start, int length, void *buf);
                 BOOL (*func_is_keyframe)(INPUT_HANDLE ih, int frame);
                 BOOL (*func_config)(HWND hwnd, HINSTANCE dll_hinst);
                 int reserve[16]; } INPUT_PLUGIN_TABLE;

#define OUTPUT_INFO_FLAG_VIDEO 1
#define OUTPUT_INFO_FLAG_AUDIO 2
typedef struct { int flag; int w, h; int rate, scale; int n; int size; int audio_rate; int audio_ch;
                 int audio_n; int audio_size; LPSTR savefile;
                 void *(*func_get_video)(int frame);
                 void *(*func_get_audio)(int start, int length, int *readed);
                 BOOL (*func_is_abort)(void); BOOL (*func_rest_time_disp)(int now, int total);
                 int (*func_get_flag)(int frame); BOOL (*func_update_preview)(void);
                 void *(*func_get_video_ex)(int frame, DWORD format); } OUTPUT_INFO;
typedef struct { int flag; LPSTR name; LPSTR filefilter; LPSTR information;
                 BOOL (*func_init)(void); BOOL (*func_exit)(void);
                 BOOL (*func_output)(OUTPUT_INFO *oip); BOOL (*func_config)(HWND hwnd, HINSTANCE dll_hinst);
                 int (*func_config_get)(void *data, int size); int (*func_config_set)(void *data, int size);
                 int reserve[16]; } OUTPUT_PLUGIN_TABLE;

#define FCC(a, b, c, d) ((DWORD)(a) | ((DWORD)(b) << 8) | ((DWORD)(c) << 16) | ((DWORD)(d) << 24))
#define EXPORT __attribute__((visibility("default")))
#endif
