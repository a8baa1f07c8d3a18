/*
 * Declares the output capability flags and IOutputInfo, the interface an export job implements to
 * supply frames, audio, frame flags and progress delegates, plus the state and plumbing of
 * OutputPlugin. During a job, the class keeps the job in _nowInfo and keeps a native OUTPUT_INFO
 * block that holds function pointers to seven delegates kept alive by GCHandles, so native plugin
 * code calls back into methods that forward to _nowInfo. Frame and audio data are staged in native
 * buffers that only grow. EndOutput requests an abort, waits for output to finish, frees buffers,
 * callbacks and the native block, and then clears _nowInfo.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace sellarel.aviutl.plugins
{
    /// <summary>
    /// プラグイン対応の出力フラグを表す列挙型です。
    /// </summary>
    [Flags]
    public enum OutputFlags
    {
        /// <summary>
        /// 出力できるストリームがありません。
        /// </summary>
        None = 0,

        /// <summary>
        /// 映像ストリームが存在している必要があります。
        /// </summary>
        Video = 1,

        /// <summary>
        /// 音声ストリームが存在している必要があります。
        /// </summary>
        Audio = 2,
    }

    /// <summary>
    /// 現在の映像ストリームとプラグイン固有の設定を用いて、映像データを取得するメソッドを持ち、タスクの状態と進捗を取得するメソッドを持つ、
    /// 出力情報保持オブジェクトの情報を表します。
    /// </summary>
    public interface IOutputInfo
    {
        /// <summary>
        /// 読み込みプラグインが出力可能であるストリームを表す
        /// <see cref="OutputFlags"/> 列挙値を取得します。
        /// </summary>
        OutputFlags OutputTypes { get; }

        /// <summary>
        /// 映像ストリームの幅を表す、0以上の値を取得します。
        /// </summary>
        int OutputImageWidth { get; }

        /// <summary>
        /// 映像ストリームの高さを表す、0以上の値を取得します。
        /// </summary>
        int OutputImageHeight { get; }

        /// <summary>
        /// 映像ストリームのフレームレートの分子を表す、0以上の値を取得します。
        /// </summary>
        int OutputImageFrameRateBase { get; }

        /// <summary>
        /// 映像ストリームのフレームレートの分母を表す、0以上の値を取得します。
        /// </summary>
        int OutputImageFrameRateScale { get; }

        /// <summary>
        /// 映像ストリームの総フレーム数を表す、0以上の値を取得します。
        /// </summary>
        int OutputImageFrameCount { get; }

        /// <summary>
        /// 映像データのサイズを表す、0以上の値を取得します。
        /// </summary>
        int OutputImageFrameSize { get; }

        /// <summary>
        /// 音声の標本化周波数を表す、0以上の値を取得します。
        /// </summary>
        int OutputAudioSampleRate { get; }

        /// <summary>
        /// 音声のチャンネル数を表す、0以上の値を取得します。
        /// </summary>
        int OutputAudioChannel { get; }

        /// <summary>
        /// 音声ストリームの総サンプル数を表す、0以上の値を取得します。
        /// </summary>
        int OutputAudioSampleCount { get; }

        /// <summary>
        /// 音声データのサイズを表す、0以上の値を取得します。
        /// </summary>
        int OutputAudioSampleSize { get; }

        /// <summary>
        /// 出力先のファイルパスを表す文字列を取得します。
        /// </summary>
        string OutputFilePath { get; }

        /// <summary>
        /// 出力処理が中断されたかどうかを示す値を取得します。
        /// </summary>
        bool IsOutputAborted { get; }

        /// <summary>
        /// 指定されたフレームの映像データを取得します。
        /// </summary>
        /// <param name="frame">
        /// <see cref="OutputImageFrameCount"/> より小さい、0以上の値を指定します。
        /// </param>
        /// <returns>
        /// 映像データが格納された配列を返します。
        /// </returns>
        byte[] GetOutputImage(int frame);

        /// <summary>
        /// 指定されたサンプル範囲の音声データを取得します。
        /// </summary>
        /// <param name="start">
        /// <see cref="OutputAudioSampleCount"/> より小さい、0以上の値を指定します。
        /// </param>
        /// <param name="length">
        /// start + length が <see cref="OutputAudioSampleCount"/> より小さい、0以上の値を指定します。
        /// </param>
        /// <returns>
        /// 音声データが格納された配列を返します。
        /// </returns>
        byte[] GetOutputAudio(int start, int length);

        /// <summary>
        /// 指定されたフレームのフラグを取得します。
        /// </summary>
        /// <param name="frame">
        /// フラグを取得したい、>= 0 の値を持つフレーム番号。
        /// </param>
        /// <returns>
        /// フラグが格納された <see cref="OutputVideoFrameFlags"/> 列挙値を返します。
        /// </returns>
        OutputVideoFrameFlags GetVideoFrameFlags(int frame);

        /// <summary>
        /// 現在のフレームが、出力対象として総フレーム中の何フレーム目であるか、総フレーム数を取得し、
        /// 中断ボタンが押下されているかどうかも問うデリゲートを取得、設定します。
        /// </summary>
        FrameProgressDelegate FrameProgress { get; set; }

        /// <summary>
        /// AviUtlのプレビューを更新し、中断ボタンが押下されているかどうかも問うデリゲートを取得、設定します。
        /// </summary>
        UpdatePreviewDelegate UpdatePreview { get; set; }
    }

    /// <summary>
    /// 出力プラグインを表します。
    /// </summary>
    public partial class OutputPlugin
        : IDisposable
    {
        /// <summary>
        /// Module path and name; PluginConfigFilePath builds the settings file name from _fileName.
        /// </summary>
        string _filePath;
        string _fileName;
        /// <summary>
        /// The native module and function table are shared through a reference count. EndPlugin and
        /// DisposeNoFinalizer decrement _piRefCount and clear both pointers once it falls below 1.
        /// </summary>
        unsafe HINSTANCE__* _hPlugin = null;
        unsafe OUTPUT_PLUGIN_TABLE* _pi = null;
        int _piRefCount = 0;
        OutputFlags _types = 0;
        string _pluginName;
        string _fileFilter;
        string _pluginInfo;
        /// <summary>
        /// HasConfig returns this stored value and does not read _pi.
        /// </summary>
        bool _hasConfig = false;
        /// <summary>
        /// The zero defaults select Full, Auto and LeftOrigin, and the setters accept any value.
        /// </summary>
        Yuy2ScaleType _yuy2Scale = 0;
        Yuy2ColorMatrixType _yuy2ColorMatrix = 0;
        Yuy2UVType _yuy2UV = 0;

        /// <summary>
        /// The running job. Every callback method below dereferences it without a null check, so
        /// native code may call back only while a job is set.
        /// </summary>
        IOutputInfo _nowInfo = null;
        /// <summary>
        /// Native block handed to the plugin. EndOutput frees its savefile string with
        /// Marshal.FreeHGlobal and frees the block itself with NativeMethods.Delete.
        /// </summary>
        unsafe OUTPUT_INFO* _nowInfoValue = null;
        Yuy2ScaleType _nowYuy2Scale;
        Yuy2ColorMatrixType _nowYuy2ColorMatrix;
        Yuy2UVType _nowYuy2UV;

        /// <summary>
        /// Native staging buffers and their allocated capacities in bytes; a capacity can be larger
        /// than the latest request needed.
        /// </summary>
        unsafe byte* _nowImage = null;
        uint _nowImageSize = 0;
        unsafe byte* _nowAudio = null;
        uint _nowAudioSize = 0;
        /// <summary>
        /// _outputing and _outputed mark native output as running and as finished. EndOutput waits
        /// on _outputed, and _forceAbort makes IsAbortProcess report 1.
        /// </summary>
        bool _outputing = false;
        bool _outputed = false;
        bool _forceAbort = false;
        /// <summary>
        /// Each GCHandle keeps one callback delegate reachable so that its function pointer in
        /// OUTPUT_INFO stays valid. _callbackAlloced records whether all seven handles are
        /// allocated.
        /// </summary>
        GCHandle _handleGetVideo;
        GCHandle _handleGetAudio;
        GCHandle _handleIsAbort;
        GCHandle _handleRestTimeDisp;
        GCHandle _handleGetFlag;
        GCHandle _handleUpdatePreview;
        GCHandle _handleGetVideoEx;
        bool _callbackAlloced = false;

        /// <summary>
        /// プラグインの設定データフォルダのパスを取得します。
        /// </summary>
        public static readonly string ConfigDataDirPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"sellarel-home\" + typeof(OutputPlugin).Namespace);

        /// <summary>
        /// Ends the current job, if there is one, and then counts _piRefCount down to 0. For a
        /// count of 3, the loop passes 2 and 1 and clears _pi and _hPlugin on reaching 0; a count
        /// already at 0 leaves the pointers untouched.
        /// </summary>
        unsafe private void DisposeNoFinalizer()
        {
            if (this._nowInfo != null)
            {
                this.EndOutput(this._nowInfo);
            }
            while (this._piRefCount > 0)
            {
                this._piRefCount--;
                if (this._piRefCount < 1)
                {
                    this._piRefCount = 0;
                    this._pi = null;
                    this._hPlugin = null;
                }
            }
        }

        /// <summary>
        /// ファイナライザです。
        /// </summary>
        ~OutputPlugin()
        {
            // Runs the same release routine as Dispose, and is skipped once Dispose has suppressed
            // finalization.
            this.DisposeNoFinalizer();
        }

        /// <summary>
        /// Releases one reference: from 2 the count becomes 1 and the table stays, and from 1 it
        /// becomes 0 and _pi and _hPlugin are cleared. A count of 0 drops to -1, is reset to 0, and
        /// the pointers are cleared again.
        /// </summary>
        unsafe private void EndPlugin()
        {
            this._piRefCount--;
            if (this._piRefCount < 1)
            {
                this._piRefCount = 0;
                this._pi = null;
                this._hPlugin = null;
            }
        }

        /// <summary>
        /// Reports 1 when EndOutput has forced an abort or the job reports itself aborted, and 0
        /// otherwise, as an int because the callback signature returns int.
        /// </summary>
        private int IsAbortProcess()
        {
            return (this._forceAbort || this._nowInfo.IsOutputAborted) ? 1 : 0;
        }

        /// <summary>
        /// Returns 0 when the job's progress delegate returns false, and 1 when it returns true or
        /// no delegate is set. For example, frame 10 of 100 with a delegate that returns false
        /// yields 0.
        /// </summary>
        private int RestTimeDispProcess(int now, int total)
        {
            FrameProgressDelegate d = this._nowInfo.FrameProgress;
            if (d != null)
            {
                if (!d(now, total))
                    return 0;
            }
            return 1;
        }

        /// <summary>
        /// Passes the job's flags straight through as an int: None gives 0, KeyFrame 1, CopyFrame
        /// 2, and both together 3.
        /// </summary>
        private int GetFlagProcess(int frame)
        {
            return (int)this._nowInfo.GetVideoFrameFlags(frame);
        }

        /// <summary>
        /// Same mapping as RestTimeDispProcess: the result is 0 only when a delegate is set and
        /// returns false.
        /// </summary>
        private int UpdatePreviewProcess()
        {
            UpdatePreviewDelegate d = this._nowInfo.UpdatePreview;
            if (d != null)
            {
                if (!d())
                    return 0;
            }
            return 1;
        }

        /// <summary>
        /// Converts the 3-byte-per-pixel image at src into three 16-bit values per pixel in
        /// _nowImage, keeping the source row order and packing output rows back to back.
        /// </summary>
        unsafe private void PutPixelYcData(byte* src)
        {
            var width = this._nowInfo.OutputImageWidth;
            var height = this._nowInfo.OutputImageHeight;
            // Output row size in bytes is three shorts per pixel, so a width of 1920 gives 11520
            // bytes per row and a buffer of 11520 times the height.
            var widthSize = (uint)(width * 6);

            InitNowImage(widthSize * (uint)height);

            // Source rows are padded to a multiple of 4 bytes: width 3 gives ((4*3)/4)<<2 = 12
            // bytes for 9 bytes of pixels, width 1 gives 4 bytes for 3, and width 4 gives exactly
            // 12.
            int srcLineWidth = ((width + 1) * 3 / 4) << 2; // 幅×3バイトを4の倍数に切り上げ

            uint destPos = 0;
            byte* srcPtrPrev = src;
            for (int y = height; y > 0; --y)
            {
                byte* srcPtr = srcPtrPrev;
                short* destPtr = (short*)(this._nowImage + destPos);
                // Each output value is a sum of three fixed-point products. Adding a constant and
                // shifting right by 10 divides by 1024 with rounding, and the second and third
                // values subtract from small constants, so they can be negative.
                for (int x = width; x > 0; --x)
                {
                    // Each source pixel's bytes are read in blue, green, red order.
                    int b = *(srcPtr++);
                    int g = *(srcPtr++);
                    int r = *(srcPtr++);

                    *(destPtr++) = (short)(((g * 9655) + 585 >> 10) + ((r * 4918) + 354 >> 10) + ((b * 1875) + 523 >> 10));
                    *(destPtr++) = (short)(((515 - (g * 5449)) >> 10) + ((240 - (r * 2775)) >> 10) + ((b * 8224) + 256 >> 10));
                    *(destPtr++) = (short)(((110 - (g * 6887)) >> 10) + ((646 - (b * 1337)) >> 10) + ((r * 8224) + 256 >> 10));
                }
                // The source advances by the padded stride, while the destination advances by the
                // unpadded widthSize.
                srcPtrPrev += srcLineWidth;
                destPos += widthSize;
            }
        }

        /// <summary>
        /// Grow-only: the buffer is reallocated only when none exists or its capacity is smaller
        /// than size. Requests of 1000, 800 and 1200 bytes allocate 1000, keep that block, and then
        /// free it and allocate 1200; old contents are not copied.
        /// </summary>
        unsafe private void InitNowImage(uint size)
        {
            if (this._nowImage == null || this._nowImageSize < size)
            {
                if (this._nowImage != null)
                {
                    NativeMethods.FreeMemory(this._nowImage);
                }
                this._nowImage = (byte*)NativeMethods.AllocMemory(size);
                this._nowImageSize = size;
            }
        }

        /// <summary>
        /// The same grow-only rule, applied to the audio buffer.
        /// </summary>
        unsafe private void InitNowAudio(uint size)
        {
            if (this._nowAudio == null || this._nowAudioSize < size)
            {
                if (this._nowAudio != null)
                {
                    NativeMethods.FreeMemory(this._nowAudio);
                }
                this._nowAudio = (byte*)NativeMethods.AllocMemory(size);
                this._nowAudioSize = size;
            }
        }

        /// <summary>
        /// Creates the seven delegates only once. Later calls do nothing until FreeOutputCallbacks
        /// clears _callbackAlloced, so repeated setup reuses the same handles.
        /// </summary>
        unsafe private void AllocOutputCallbacks()
        {
            if (!this._callbackAlloced)
            {
                this._handleGetVideo = GCHandle.Alloc(new GetVideoCallback(this.GetVideoProcess));
                this._handleGetAudio = GCHandle.Alloc(new GetAudioCallback(this.GetAudioProcess));
                this._handleIsAbort = GCHandle.Alloc(new IsAbortCallback(this.IsAbortProcess));
                this._handleRestTimeDisp = GCHandle.Alloc(new RestTimeDispCallback(this.RestTimeDispProcess));
                this._handleGetFlag = GCHandle.Alloc(new GetFlagCallback(this.GetFlagProcess));
                this._handleUpdatePreview = GCHandle.Alloc(new UpdatePreviewCallback(this.UpdatePreviewProcess));
                this._handleGetVideoEx = GCHandle.Alloc(new GetVideoExCallback(this.GetVideoExProcess));
                this._callbackAlloced = true;
            }
        }

        /// <summary>
        /// After the handles are freed, the delegates can be collected and their function pointers
        /// must not be called. This is why EndOutput frees them only after waiting for output to
        /// finish.
        /// </summary>
        private void FreeOutputCallbacks()
        {
            if (this._callbackAlloced)
            {
                this._handleGetVideo.Free();
                this._handleGetAudio.Free();
                this._handleIsAbort.Free();
                this._handleRestTimeDisp.Free();
                this._handleGetFlag.Free();
                this._handleUpdatePreview.Free();
                this._handleGetVideoEx.Free();
                this._callbackAlloced = false;
            }
        }

        /// <summary>
        /// Makes sure the delegates exist, then stores a native function pointer for each one in
        /// the OUTPUT_INFO block. These pointers stay valid as long as the GCHandles keep the
        /// delegates alive.
        /// </summary>
        unsafe private void SetupOutputCallbacks(OUTPUT_INFO* oi)
        {
            this.AllocOutputCallbacks();
            oi->func_get_video =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleGetVideo.Target).ToPointer();
            oi->func_get_audio =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleGetAudio.Target).ToPointer();
            oi->func_is_abort =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleIsAbort.Target).ToPointer();
            oi->func_rest_time_disp =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleRestTimeDisp.Target).ToPointer();
            oi->func_get_flag =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleGetFlag.Target).ToPointer();
            oi->func_update_preview =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleUpdatePreview.Target).ToPointer();
            oi->func_get_video_ex =
                Marshal.GetFunctionPointerForDelegate((Delegate)this._handleGetVideoEx.Target).ToPointer();
        }

        /// <summary>
        /// Acts only when info is the current job; any other value, including null, is ignored. The
        /// result is false in every case.
        /// </summary>
        unsafe private bool EndOutput(IOutputInfo info)
        {
            if (this._nowInfo != null && this._nowInfo == info)
            {
                // Set before the wait so that IsAbortProcess reports 1 and a running plugin can
                // stop.
                this._forceAbort = true;
                if (!this._outputed && this._outputing)
                {
                    // Polls every millisecond until the output is marked finished. If output is
                    // not marked as running, there is no wait.
                    while (!this._outputed)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }

                // The buffers are freed only after the wait, so the plugin cannot still be reading
                // them when they are released.
                if (this._nowImage != null)
                {
                    NativeMethods.FreeMemory(this._nowImage);
                    this._nowImage = null;
                }
                this._nowImageSize = 0;
                if (this._nowAudio != null)
                {
                    NativeMethods.FreeMemory(this._nowAudio);
                    this._nowAudio = null;
                }
                this._nowAudioSize = 0;
                this.FreeOutputCallbacks();
                if (this._nowInfoValue != null)
                {
                    // The path string must have come from a Marshal HGlobal allocation, because it
                    // is released with FreeHGlobal.
                    if (this._nowInfoValue->savefile != null)
                    {
                        Marshal.FreeHGlobal((IntPtr)this._nowInfoValue->savefile);
                    }
                    NativeMethods.Delete(this._nowInfoValue);
                    this._nowInfoValue = null;
                }
                // Cleared last, after the callbacks are freed, because the callback methods
                // dereference this field.
                this._nowInfo = null;
            }
            return false;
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
        /// プラグインが次にロードする設定ファイルの完全なパスを取得します。
        /// </summary>
        public string PluginConfigFilePath
        {
            get
            {
                // The settings file lives in ConfigDataDirPath and is named after the plugin file
                // with .auoconf appended, so sample.auo maps to sample.auo.auoconf.
                return Path.Combine(ConfigDataDirPath, this._fileName + ".auoconf");
            }
        }

        /// <summary>
        /// プラグインの出力機能の種類を取得します。
        /// </summary>
        public OutputFlags OutputTypes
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
        /// プラグインがサポートする出力ファイルの種類を取得します。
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
        public bool HasConfig
        {
            get
            {
                return this._hasConfig;
            }
        }

        /// <summary>
        /// YUY2画像の出力時の色域の変換方法を表す値を設定または取得します。
        /// YUY2以外の出力には影響しません。
        /// </summary>
        public Yuy2ScaleType Yuy2Scale
        {
            get
            {
                return this._yuy2Scale;
            }

            set
            {
                this._yuy2Scale = value;
            }
        }

        /// <summary>
        /// YUY2画像の出力時の色行列を表す値を設定または取得します。
        /// YUY2以外の出力には影響しません。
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
        /// YUY2画像の出力時の左右の色差成分の補完方法を表す値を設定または取得します。
        /// YUY2以外の出力には影響しません。
        /// </summary>
        public Yuy2UVType Yuy2UV
        {
            get
            {
                return this._yuy2UV;
            }

            set
            {
                this._yuy2UV = value;
            }
        }

        /// <summary>
        /// この <see cref="OutputPlugin"/> の現在の値を表す文字列を返します。
        /// </summary>
        /// <returns><see cref="Object.ToString"/> メソッドを参照してください。</returns>
        public override string ToString()
        {
            // Returns _pluginName unchanged, which is null while it is unset.
            return this._pluginName;
        }

        /// <summary>
        /// リソースを開放します。
        /// </summary>
        /// <param name="disposing"><paramref name="disposing"/> に <see cref="Boolean.True"/> を指定して呼び出した場合、このメソッド内から他のインスタンスを参照します。<paramref name="disposing"/> に <see cref="Boolean.False"/> を指定した場合、このメソッド内からのみアンマネージリソースの開放を行います。</param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposing flag is ignored, and both paths run DisposeNoFinalizer.
            this.DisposeNoFinalizer();
        }

        /// <summary>
        /// このオブジェクトが使用しているすべてのリソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // Releases first, then suppresses finalization so the finalizer does not repeat the
            // release.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
