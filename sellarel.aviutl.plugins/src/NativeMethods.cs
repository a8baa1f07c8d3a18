/*
 * Declares structures laid out like the AviUtl SDK and Win32 headers, the kernel32, VfW and ACM
 * imports, and helpers that load a plugin module, turn its function pointers into delegates and
 * manage zero-filled native memory. Field order and sizes must match the native layouts exactly,
 * because plugins and Windows read and write these structures through pointers. The plugin classes
 * call LoadPluginTable at construction, Call for every plugin function, and AllocMemory and
 * FreeMemory for the structures they hand to native code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace sellarel.aviutl.plugins
{
    // Handles that the Win32 API only hands around; their contents are never read.
    internal struct HINSTANCE__ { public int unused; }
    internal struct HIC__ { public int unused; }
    internal struct HACMSTREAM__ { public int unused; }

    /// <summary>
    /// AviUtl SDK の INPUT_INFO 構造体です。
    /// </summary>
    internal unsafe struct INPUT_INFO
    {
        /// <summary>
        /// Bits that say whether video and audio are present; OpenMediaFile tests them against
        /// InputMediaFlags values.
        /// </summary>
        public int flag;
        /// <summary>
        /// The frame rate is rate / scale; for example, 30000 and 1001 give about 29.97 frames per
        /// second.
        /// </summary>
        public int rate;
        public int scale;
        public int n;
        /// <summary>
        /// The video format the plugin fills in; format_size is its byte size, including any
        /// palette that follows the header.
        /// </summary>
        public tagBITMAPINFOHEADER* format;
        public int format_size;
        /// <summary>
        /// The sample count at the source's own rate; OpenMediaFile converts it to the reference
        /// rate.
        /// </summary>
        public int audio_n;
        public tWAVEFORMATEX* audio_format;
        public int audio_format_size;
        /// <summary>
        /// The codec code OpenMediaFileVideo passes to ICLocate.
        /// </summary>
        public uint handler;
        public fixed int reserve[7];
    }

    /// <summary>
    /// AviUtl SDK の INPUT_PLUGIN_TABLE 構造体です。
    /// </summary>
    internal unsafe struct INPUT_PLUGIN_TABLE
    {
        public int flag;
        public sbyte* name;
        public sbyte* filefilter;
        public sbyte* information;
        /// <summary>
        /// func_init, func_exit and func_config may be null, and the callers test them before
        /// calling.
        /// </summary>
        public void* func_init;
        public void* func_exit;
        public void* func_open;
        public void* func_close;
        public void* func_info_get;
        public void* func_read_video;
        public void* func_read_audio;
        public void* func_is_keyframe;
        public void* func_config;
        public fixed int reserve[16];
    }

    /// <summary>
    /// AviUtl SDK の OUTPUT_INFO 構造体です。
    /// </summary>
    internal unsafe struct OUTPUT_INFO
    {
        /// <summary>
        /// Execute fills this from an IOutputInfo in zero-filled native memory; savefile is an ANSI
        /// HGlobal string.
        /// </summary>
        public int flag;
        public int w;
        public int h;
        public int rate;
        public int scale;
        public int n;
        public int size;
        public int audio_rate;
        public int audio_ch;
        public int audio_n;
        public int audio_size;
        public sbyte* savefile;
        public void* func_get_video;
        public void* func_get_audio;
        public void* func_is_abort;
        public void* func_rest_time_disp;
        public void* func_get_flag;
        public void* func_update_preview;
        public void* func_get_video_ex;
    }

    /// <summary>
    /// AviUtl SDK の OUTPUT_PLUGIN_TABLE 構造体です。
    /// </summary>
    internal unsafe struct OUTPUT_PLUGIN_TABLE
    {
        public int flag;
        public sbyte* name;
        public sbyte* filefilter;
        public sbyte* information;
        public void* func_init;
        public void* func_exit;
        /// <summary>
        /// Called once per Execute with the OUTPUT_INFO; nonzero means success.
        /// </summary>
        public void* func_output;
        public void* func_config;
        /// <summary>
        /// config_get and config_set exchange an opaque settings block; get called with null and
        /// zero returns the size it needs.
        /// </summary>
        public void* func_config_get;
        public void* func_config_set;
        public fixed int reserve[16];
    }

    internal struct tagBITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        /// <summary>
        /// A negative height marks a top-down image.
        /// </summary>
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// The first eleven fields match tagBITMAPINFOHEADER, which lets OpenMediaFileVideo cast a
    /// pointer to it; the V4 fields after them stay zero.
    /// </summary>
    internal unsafe struct BITMAPV4HEADER
    {
        public uint bV4Size;
        public int bV4Width;
        public int bV4Height;
        public ushort bV4Planes;
        public ushort bV4BitCount;
        public uint bV4V4Compression;
        public uint bV4SizeImage;
        public int bV4XPelsPerMeter;
        public int bV4YPelsPerMeter;
        public uint bV4ClrUsed;
        public uint bV4ClrImportant;
        public uint bV4RedMask;
        public uint bV4GreenMask;
        public uint bV4BlueMask;
        public uint bV4AlphaMask;
        public uint bV4CSType;
        public fixed int bV4Endpoints[9];
        public uint bV4GammaRed;
        public uint bV4GammaGreen;
        public uint bV4GammaBlue;
    }

    /// <summary>
    /// Win32 の WAVEFORMATEX 構造体です。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct tWAVEFORMATEX
    {
        /// <summary>
        /// Pack = 2 keeps the struct at 18 bytes like the Win32 layout; default packing would pad
        /// it to 20.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        /// <summary>
        /// Zero for the PCM reference format, which has no extra bytes.
        /// </summary>
        public ushort cbSize;
    }

    /// <summary>
    /// Win32 の ACMSTREAMHEADER 構造体です（64ビット版）。
    /// </summary>
    internal unsafe struct ACMSTREAMHEADER
    {
        /// <summary>
        /// Must be set to the struct size before acmStreamPrepareHeader.
        /// </summary>
        public uint cbStruct;
        public uint fdwStatus;
        public IntPtr dwUser;
        public byte* pbSrc;
        public uint cbSrcLength;
        public uint cbSrcLengthUsed;
        public IntPtr dwSrcUser;
        public byte* pbDst;
        public uint cbDstLength;
        /// <summary>
        /// Set by acmStreamConvert to the number of bytes actually written.
        /// </summary>
        public uint cbDstLengthUsed;
        public IntPtr dwDstUser;
        public fixed uint dwReservedDriver[15];
    }

    /// <summary>
    /// ライブラリが呼び出すネイティブ関数です。
    /// </summary>
    internal static unsafe class NativeMethods
    {
        public const uint ICTYPE_VIDEO = 0x63646976; // 'vidc'
        public const ushort ICMODE_DECOMPRESS = 2;
        /// <summary>
        /// BEGIN is sent in OpenMediaFileVideo and END in CloseMediaFile.
        /// </summary>
        public const uint ICM_DECOMPRESS_BEGIN = 0x4000 + 12;
        public const uint ICM_DECOMPRESS_END = 0x4000 + 14;

        /// <summary>
        /// Returns null on failure, which LoadPluginTable turns into a BadImageFormatException.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi)]
        public static extern HINSTANCE__* LoadLibrary(string fileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern void* GetProcAddress(HINSTANCE__* module, string procName);

        [DllImport("kernel32")]
        public static extern int FreeLibrary(HINSTANCE__* module);

        [DllImport("msvfw32")]
        public static extern HIC__* ICLocate(uint fccType, uint fccHandler, tagBITMAPINFOHEADER* biIn, tagBITMAPINFOHEADER* biOut, ushort mode);

        [DllImport("msvfw32")]
        public static extern IntPtr ICSendMessage(HIC__* hic, uint msg, void* dw1, void* dw2);

        /// <summary>
        /// Returns zero on success; ReadMediaFileImage treats any other value as failure.
        /// </summary>
        [DllImport("msvfw32")]
        public static extern uint ICDecompress(HIC__* hic, uint flags, tagBITMAPINFOHEADER* biFormat, void* data, tagBITMAPINFOHEADER* bi, void* bits);

        [DllImport("msvfw32")]
        public static extern IntPtr ICClose(HIC__* hic);

        /// <summary>
        /// Every ACM call returns zero on success, and the callers treat any nonzero result as
        /// failure.
        /// </summary>
        [DllImport("msacm32")]
        public static extern uint acmStreamOpen(HACMSTREAM__** has, void* had, tWAVEFORMATEX* src, tWAVEFORMATEX* dst, void* filter, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("msacm32")]
        public static extern uint acmStreamSize(HACMSTREAM__* has, uint input, uint* output, uint flags);

        [DllImport("msacm32")]
        public static extern uint acmStreamPrepareHeader(HACMSTREAM__* has, ACMSTREAMHEADER* ash, uint flags);

        [DllImport("msacm32")]
        public static extern uint acmStreamConvert(HACMSTREAM__* has, ACMSTREAMHEADER* ash, uint flags);

        [DllImport("msacm32")]
        public static extern uint acmStreamUnprepareHeader(HACMSTREAM__* has, ACMSTREAMHEADER* ash, uint flags);

        [DllImport("msacm32")]
        public static extern uint acmStreamClose(HACMSTREAM__* has, uint flags);

        /// <summary>
        /// Wraps the native pointer in a delegate of type T, whose UnmanagedFunctionPointer
        /// attribute supplies the cdecl convention; a new delegate is created on every call.
        /// </summary>
        public static T Call<T>(void* function)
        {
            return Marshal.GetDelegateForFunctionPointer<T>((IntPtr)function);
        }

        /// <summary>
        /// Loads a plugin module and returns the table from its export procName; the module is
        /// freed again when it has none.
        /// </summary>
        public static void* LoadPluginTable(string path, string procName, out HINSTANCE__* module)
        {
            module = LoadLibrary(path);
            if (module == null)
            {
                throw new BadImageFormatException(Path.GetFileName(path) + " を読み込めません。", path);
            }
            var proc = GetProcAddress(module, procName);
            // A missing export and an export that returns a null table are handled alike.
            var table = (proc == null) ? null : Call<GetPluginTableFunc>(proc)();
            if (table == null)
            {
                // The module is freed before the throw, so a failed plugin constructor leaves
                // nothing loaded.
                FreeLibrary(module);
                module = null;
                throw new BadImageFormatException(Path.GetFileName(path) + " は AviUtl プラグインではありません。", path);
            }
            return table;
        }

        /// <summary>
        /// Turns AviUtl's "A (*.a)\0*.a\0\0" into the "A (*.a)|*.a" form of file dialogs.
        /// </summary>
        public static string ToFileFilter(sbyte* filter)
        {
            var parts = new List<string>();
            // A null pointer gives an empty string, and an empty piece ends the loop, which
            // matches the final zero of the list.
            while (filter != null && *filter != 0)
            {
                int length = 0;
                while (filter[length] != 0)
                {
                    length++;
                }
                parts.Add(Marshal.PtrToStringAnsi((IntPtr)filter, length));
                // Steps past the piece and its zero terminator.
                filter += length + 1;
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// ゼロで埋めたメモリを確保します。
        /// </summary>
        public static void* AllocMemory(uint size)
        {
            // AllocHGlobal does not clear memory, so each byte is zeroed; callers rely on unset
            // fields reading as zero and unset pointers as null.
            var p = (byte*)Marshal.AllocHGlobal((IntPtr)size);
            for (uint i = 0; i < size; i++)
            {
                p[i] = 0;
            }
            return p;
        }

        /// <summary>
        /// For memory from AllocMemory or StringToHGlobalAnsi only.
        /// </summary>
        public static void FreeMemory(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>
        /// <see cref="AllocMemory"/> で確保した構造体を解放します。
        /// </summary>
        public static void Delete(void* p)
        {
            FreeMemory(p);
        }
    }
}
