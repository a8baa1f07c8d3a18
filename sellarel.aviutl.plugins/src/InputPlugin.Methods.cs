/*
 * Loads an AviUtl input plugin DLL and turns the function pointers in its table into delegates, so
 * managed code can open a media file and read frames as top-down 32-bit BGRA and audio in the
 * ReferenceData PCM format. The constructor loads and initializes the module. OpenMediaFile asks
 * the plugin for an INPUT_INFO and then sets up conversion state for each stream: a managed pixel
 * converter or a VfW decompressor for video, and an ACM stream for audio. ReadMediaFileImage and
 * ReadMediaFileAudio depend on that state. CloseMediaFile runs before every open and during
 * disposal and releases that state, so one instance holds at most one open file.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace sellarel.aviutl.plugins
{
    // Functions of the plugin tables, called through delegates.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* GetPluginTableFunc();

    /// <summary>
    /// Used for both func_init and func_exit, which take no arguments; the constructor treats a
    /// zero return from func_init as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int InitFunc();

    /// <summary>
    /// Receives the ANSI path; a null return means the plugin could not open the file.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* OpenFunc(sbyte* file);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int CloseFunc(void* ih);

    /// <summary>
    /// Fills the caller's INPUT_INFO; OpenMediaFile treats a zero return as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int InfoGetFunc(void* ih, INPUT_INFO* iip);

    /// <summary>
    /// Writes one frame into buf; ReadMediaFileImage treats a return of zero or less as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int ReadVideoFunc(void* ih, int frame, void* buf);

    /// <summary>
    /// Reads length samples from start into buf and returns the number read; zero or less is
    /// treated as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int ReadAudioFunc(void* ih, int start, int length, void* buf);

    /// <summary>
    /// Shared with OutputPlugin; the plugin gets the owner window and its own module handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ConfigFunc(IntPtr hwnd, IntPtr dllHinst);

    public partial class InputPlugin
    {
        /// <summary>
        /// 入力プラグインを読み込み、初期化します。
        /// </summary>
        /// <param name="path">プラグインファイルのパス。</param>
        /// <exception cref="BadImageFormatException">入力プラグインではない場合。</exception>
        public unsafe InputPlugin(string path)
        {
            // Resolving the path once means LoadLibrary and every error message use the same
            // absolute path.
            this._filePath = Path.GetFullPath(path);
            this._fileName = Path.GetFileName(this._filePath);
            HINSTANCE__* module;
            // When the export or its table is missing, LoadPluginTable frees the module itself and
            // throws, so nothing needs cleaning up here.
            this._pi = (INPUT_PLUGIN_TABLE*)NativeMethods.LoadPluginTable(this._filePath, "GetInputPluginTable", out module);
            this._hPlugin = module;
            this._types = (InputFlags)this._pi->flag;
            this._pluginName = Marshal.PtrToStringAnsi((IntPtr)this._pi->name);
            // The plugin's double-zero-terminated filter list becomes a "|"-joined file dialog
            // filter.
            this._fileFilter = NativeMethods.ToFileFilter(this._pi->filefilter);
            this._pluginInfo = Marshal.PtrToStringAnsi((IntPtr)this._pi->information);
            // A plugin without an init function counts as initialized; only an explicit zero
            // return fails.
            if (this._pi->func_init != null && NativeMethods.Call<InitFunc>(this._pi->func_init)() == 0)
            {
                // Runs while _pluginInitialized is still false, so func_exit is not called for a
                // plugin whose init failed, but the module is still freed.
                this.DisposeNoFinalizer();
                throw new BadImageFormatException(this._fileName + " の初期化に失敗しました。", this._filePath);
            }
            // From here on disposal must call func_exit before the module is unloaded.
            this._pluginInitialized = true;
        }

        internal static byte ClampByte(double value)
        {
            // Clamps to 0..255 and rounds half up; for example 12.5 gives 13, 254.6 gives 255, -3
            // gives 0 and 300 gives 255.
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : (int)(value + 0.5));
        }

        /// <summary>
        /// Auto takes BT.709 for frames 720 rows high or more and BT.601 below.
        /// </summary>
        internal static Yuy2ColorMatrixType ChooseColorMatrix(Yuy2ColorMatrixType matrix, int height)
        {
            if (matrix == Yuy2ColorMatrixType.Auto)
            {
                // For example, Auto at 1080 rows gives BT709 and at 480 rows gives BT601; an
                // explicit BT601 or BT709 passes through unchanged.
                matrix = (height >= 720) ? Yuy2ColorMatrixType.BT709 : Yuy2ColorMatrixType.BT601;
            }
            return matrix;
        }

        /// <summary>
        /// The order matters. The media file is closed while the plugin code is still loaded, and
        /// func_exit runs before FreeLibrary unloads the module. The pointers are then nulled, so a
        /// repeated call finds nothing left to release.
        /// </summary>
        unsafe private void DisposeNoFinalizer()
        {
            this.CloseMediaFile();
            if (this._pluginInitialized && this._pi->func_exit != null)
            {
                NativeMethods.Call<InitFunc>(this._pi->func_exit)();
            }
            this._pluginInitialized = false;
            if (this._hPlugin != null)
            {
                NativeMethods.FreeLibrary(this._hPlugin);
            }
            this._hPlugin = null;
            this._pi = null;
        }

        /// <summary>
        /// プラグインの設定ダイアログを表示します。
        /// </summary>
        public unsafe bool ShowConfig(IntPtr owner)
        {
            // Returns false without calling anything when the plugin has no config function;
            // otherwise returns true only for a nonzero return.
            return this._pi->func_config != null &&
                NativeMethods.Call<ConfigFunc>(this._pi->func_config)(owner, (IntPtr)this._hPlugin) != 0;
        }

        /// <summary>
        /// メディアファイルを開きます。
        /// </summary>
        /// <returns>プラグインがファイルを開けた場合は true。</returns>
        public unsafe bool OpenMediaFile(string path)
        {
            // Releases any previously open file and its converters first, so a failed open also
            // leaves the instance with no file.
            this.CloseMediaFile();
            // The ANSI copy is needed only for the duration of func_open; the finally frees it
            // even if the call throws.
            var file = Marshal.StringToHGlobalAnsi(path);
            try
            {
                this._mediaHandle = NativeMethods.Call<OpenFunc>(this._pi->func_open)((sbyte*)file);
            }
            finally
            {
                Marshal.FreeHGlobal(file);
            }
            if (this._mediaHandle == null)
            {
                return false;
            }
            // The INPUT_INFO is zero-filled so fields the plugin leaves unset read as zero or
            // null. It is stored in _mediaInfoBase before info_get, so CloseMediaFile frees it and
            // closes the plugin handle on the failure path.
            var ii = (INPUT_INFO*)NativeMethods.AllocMemory((uint)sizeof(INPUT_INFO));
            this._mediaInfoBase = ii;
            if (NativeMethods.Call<InfoGetFunc>(this._pi->func_info_get)(this._mediaHandle, ii) == 0)
            {
                this.CloseMediaFile();
                return false;
            }

            InputMediaFlags types = 0;
            int width = 0, height = 0, samples = 0;
            // A stream is reported only when the plugin flags it, supplies its format, and a
            // converter could be set up; otherwise that stream is left out and the file still
            // opens.
            if ((ii->flag & (int)InputMediaFlags.Video) != 0 && ii->format != null && this.OpenMediaFileVideo(ii))
            {
                types |= InputMediaFlags.Video;
                width = ii->format->biWidth;
                // A negative biHeight marks a top-down bitmap, so only its magnitude is the row
                // count.
                height = Math.Abs(ii->format->biHeight);
            }
            if ((ii->flag & (int)InputMediaFlags.Audio) != 0 && ii->audio_format != null && this.OpenMediaFileAudio(ii))
            {
                types |= InputMediaFlags.Audio;
                // Converts the sample count to the reference rate; for example 48000 samples at
                // 48000 Hz become 48000 × 44100 / 48000 = 44100. The long cast keeps the product
                // from overflowing int on long files.
                samples = (int)((long)ii->audio_n * ReferenceData.WaveFormat.nSamplesPerSec / ii->audio_format->nSamplesPerSec);
            }
            this._mediaFilePath = path;
            // Callers see the InputInfo, while _mediaInfoBase keeps the raw native struct for
            // format lookups during reads.
            this._mediaInfo = new InputInfo(types, width, height, ii->rate, ii->scale, ii->n, samples);
            return true;
        }

        /// <summary>
        /// Chooses how frames are converted; anything the class does not convert itself goes
        /// through a VfW decompressor that gives 32-bit RGB.
        /// </summary>
        unsafe private bool OpenMediaFileVideo(INPUT_INFO* ii)
        {
            var format = ii->format;
            // BI_BITFIELDS frames are classified as plain RGB, so they take the RGB path, where
            // CalcPixelFormat receives the full header and its size.
            this._mediaImageCodec = GetVideoCodec(format->biCompression == BI_BITFIELDS ? BI_RGB : format->biCompression);
            int width = format->biWidth, height = Math.Abs(format->biHeight);
            // The read buffer holds the larger of biSizeImage and six bytes per pixel, which
            // covers the three 16-bit values per pixel that the PixelYc path reads; at 1920×1080
            // that is 12,441,600 bytes.
            this._mediaImageBuffer = new byte[Math.Max(format->biSizeImage, (uint)(width * height * 6))];
            // Formats this class converts itself need no decompressor.
            if (this._mediaImageCodec != VideoCodec.Others)
            {
                return true;
            }

            // The allocation is a BITMAPV4HEADER, but bV4Size claims only the BITMAPINFOHEADER
            // size. The codec therefore sees a plain 32-bit header whose compression, left zero by
            // AllocMemory, is BI_RGB, and whose positive height means bottom-up.
            var outFormat = (BITMAPV4HEADER*)NativeMethods.AllocMemory((uint)sizeof(BITMAPV4HEADER));
            this._mediaImageDecompressFormat = outFormat;
            outFormat->bV4Size = (uint)sizeof(tagBITMAPINFOHEADER);
            outFormat->bV4Width = width;
            outFormat->bV4Height = height;
            outFormat->bV4Planes = 1;
            outFormat->bV4BitCount = 32;
            outFormat->bV4SizeImage = (uint)(width * height * 4);
            var outHeader = (tagBITMAPINFOHEADER*)outFormat;
            // Asks VfW for a decompressor that accepts the plugin's format with the handler code
            // from INPUT_INFO and can produce the 32-bit output header.
            this._mediaImageCodecHandle = NativeMethods.ICLocate(
                NativeMethods.ICTYPE_VIDEO, ii->handler, format, outHeader, NativeMethods.ICMODE_DECOMPRESS);
            // ICM_DECOMPRESS_BEGIN must return zero before ICDecompress can be used; otherwise the
            // video state is cleared and video is left out of the file.
            if (this._mediaImageCodecHandle == null ||
                NativeMethods.ICSendMessage(this._mediaImageCodecHandle, NativeMethods.ICM_DECOMPRESS_BEGIN, format, outHeader) != IntPtr.Zero)
            {
                this.CloseMediaFileVideo();
                return false;
            }
            // Holds one decompressed frame of width × height × 4 bytes.
            this._mediaImageDecompressBuffer = new byte[outFormat->bV4SizeImage];
            return true;
        }

        /// <summary>
        /// Audio in the reference format is read as it is; any other format gets an ACM stream
        /// to the reference format.
        /// </summary>
        unsafe private bool OpenMediaFileAudio(INPUT_INFO* ii)
        {
            var src = ii->audio_format;
            var reference = ReferenceData.WaveFormat;
            // Compares only the tag, channel count, rate and bit depth. Matching audio gets no ACM
            // stream, and ReadMediaFileAudio reads it straight into the result.
            if (src->wFormatTag == reference.wFormatTag && src->nChannels == reference.nChannels &&
                src->nSamplesPerSec == reference.nSamplesPerSec && src->wBitsPerSample == reference.wBitsPerSample)
            {
                return true;
            }
            // acmStreamOpen takes a pointer, so the reference format is copied into native memory;
            // CloseMediaFile frees the copy.
            this._mediaAudioDecompressFormat = (tWAVEFORMATEX*)NativeMethods.AllocMemory((uint)sizeof(tWAVEFORMATEX));
            *this._mediaAudioDecompressFormat = reference;
            HACMSTREAM__* handle;
            // A null driver handle lets ACM choose any installed driver; a nonzero result means no
            // conversion path exists, and audio is left out.
            if (NativeMethods.acmStreamOpen(&handle, null, src, this._mediaAudioDecompressFormat, null, IntPtr.Zero, IntPtr.Zero, 0) != 0)
            {
                return false;
            }
            this._mediaAudioHandle = handle;
            return true;
        }

        unsafe private void CloseMediaFile()
        {
            // Sends ICM_DECOMPRESS_END to pair with the BEGIN from OpenMediaFileVideo, before the
            // video state is cleared.
            if (this._mediaImageCodecHandle != null)
            {
                NativeMethods.ICSendMessage(this._mediaImageCodecHandle, NativeMethods.ICM_DECOMPRESS_END, null, null);
            }
            this.CloseMediaFileVideo();
            this.CloseMediaFileAudio();
            // Uses _pi, so this must run before DisposeNoFinalizer nulls the table pointer; each
            // handle and pointer is nulled so a repeated call skips it.
            if (this._mediaHandle != null)
            {
                NativeMethods.Call<CloseFunc>(this._pi->func_close)(this._mediaHandle);
                this._mediaHandle = null;
            }
            // Freed only after func_close, because the plugin filled this struct for the handle
            // being closed.
            if (this._mediaInfoBase != null)
            {
                NativeMethods.FreeMemory(this._mediaInfoBase);
                this._mediaInfoBase = null;
            }
            if (this._mediaImageDecompressFormat != null)
            {
                NativeMethods.FreeMemory(this._mediaImageDecompressFormat);
                this._mediaImageDecompressFormat = null;
            }
            if (this._mediaAudioDecompressFormat != null)
            {
                NativeMethods.FreeMemory(this._mediaAudioDecompressFormat);
                this._mediaAudioDecompressFormat = null;
            }
            // With _mediaInfo cleared, both read methods return null until the next successful
            // open.
            this._mediaInfo = null;
            this._mediaFilePath = null;
        }

        /// <summary>
        /// 指定したフレームの画像を、上から下へ並んだ 32 ビット BGRA のデータで読み込みます。
        /// </summary>
        /// <returns>幅×高さ×4 バイトの配列。読み込めない場合は null。</returns>
        public unsafe byte[] ReadMediaFileImage(int frame)
        {
            if (this._mediaInfo == null || (this._mediaInfo.InputTypes & InputMediaFlags.Video) == 0)
            {
                return null;
            }
            var format = this._mediaInfoBase->format;
            int width = format->biWidth, height = Math.Abs(format->biHeight);
            // The result always has width × height × 4 bytes, whichever conversion path is taken.
            var result = new byte[width * height * 4];
            // The plugin writes into _mediaImageBuffer, which is reused on every call and pinned
            // only while native code and the converters touch it.
            fixed (byte* src = this._mediaImageBuffer)
            fixed (byte* dst = result)
            {
                if (NativeMethods.Call<ReadVideoFunc>(this._pi->func_read_video)(this._mediaHandle, frame, src) <= 0)
                {
                    return null;
                }
                switch (this._mediaImageCodec)
                {
                    case VideoCodec.Rgb:
                        // Passes format_size so ConvertRgb and CalcPixelFormat see how much format
                        // data, such as a palette, follows the header.
                        return ConvertRgb(format, (uint)this._mediaInfoBase->format_size, src, (uint*)dst) ? result : null;
                    case VideoCodec.Yuy2:
                        this.ConvertYuy2(src, dst, width, height);
                        return result;
                    case VideoCodec.PixelYc:
                        for (int i = 0; i < width * height; i++)
                        {
                            var yc = (short*)src + i * 3;
                            // Each pixel is three 16-bit values scaled by 255 / 4096, so 4096 maps
                            // to 255 and 2048 maps to 127.5. This path always uses BT.601,
                            // whatever _yuy2ColorMatrix holds.
                            PutYcPixel(dst + i * 4, yc[0] * 255.0 / 4096, yc[1] * 255.0 / 4096, yc[2] * 255.0 / 4096, Yuy2ColorMatrixType.BT601);
                        }
                        return result;
                    default:
                        // Any other codec is decompressed to 32-bit RGB and then goes through
                        // ConvertRgb with the output header, whose biSize gives both the info size
                        // and the palette offset.
                        fixed (byte* decompressed = this._mediaImageDecompressBuffer)
                        {
                            var outHeader = (tagBITMAPINFOHEADER*)this._mediaImageDecompressFormat;
                            if (NativeMethods.ICDecompress(this._mediaImageCodecHandle, 0, format, src, outHeader, decompressed) != 0)
                            {
                                return null;
                            }
                            return ConvertRgb(outHeader, outHeader->biSize, decompressed, (uint*)dst) ? result : null;
                        }
                }
            }
        }

        /// <summary>
        /// Converts an RGB frame of the format CalcPixelFormat finds into top-down BGRA; alpha is
        /// taken only from formats that have it.
        /// </summary>
        static unsafe bool ConvertRgb(tagBITMAPINFOHEADER* header, uint infoSize, byte* src, uint* dst)
        {
            var format = CalcPixelFormat(header, infoSize);
            if (format == PixelFormat.Undefined)
            {
                return false;
            }
            int width = header->biWidth, height = Math.Abs(header->biHeight);
            // A bit count of zero is treated as 24 bits for the row stride.
            int bits = (header->biBitCount == 0) ? 24 : header->biBitCount;
            // Rows are padded to whole 32-bit words; for example, 3 pixels at 24 bits take (72 +
            // 31) / 32 × 4 = 12 bytes, of which 9 hold data.
            int stride = (width * bits + 31) / 32 * 4;
            // Palette entries start right after the header's biSize bytes, as in a DIB.
            var palette = (uint*)((byte*)header + header->biSize);
            bool topDown = IsTopDownImageFormat(header);
            for (int y = 0; y < height; y++)
            {
                // Bottom-up images are read from their last row first, so dst always fills from
                // the top row down.
                byte* line = src + stride * (topDown ? y : height - 1 - y);
                for (int x = 0; x < width; x++)
                {
                    uint v;
                    switch (format)
                    {
                        case PixelFormat.Format1bppIndexed:
                            // The most significant bit of each byte is the leftmost pixel; for
                            // example, x = 10 reads byte 1 shifted right by 5. Palette entries are
                            // forced opaque.
                            v = palette[(line[x >> 3] >> (7 - (x & 7))) & 1] | 0xFF000000;
                            break;
                        case PixelFormat.Format4bppIndexed:
                            // The high nibble holds the even pixel and the low nibble the odd one.
                            v = palette[(line[x >> 1] >> ((x & 1) == 0 ? 4 : 0)) & 15] | 0xFF000000;
                            break;
                        case PixelFormat.Format8bppIndexed:
                            v = palette[line[x]] | 0xFF000000;
                            break;
                        case PixelFormat.Format16bppRgb565:
                            v = ((ushort*)line)[x];
                            // Each 5- or 6-bit field is widened to 8 bits by Expand and placed in
                            // little-endian B, G, R, A byte order.
                            v = Expand(v >> 11, 5) << 16 | Expand(v >> 5 & 63, 6) << 8 | Expand(v & 31, 5) | 0xFF000000;
                            break;
                        case PixelFormat.Format16bppRgb555:
                        case PixelFormat.Format16bppArgb1555:
                            v = ((ushort*)line)[x];
                            v = Expand(v >> 10 & 31, 5) << 16 | Expand(v >> 5 & 31, 5) << 8 | Expand(v & 31, 5) |
                                ((format == PixelFormat.Format16bppRgb555 || (v & 0x8000) != 0) ? 0xFF000000 : 0);
                            break;
                        case PixelFormat.Format24bppRgb:
                            // Bytes are stored as B, G, R and packed into a uint whose
                            // little-endian bytes are B, G, R, A.
                            v = (uint)(line[x * 3] | line[x * 3 + 1] << 8 | line[x * 3 + 2] << 16) | 0xFF000000;
                            break;
                        case PixelFormat.Format32bppRgb:
                            // The top byte of 32-bit RGB is ignored and forced opaque; the default
                            // case keeps the stored top byte as alpha.
                            v = ((uint*)line)[x] | 0xFF000000;
                            break;
                        default:
                            v = ((uint*)line)[x];
                            break;
                    }
                    *dst++ = v;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the top bits into the vacated low bits so the maximum maps to 255: 5-bit 31 gives
        /// 248 | 7 = 255, 6-bit 63 gives 252 | 3 = 255, and 5-bit 16 gives 128 | 4 = 132.
        /// </summary>
        static uint Expand(uint value, int bits)
        {
            return (value << (8 - bits)) | (value >> (2 * bits - 8));
        }

        unsafe private void ConvertYuy2(byte* src, byte* dst, int width, int height)
        {
            var matrix = ChooseColorMatrix(this._yuy2ColorMatrix, height);
            // YUY2 packs two pixels into four bytes (Y0, Cb, Y1, Cr), and an odd width rounds up;
            // for example, width 5 needs 12 bytes per row.
            int stride = (width + 1) / 2 * 4;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte* pair = src + stride * y + (x / 2) * 4;
                    // Even x takes byte 0 and odd x takes byte 2; both pixels share the Cb at byte
                    // 1 and the Cr at byte 3, centred on zero by subtracting 128.
                    double luma = pair[(x & 1) * 2], cb = pair[1] - 128, cr = pair[3] - 128;
                    if (this._yuy2Scale == Yuy2ScaleType.Compressed)
                    {
                        // Limited range is stretched to full: Y 16 becomes 0 and 235 becomes 255,
                        // and the 224-wide chroma span is widened to 255.
                        luma = (luma - 16) * 255 / 219;
                        cb = cb * 255 / 224;
                        cr = cr * 255 / 224;
                    }
                    PutYcPixel(dst, luma, cb, cr, matrix);
                    dst += 4;
                }
            }
        }

        /// <summary>
        /// Writes one opaque BGRA pixel from full-range Y (0 to 255) and Cb, Cr (-128 to 128).
        /// </summary>
        static unsafe void PutYcPixel(byte* dst, double y, double cb, double cr, Yuy2ColorMatrixType matrix)
        {
            bool bt709 = matrix == Yuy2ColorMatrixType.BT709;
            // Output bytes are B, G, R, A, using BT.709 or BT.601 inverse coefficients; for
            // example, y = 128 with cb = cr = 0 gives grey 128 in all three channels.
            dst[0] = ClampByte(y + (bt709 ? 1.8556 : 1.772) * cb);
            dst[1] = ClampByte(y - (bt709 ? 0.1873 : 0.344) * cb - (bt709 ? 0.4681 : 0.714) * cr);
            dst[2] = ClampByte(y + (bt709 ? 1.5748 : 1.402) * cr);
            dst[3] = 255;
        }

        /// <summary>
        /// 指定した範囲の音声を、<see cref="ReferenceData.WaveFormat"/> の形式で読み込みます。
        /// </summary>
        /// <returns>length サンプル分の配列。読み込めない場合は null。</returns>
        public unsafe byte[] ReadMediaFileAudio(int start, int length)
        {
            // A length of zero or less returns null before anything is allocated.
            if (this._mediaInfo == null || (this._mediaInfo.InputTypes & InputMediaFlags.Audio) == 0 || length <= 0)
            {
                return null;
            }
            var read = NativeMethods.Call<ReadAudioFunc>(this._pi->func_read_audio);
            // The result holds length samples of nBlockAlign (4) bytes each; a short read leaves
            // the tail zero-filled.
            var result = new byte[length * ReferenceData.WaveFormat.nBlockAlign];
            // Without an ACM stream the audio is already in the reference format, so the plugin
            // reads straight into the result.
            if (this._mediaAudioHandle == null)
            {
                fixed (byte* dst = result)
                {
                    return (read(this._mediaHandle, start, length, dst) > 0) ? result : null;
                }
            }

            // The source range that covers the requested samples at the source's own rate.
            var format = this._mediaInfoBase->audio_format;
            long rate = format->nSamplesPerSec, referenceRate = ReferenceData.WaveFormat.nSamplesPerSec;
            // The start is floored and the end ceiled so the source range covers the request. For
            // example, start 44100 and length 100 at 48000 Hz give srcStart 48000 and an end of
            // ceil(48108.8) = 48109, so srcLength is 109.
            long srcStart = start * rate / referenceRate;
            int srcLength = (int)(((start + length) * rate + referenceRate - 1) / referenceRate - srcStart);
            int srcSize = srcLength * format->nBlockAlign;
            // The source and destination buffers only grow, and they are reused across calls.
            if (this._mediaAudioBuffer == null || this._mediaAudioBuffer.Length < srcSize)
            {
                this._mediaAudioBuffer = new byte[srcSize];
            }
            uint dstSize;
            // acmStreamSize reports how many destination bytes srcSize source bytes can produce;
            // the destination buffer is sized from that.
            if (NativeMethods.acmStreamSize(this._mediaAudioHandle, (uint)srcSize, &dstSize, 0) != 0)
            {
                return null;
            }
            if (this._mediaAudioDecompressBuffer == null || this._mediaAudioDecompressBuffer.Length < dstSize)
            {
                this._mediaAudioDecompressBuffer = new byte[dstSize];
            }
            fixed (byte* src = this._mediaAudioBuffer)
            fixed (byte* dst = this._mediaAudioDecompressBuffer)
            {
                // The plugin may return fewer samples than asked, so only count samples are handed
                // to ACM.
                int count = read(this._mediaHandle, (int)srcStart, srcLength, src);
                if (count <= 0)
                {
                    return null;
                }
                var header = new ACMSTREAMHEADER();
                header.cbStruct = (uint)sizeof(ACMSTREAMHEADER);
                header.pbSrc = src;
                header.cbSrcLength = (uint)(count * format->nBlockAlign);
                header.pbDst = dst;
                header.cbDstLength = dstSize;
                // The header must be prepared before converting; unprepare runs even when the
                // conversion fails, before the result is checked.
                if (NativeMethods.acmStreamPrepareHeader(this._mediaAudioHandle, &header, 0) != 0)
                {
                    return null;
                }
                var converted = NativeMethods.acmStreamConvert(this._mediaAudioHandle, &header, 0);
                NativeMethods.acmStreamUnprepareHeader(this._mediaAudioHandle, &header, 0);
                if (converted != 0)
                {
                    return null;
                }
                // Copies from the first converted byte, capped at the result's length; output
                // shorter than the request leaves zeros at the end.
                Marshal.Copy((IntPtr)dst, result, 0, (int)Math.Min(header.cbDstLengthUsed, (uint)result.Length));
            }
            return result;
        }
    }
}
