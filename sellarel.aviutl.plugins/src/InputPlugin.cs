/*
 * Declares the shared option and flag enums, the media-information interface, and the cdecl
 * delegate types that native plugin code can call through function pointers, together with the
 * state and helpers of the InputPlugin class. InputPlugin holds a native plugin module, its
 * function table and the strings read from it. While a media file is open, it also holds the
 * native media handle, an InputInfo snapshot, and separate video and audio conversion state built
 * around a Windows video decompressor handle and an ACM audio stream. Static helpers classify a
 * bitmap header into a VideoCodec and a GDI+ PixelFormat, and the two close helpers each release
 * one stream's conversion state.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;

namespace sellarel.aviutl.plugins
{
    /// <summary>
    /// メディア情報が含まれるフラグを表す列挙型です。
    /// </summary>
    [Flags]
    public enum InputMediaFlags
    {
        /// <summary>
        /// 音声ストリームが含まれます。
        /// </summary>
        Audio = 2,

        /// <summary>
        /// 映像ストリームが含まれます。
        /// </summary>
        Video = 1,
    }

    /// <summary>
    /// 入力プラグイン対応の入力フラグを表す列挙型です。
    /// </summary>
    [Flags]
    public enum InputFlags
    {
        /// <summary>
        /// 音声ストリームの読み込みが可能です。
        /// </summary>
        Audio = 2,

        /// <summary>
        /// 映像ストリームの読み込みが可能です。
        /// </summary>
        Video = 1,
    }

    /// <summary>
    /// 映像フレームの追加フラグを表す列挙型です。
    /// </summary>
    [Flags]
    public enum InputVideoFrameFlags
    {
        /// <summary>
        /// キーフレームです。
        /// </summary>
        KeyFrame = 1,

        /// <summary>
        /// なにもありません。通常のフレームです。
        /// </summary>
        None = 0,
    }

    /// <summary>
    /// 読み込まれたメディアの情報を表します。
    /// </summary>
    public interface IInputInfo
    {
        /// <summary>
        /// メディアに含まれるストリームを表す
        /// <see cref="InputMediaFlags"/> 列挙値を取得します。
        /// </summary>
        InputMediaFlags InputTypes { get; }

        /// <summary>
        /// 映像ストリームの幅を取得します。
        /// </summary>
        int InputImageWidth { get; }

        /// <summary>
        /// 映像ストリームの高さを取得します。
        /// </summary>
        int InputImageHeight { get; }

        /// <summary>
        /// 映像ストリームのフレームレートの分子を取得します。
        /// </summary>
        int InputImageFrameRateBase { get; }

        /// <summary>
        /// 映像ストリームのフレームレートの分母を取得します。
        /// </summary>
        int InputImageFrameRateScale { get; }

        /// <summary>
        /// 映像ストリームの総フレーム数を取得します。
        /// </summary>
        int InputImageFrameCount { get; }

        /// <summary>
        /// 音声ストリームの総サンプル数を取得します。
        /// </summary>
        int InputAudioSampleCount { get; }
    }

    /// <summary>
    /// 出力の進捗を通知する関数を表します。
    /// </summary>
    /// <param name="now">現在のフレーム番号。</param>
    /// <param name="total">総フレーム数。</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int RestTimeDispCallback(
        int now,
        int total);

    /// <summary>
    /// 中断ボタンが押されているか問う関数を表します。
    /// </summary>
    /// <returns>
    /// 中断ボタンが押されていれば true、中断ボタンが押されていなければ false を返します。
    /// </returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int IsAbortCallback();

    /// <summary>
    /// プレビューウィンドウを更新する関数を表します。
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int UpdatePreviewCallback();

    /// <summary>
    /// フレームで使われているフラグを問う関数を表します。
    /// </summary>
    /// <param name="frame">フレーム番号。</param>
    /// <returns>
    /// フレームのフラグ。
    /// </returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int GetFlagCallback(
        int frame);

    /// <summary>
    /// 画像データのポインタを取得するコマンドを発行します。
    /// </summary>
    /// <param name="frame">画像データのポインタを取得したいフレーム番号。</param>
    /// <returns>
    /// 画像データへのポインタ。
    /// </returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* GetVideoCallback(
        int frame);

    /// <summary>
    /// 指定した形式に変換された画像データのポインタを取得するコマンドを発行します。
    /// </summary>
    /// <param name="frame">画像データのポインタを取得したいフレーム番号。</param>
    /// <param name="format">取得する画像データの形式。</param>
    /// <returns>
    /// 画像データへのポインタ。
    /// </returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* GetVideoExCallback(
        int frame,
        uint format);

    /// <summary>
    /// 音声データのポインタを取得するコマンドを発行します。
    /// </summary>
    /// <param name="start">音声データ先頭のサンプル番号。</param>
    /// <param name="length">取得する音声データ数。</param>
    /// <param name="readed">実際に取得したデータ数を格納する領域へのポインタ。</param>
    /// <returns>
    /// 音声データへのポインタ。
    /// </returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* GetAudioCallback(
        int start,
        int length,
        int* readed);

    /// <summary>
    /// 映像フレームの追加フラグを表す列挙型です。
    /// </summary>
    [Flags]
    public enum OutputVideoFrameFlags
    {
        /// <summary>
        /// キーフレームです。
        /// </summary>
        KeyFrame = 1,

        /// <summary>
        /// 先頭のフレームをコピー出力している場合に立ちます。
        /// </summary>
        CopyFrame = 2,

        /// <summary>
        /// なにもありません。通常のフレームです。
        /// </summary>
        None = 0,
    }

    /// <summary>
    /// <see cref="OutputPlugin.FrameProgress"/> プロパティに設定できるデリゲートを表します。
    /// </summary>
    /// <param name="frames">現在出力しているフレーム数。</param>
    /// <param name="totalFrames">出力の対象総フレーム数。</param>
    /// <returns>
    /// ユーザーが出力中断コマンドを発行しているかどうかを示す <see cref="Boolean"/> 値。
    /// </returns>
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool FrameProgressDelegate(int frames, int totalFrames);

    /// <summary>
    /// <see cref="OutputPlugin.UpdatePreview"/> プロパティに設定できるデリゲートを表します。
    /// </summary>
    /// <returns>
    /// ユーザーが出力中断コマンドを発行しているかどうかを示す <see cref="Boolean"/> 値。
    /// </returns>
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool UpdatePreviewDelegate();

    /// <summary>
    /// YUY2画像の読み込み時に色域を変更する方法を表す列挙型です。
    /// </summary>
    public enum Yuy2ScaleType
    {
        /// <summary>
        /// 標準の色域(0～255)で読み込みます。
        /// </summary>
        Full = 0,

        /// <summary>
        /// 制限された色域(16～235)で読み込みます。
        /// </summary>
        Compressed = 1,
    }

    /// <summary>
    /// YUY2画像の読み込み時に変換に使われる色行列を表す列挙型です。
    /// </summary>
    public enum Yuy2ColorMatrixType
    {
        /// <summary>
        /// 読み込み元の設定を取得します。
        /// </summary>
        Auto = 0,

        /// <summary>
        /// SDTV 標準の色空間で読み込みます。
        /// </summary>
        BT601 = 1,

        /// <summary>
        /// HDTV 標準の色空間で読み込みます。
        /// </summary>
        BT709 = 2,
    }

    /// <summary>
    /// YUY2画像の読み込み時に色差成分を補完する方法を表す列挙型です。
    /// </summary>
    public enum Yuy2UVType
    {
        /// <summary>
        /// 左端の色差成分を右端の全体で共有します。
        /// </summary>
        LeftOrigin = 0,

        /// <summary>
        /// 右端の色差成分を左端の全体で共有します。
        /// </summary>
        RightOrigin = 1,

        /// <summary>
        /// 隣り合う左右の色差成分の平均値を分け合います。
        /// </summary>
        Average = 2,
    }

    /// <summary>
    /// 読み込みプラグインを表します。
    /// </summary>
    public partial class InputPlugin
        : IDisposable
    {
        /// <summary>
        /// Values of the bitmap header compression field: 0 means uncompressed RGB and 3 means
        /// color masks follow the 40-byte header. CalcPixelFormat and GetVideoCodec compare against
        /// these values.
        /// </summary>
        const uint BI_RGB = 0;
        const uint BI_BITFIELDS = 3;
        /// <summary>
        /// Four-character codes that GetVideoCodec matches against a handler or compression value.
        /// They are internal so the same values can be used elsewhere in the assembly.
        /// </summary>
        internal const uint FCC_YUY2 = 0x32595559;
        internal const uint FCC_YC48 = 0x38344359;

        /// <summary>
        /// Location of the loaded plugin module, returned unchanged by PluginFilePath and
        /// PluginFileName.
        /// </summary>
        string _filePath;
        string _fileName;
        unsafe HINSTANCE__* _hPlugin = null;
        unsafe INPUT_PLUGIN_TABLE* _pi = null;
        bool _pluginInitialized = false;
        /// <summary>
        /// Capabilities reported through InputTypes: 0 means neither Video (1) nor Audio (2), and a
        /// plugin that reads both streams gives 3.
        /// </summary>
        InputFlags _types = 0;
        string _pluginName;
        string _fileFilter;
        string _pluginInfo;

        /// <summary>
        /// The zero defaults select Yuy2ScaleType.Full and Yuy2ColorMatrixType.Auto. The setters
        /// store any value without checking it against the enum.
        /// </summary>
        Yuy2ScaleType _yuy2Scale = 0;
        Yuy2ColorMatrixType _yuy2ColorMatrix = 0;

        /// <summary>
        /// Native handle of the currently open media file, kept with the path given for it and a
        /// native INPUT_INFO pointer.
        /// </summary>
        unsafe void* _mediaHandle = null;
        string _mediaFilePath;
        unsafe INPUT_INFO* _mediaInfoBase = null;
        /// <summary>
        /// IsMediaFileOpened, IsMediaFileYuy2 and MediaFileInfo all read this field, so while it is
        /// null no file counts as open, whatever the other media fields hold.
        /// </summary>
        InputInfo _mediaInfo;

        /// <summary>
        /// Video conversion state: the stream's codec kind, a decompressor handle that
        /// CloseMediaFileVideo closes with ICClose, the target bitmap format, and managed byte
        /// buffers that the close helper sets to null.
        /// </summary>
        VideoCodec _mediaImageCodec = 0;
        unsafe HIC__* _mediaImageCodecHandle = null;
        unsafe BITMAPV4HEADER* _mediaImageDecompressFormat = null;
        byte[] _mediaImageBuffer = null;
        byte[] _mediaImageDecompressBuffer = null;
        byte[] _mediaImageLineSwapBuffer = null;

        /// <summary>
        /// Audio conversion state: an ACM stream handle that CloseMediaFileAudio closes with
        /// acmStreamClose, the target wave format, and managed buffers that are dropped on close.
        /// </summary>
        unsafe HACMSTREAM__* _mediaAudioHandle = null;
        unsafe tWAVEFORMATEX* _mediaAudioDecompressFormat = null;
        byte[] _mediaAudioBuffer = null;
        byte[] _mediaAudioDecompressBuffer = null;

        /// <summary>
        /// ファイナライザです。
        /// </summary>
        ~InputPlugin()
        {
            // Skipped once Dispose has suppressed finalization; otherwise it runs the same release
            // routine that Dispose uses.
            this.DisposeNoFinalizer();
        }

        /// <summary>
        /// プラグインが格納されたファイルの、完全なパスを取得します。
        /// </summary>
        public string PluginFilePath
        {
            get
            {
                return this._filePath;
            }
        }

        /// <summary>
        /// プラグインが格納されたファイルの、ファイル名を取得します。
        /// </summary>
        public string PluginFileName
        {
            get
            {
                return this._fileName;
            }
        }

        /// <summary>
        /// プラグインの入力機能の種類を取得します。
        /// </summary>
        public InputFlags InputTypes
        {
            get
            {
                return this._types;
            }
        }

        /// <summary>
        /// プラグインの名前を取得します。
        /// </summary>
        public string PluginName
        {
            get
            {
                return this._pluginName;
            }
        }

        /// <summary>
        /// プラグインがサポートする読み込みファイルの種類を取得します。
        /// </summary>
        public string FileFilter
        {
            get
            {
                return this._fileFilter;
            }
        }

        /// <summary>
        /// プラグインの情報を取得します。
        /// </summary>
        public string PluginInfo
        {
            get
            {
                return this._pluginInfo;
            }
        }

        /// <summary>
        /// プラグインが設定ダイアログを持つかどうかを示す値を取得します。
        /// </summary>
        public unsafe bool HasConfig
        {
            get
            {
                // True when the plugin table has a configuration function. Reading this
                // dereferences _pi, so the plugin table must be set before HasConfig is read.
                return this._pi->func_config != null;
            }
        }

        /// <summary>
        /// YUY2画像の読み込み時の色域の変換方法を表す値を設定または取得します。
        /// YUY2以外の読み込みには影響しません。
        /// </summary>
        public Yuy2ScaleType Yuy2Scale
        {
            get
            {
                return this._yuy2Scale;
            }

            set
            {
                // There is no validation, so a value outside the enum is stored as is.
                this._yuy2Scale = value;
            }
        }

        /// <summary>
        /// YUY2画像の読み込み時の色行列を表す値を設定または取得します。
        /// YUY2以外の読み込みには影響しません。
        /// </summary>
        public Yuy2ColorMatrixType Yuy2ColorMatrix
        {
            get
            {
                return this._yuy2ColorMatrix;
            }

            set
            {
                this._yuy2ColorMatrix = value;
            }
        }

        /// <summary>
        /// Read-only snapshot of a media file's properties, given its values when the file is
        /// opened.
        /// </summary>
        class InputInfo
            : IInputInfo
        {
            /// <summary>
            /// All fields are assigned only by the constructor, so an instance does not follow
            /// later changes to the media or to the plugin.
            /// </summary>
            InputMediaFlags _types = 0;
            int _imageWidth = 0;
            int _imageHeight = 0;
            int _imageFrameRateBase = 0;
            int _imageFrameRateScale = 0;
            int _imageFrameCount = 0;
            int _audioSampleCount = 0;

            /// <summary>
            /// Takes its arguments in IInputInfo order: stream flags, width, height, frame-rate
            /// numerator and denominator, frame count and audio sample count. For example, a base
            /// of 30000 with a scale of 1001 describes about 29.97 frames per second.
            /// </summary>
            public InputInfo(InputMediaFlags types, int width, int height, int rateBase, int rateScale, int frames, int samples)
            {
                this._types = types;
                this._imageWidth = width;
                this._imageHeight = height;
                this._imageFrameRateBase = rateBase;
                this._imageFrameRateScale = rateScale;
                this._imageFrameCount = frames;
                this._audioSampleCount = samples;
            }

            public virtual InputMediaFlags InputTypes
            {
                get
                {
                    return this._types;
                }
            }

            public virtual int InputImageWidth
            {
                get
                {
                    return this._imageWidth;
                }
            }

            public virtual int InputImageHeight
            {
                get
                {
                    return this._imageHeight;
                }
            }

            public virtual int InputImageFrameRateBase
            {
                get
                {
                    return this._imageFrameRateBase;
                }
            }

            public virtual int InputImageFrameRateScale
            {
                get
                {
                    return this._imageFrameRateScale;
                }
            }

            public virtual int InputImageFrameCount
            {
                get
                {
                    return this._imageFrameCount;
                }
            }

            public virtual int InputAudioSampleCount
            {
                get
                {
                    return this._audioSampleCount;
                }
            }
        }

        /// <summary>
        /// ファイルを開いているかどうかを示す値を取得します。
        /// ここで用いるファイルとは、メディアに備わる映像・音声ストリームではなく、
        /// プラグインに渡されたパスが指すファイルのことです。
        /// </summary>
        public bool IsMediaFileOpened
        {
            get
            {
                // The open state comes only from the info snapshot, not from _mediaHandle, so
                // opening or closing a file has to set and clear _mediaInfo along with the handle.
                return this._mediaInfo != null;
            }
        }

        /// <summary>
        /// プラグインに渡されたパスを取得します。
        /// </summary>
        public string MediaFilePath
        {
            get
            {
                return this._mediaFilePath;
            }
        }

        /// <summary>
        /// ファイルが開かれている場合、メディア情報を取得します。
        /// </summary>
        public IInputInfo MediaFileInfo
        {
            get
            {
                // Returns null when no file is open.
                return this._mediaInfo;
            }
        }

        /// <summary>
        /// 読み込んでいる映像ストリームの画像データがYUY2形式であるかどうかを示す値を取得します。
        /// </summary>
        public bool IsMediaFileYuy2
        {
            get
            {
                // Checks _mediaInfo first, so a codec value still stored from an earlier file
                // cannot report YUY2 while nothing is open.
                return this._mediaInfo != null &&
                    this._mediaImageCodec == VideoCodec.Yuy2;
            }
        }

        /// <summary>
        /// Classification of a video stream's handler code, produced by GetVideoCodec. Others
        /// covers every code except uncompressed RGB and the two four-character codes.
        /// </summary>
        enum VideoCodec
        {
            Rgb = 0,
            Yuy2 = 1,
            PixelYc = 2,
            Others = 3,
        }

        /// <summary>
        /// A DIB with a negative height stores its rows top-down, first row first, and a positive
        /// height means bottom-up rows. A null header throws ArgumentNullException instead of being
        /// dereferenced.
        /// </summary>
        static unsafe bool IsTopDownImageFormat(BITMAPV4HEADER* format)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            return format->bV4Height < 0;
        }

        /// <summary>
        /// The same test for the older header layout, reading biHeight; for example, a height of
        /// -480 means 480 rows stored top-down.
        /// </summary>
        static unsafe bool IsTopDownImageFormat(tagBITMAPINFOHEADER* format)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            return format->biHeight < 0;
        }

        /// <summary>
        /// Maps the handler or compression code: 0 (BI_RGB) gives Rgb, FCC_YUY2 gives Yuy2 and
        /// FCC_YC48 gives PixelYc. Any other value, including BI_BITFIELDS, gives Others.
        /// </summary>
        static VideoCodec GetVideoCodec(uint handler)
        {
            switch (handler)
            {
                case BI_RGB:
                    return VideoCodec.Rgb;
                case FCC_YUY2:
                    return VideoCodec.Yuy2;
                case FCC_YC48:
                    return VideoCodec.PixelYc;
                default:
                    return VideoCodec.Others;
            }
        }

        /// <summary>
        /// Chooses the GDI+ PixelFormat for a bitmap header, where infoSize is the number of bytes
        /// readable from header onward. The result is Undefined when the bit count is unsupported
        /// or when the color table or masks would not fit within infoSize.
        /// </summary>
        static unsafe PixelFormat CalcPixelFormat(tagBITMAPINFOHEADER* header, uint infoSize)
        {
            PixelFormat format = PixelFormat.Undefined;
            // Bit counts not listed here, such as 2 or 48, leave the format Undefined.
            switch (header->biBitCount)
            {
                // A bit count of 0 is treated like 24, and neither case checks biCompression.
                case 0:
                case 24:
                    format = PixelFormat.Format24bppRgb;
                    break;
                // Indexed formats need a palette of 4-byte entries after the header: 2 entries (8
                // bytes) for 1 bit, 16 (64 bytes) for 4 bits and 256 (1024 bytes) for 8 bits. With
                // a 40-byte header, an 8-bit image therefore needs an infoSize of at least 1064.
                case 1:
                    if (infoSize >= header->biSize + 8)
                    {
                        format = PixelFormat.Format1bppIndexed;
                    }
                    break;
                case 4:
                    if (infoSize >= header->biSize + 64)
                    {
                        format = PixelFormat.Format4bppIndexed;
                    }
                    break;
                case 8:
                    if (infoSize >= header->biSize + 1024)
                    {
                        format = PixelFormat.Format8bppIndexed;
                    }
                    break;
                case 16:
                    // Uncompressed 16-bit data is taken as 5-5-5. Any compression other than
                    // BI_RGB or BI_BITFIELDS leaves the result Undefined.
                    switch (header->biCompression)
                    {
                        case BI_RGB:
                            format = PixelFormat.Format16bppRgb555;
                            break;
                        case BI_BITFIELDS:
                            // 52 bytes is the 40-byte header plus three 4-byte masks for red,
                            // green and blue, which is the least that must be readable before the
                            // masks are dereferenced.
                            if (infoSize >= 52)
                            {
                                // The masks start right after the 40-byte BITMAPINFOHEADER part:
                                // they follow it, or stand inside a larger (V3 to V5) header.
                                var biRBitMask = *(uint*)((byte*)header + 40);
                                // These red, green and blue masks match the 5-5-5 layout. The
                                // fourth mask is read as alpha only when biSize is at least 56 (40
                                // plus four masks), so a header that large with an alpha mask of
                                // 0x8000 yields ARGB1555 and anything else yields RGB555.
                                if (biRBitMask == 0x7C00 &&
                                    *((uint*)((byte*)header + 40) + 1) == 0x03e0 &&
                                    *((uint*)((byte*)header + 40) + 2) == 0x001f)
                                {
                                    const int BiTotalSize = 56;
                                    if (header->biSize >= BiTotalSize &&
                                        *((uint*)((byte*)header + 40) + 3) == 0x8000)
                                    {
                                        format = PixelFormat.Format16bppArgb1555;
                                    }
                                    else
                                    {
                                        format = PixelFormat.Format16bppRgb555;
                                    }
                                }
                                else if (biRBitMask == 0xF800 &&
                                         *((uint*)((byte*)header + 40) + 1) == 0x07E0 &&
                                         *((uint*)((byte*)header + 40) + 2) == 0x001f)
                                {
                                    // The 5-6-5 masks give Format16bppRgb565, and any other mask
                                    // combination stays Undefined.
                                    format = PixelFormat.Format16bppRgb565;
                                }
                            }
                            break;
                    }
                    break;
                // 32-bit uncompressed data maps to Format32bppRgb, with the fourth byte of each
                // pixel not treated as alpha.
                case 32:
                    switch (header->biCompression)
                    {
                        case BI_RGB:
                            format = PixelFormat.Format32bppRgb;
                            break;
                        case BI_BITFIELDS:
                            // Under the same 52-byte rule, only masks with red at bits 16–23,
                            // green at bits 8–15 and blue at bits 0–7 are recognized. An alpha
                            // mask of 0xFF000000 in a header of at least 56 bytes gives
                            // Format32bppArgb, the recognized masks otherwise give Format32bppRgb,
                            // and other masks stay Undefined.
                            if (infoSize >= 52)
                            {
                                var biRBitMask = *(uint*)((byte*)header + 40);
                                if (biRBitMask == 0x00FF0000 &&
                                    *((uint*)((byte*)header + 40) + 1) == 0x0000FF00 &&
                                    *((uint*)((byte*)header + 40) + 2) == 0x000000FF)
                                {
                                    const int BiTotalSize = 56;
                                    if (header->biSize >= BiTotalSize &&
                                        *((uint*)((byte*)header + 40) + 3) == 0xFF000000)
                                    {
                                        format = PixelFormat.Format32bppArgb;
                                    }
                                    else
                                    {
                                        format = PixelFormat.Format32bppRgb;
                                    }
                                }
                            }
                            break;
                    }
                    break;
            }
            return format;
        }

        /// <summary>
        /// この <see cref="InputPlugin"/> の現在の値を表す文字列を返します。
        /// </summary>
        /// <returns><see cref="Object.ToString"/> メソッドを参照してください。</returns>
        public override string ToString()
        {
            // Returns _pluginName as is, so the result is null while that field is unset.
            return this._pluginName;
        }

        /// <summary>
        /// Drops the managed video buffers for the garbage collector and closes the decompressor.
        /// The handle is nulled after ICClose so a second call skips the close instead of closing
        /// the same handle again.
        /// </summary>
        unsafe private void CloseMediaFileVideo()
        {
            this._mediaImageDecompressBuffer = null;
            this._mediaImageBuffer = null;
            this._mediaImageLineSwapBuffer = null;
            if (this._mediaImageCodecHandle != null)
            {
                NativeMethods.ICClose(this._mediaImageCodecHandle);
                this._mediaImageCodecHandle = null;
            }
        }

        /// <summary>
        /// Same pattern for audio: acmStreamClose is passed 0 as its flags, and nulling the handle
        /// afterward makes a repeated call skip the close.
        /// </summary>
        unsafe private void CloseMediaFileAudio()
        {
            this._mediaAudioDecompressBuffer = null;
            this._mediaAudioBuffer = null;
            if (this._mediaAudioHandle != null)
            {
                NativeMethods.acmStreamClose(this._mediaAudioHandle, 0);
                this._mediaAudioHandle = null;
            }
        }

        /// <summary>
        /// リソースを開放します。
        /// </summary>
        /// <param name="disposing"><paramref name="disposing"/> に <see cref="Boolean.True"/> を指定して呼び出した場合、このメソッド内から他のインスタンスを参照します。<paramref name="disposing"/> に <see cref="Boolean.False"/> を指定した場合、このメソッド内からのみアンマネージリソースの開放を行います。</param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposing flag is not consulted, so explicit disposal and finalization release
            // the same resources in the same way.
            this.DisposeNoFinalizer();
        }

        /// <summary>
        /// このオブジェクトが使用しているすべてのリソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // Releases first and then suppresses finalization, so the finalizer does not run the
            // release routine a second time.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
