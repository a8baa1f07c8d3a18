/*
 * Loads an AviUtl output plugin, gives it back the settings block it saved earlier, and runs
 * exports. Execute builds a native OUTPUT_INFO from an IOutputInfo, has SetupOutputCallbacks fill
 * in its callbacks and calls func_output. GetVideoProcess, GetVideoExProcess and GetAudioProcess
 * produce data from the current info in the shapes of the video, extended video and audio
 * requests, writing into the reused _nowImage and _nowAudio buffers. The YUY2 settings are copied
 * at the start of each run, so changing them mid-export does not affect that run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace sellarel.aviutl.plugins
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int OutputFunc(OUTPUT_INFO* oip);

    /// <summary>
    /// Used for both config_get and config_set; config_get called with a null pointer and size zero
    /// returns the size it needs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int ConfigDataFunc(void* data, int size);

    public partial class OutputPlugin
    {
        /// <summary>
        /// 出力プラグインを読み込み、初期化して、前回の設定データを渡します。
        /// </summary>
        /// <param name="path">プラグインファイルのパス。</param>
        /// <exception cref="BadImageFormatException">出力プラグインではない場合。</exception>
        public unsafe OutputPlugin(string path)
        {
            this._filePath = Path.GetFullPath(path);
            this._fileName = Path.GetFileName(this._filePath);
            HINSTANCE__* module;
            this._pi = (OUTPUT_PLUGIN_TABLE*)NativeMethods.LoadPluginTable(this._filePath, "GetOutputPluginTable", out module);
            this._hPlugin = module;
            // Counts the instance's own hold on the plugin table; Execute adds one for each
            // running export.
            this._piRefCount = 1;
            this._types = (OutputFlags)this._pi->flag;
            this._pluginName = Marshal.PtrToStringAnsi((IntPtr)this._pi->name);
            this._fileFilter = NativeMethods.ToFileFilter(this._pi->filefilter);
            this._pluginInfo = Marshal.PtrToStringAnsi((IntPtr)this._pi->information);
            this._hasConfig = this._pi->func_config != null;
            // Unlike InputPlugin, the init result is ignored here.
            if (this._pi->func_init != null)
            {
                NativeMethods.Call<InitFunc>(this._pi->func_init)();
            }
            // The block saved by an earlier ShowConfig is handed back right after init.
            if (this._pi->func_config_set != null && File.Exists(this.PluginConfigFilePath))
            {
                var data = File.ReadAllBytes(this.PluginConfigFilePath);
                fixed (byte* p = data)
                {
                    NativeMethods.Call<ConfigDataFunc>(this._pi->func_config_set)(p, data.Length);
                }
            }
        }

        /// <summary>
        /// プラグインの設定ダイアログを表示し、設定データを <see cref="PluginConfigFilePath"/> に保存します。
        /// </summary>
        public unsafe bool ShowConfig(IntPtr owner)
        {
            if (this._pi->func_config == null)
            {
                return false;
            }
            // The settings block is saved even when the dialog reports no change.
            bool result = NativeMethods.Call<ConfigFunc>(this._pi->func_config)(owner, (IntPtr)this._hPlugin) != 0;
            if (this._pi->func_config_get != null)
            {
                var get = NativeMethods.Call<ConfigDataFunc>(this._pi->func_config_get);
                // The first call with null and zero only asks for the size, and the second fills
                // the array.
                var data = new byte[get(null, 0)];
                fixed (byte* p = data)
                {
                    get(p, data.Length);
                }
                Directory.CreateDirectory(ConfigDataDirPath);
                File.WriteAllBytes(this.PluginConfigFilePath, data);
            }
            return result;
        }

        /// <summary>
        /// 出力情報のデータをプラグインに出力させます。
        /// </summary>
        /// <returns>プラグインが出力に成功した場合は true。</returns>
        public unsafe bool Execute(IOutputInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // Per-run state read during the plugin's requests is reset before the call.
            this._nowInfo = info;
            this._forceAbort = false;
            this._outputing = false;
            this._outputed = false;
            // Snapshots the YUY2 choices so they stay fixed for the whole run.
            this._nowYuy2Scale = this._yuy2Scale;
            this._nowYuy2ColorMatrix = this._yuy2ColorMatrix;
            this._nowYuy2UV = this._yuy2UV;

            // Zero-filled, so any callback SetupOutputCallbacks does not set stays null.
            var oi = (OUTPUT_INFO*)NativeMethods.AllocMemory((uint)sizeof(OUTPUT_INFO));
            this._nowInfoValue = oi;
            oi->flag = (int)info.OutputTypes;
            oi->w = info.OutputImageWidth;
            oi->h = info.OutputImageHeight;
            oi->rate = info.OutputImageFrameRateBase;
            oi->scale = info.OutputImageFrameRateScale;
            oi->n = info.OutputImageFrameCount;
            oi->size = info.OutputImageFrameSize;
            oi->audio_rate = info.OutputAudioSampleRate;
            oi->audio_ch = info.OutputAudioChannel;
            oi->audio_n = info.OutputAudioSampleCount;
            oi->audio_size = info.OutputAudioSampleSize;
            oi->savefile = (sbyte*)Marshal.StringToHGlobalAnsi(info.OutputFilePath);
            this.SetupOutputCallbacks(oi);
            // Incremented before the call. The finally then runs EndOutput and EndPlugin even if
            // func_output throws, and _outputed is set before either runs.
            this._piRefCount++;
            try
            {
                this._outputing = true;
                return NativeMethods.Call<OutputFunc>(this._pi->func_output)(oi) != 0;
            }
            finally
            {
                this._outputed = true;
                this.EndOutput(info);
                this.EndPlugin();
            }
        }

        /// <summary>
        /// The info's top-down BGR24 frame, rows padded to 4 bytes, as a bottom-up DIB.
        /// </summary>
        unsafe private void* GetVideoProcess(int frame)
        {
            var data = this._nowInfo.GetOutputImage(frame);
            if (data == null)
            {
                return null;
            }
            int height = this._nowInfo.OutputImageHeight;
            // Rounds each row up to a multiple of 4 bytes; for example, width 5 gives 15 bytes,
            // rounded up to 16.
            int stride = (this._nowInfo.OutputImageWidth * 3 + 3) & ~3;
            this.InitNowImage((uint)(stride * height));
            for (int y = 0; y < height; y++)
            {
                // Source row y goes to row height - 1 - y, which makes the image bottom-up. The
                // data must hold stride × height bytes, or Marshal.Copy throws.
                Marshal.Copy(data, stride * y, (IntPtr)(this._nowImage + stride * (height - 1 - y)), stride);
            }
            return this._nowImage;
        }

        /// <summary>
        /// Format 0 is the DIB of GetVideoProcess; YUY2 and YC48 come top-down; others give null.
        /// </summary>
        unsafe private void* GetVideoExProcess(int frame, uint format)
        {
            if (format == 0)
            {
                return this.GetVideoProcess(frame);
            }
            // Any format other than zero, YUY2 or YC48 gets null.
            if (format != InputPlugin.FCC_YUY2 && format != InputPlugin.FCC_YC48)
            {
                return null;
            }
            var data = this._nowInfo.GetOutputImage(frame);
            if (data == null)
            {
                return null;
            }
            fixed (byte* src = data)
            {
                if (format == InputPlugin.FCC_YC48)
                {
                    this.PutPixelYcData(src);
                }
                else
                {
                    this.PutPixelYuy2Data(src);
                }
            }
            return this._nowImage;
        }

        /// <summary>
        /// Converts a top-down BGR24 frame into YUY2 with the scale, matrix and chroma choice
        /// taken for this run.
        /// </summary>
        unsafe private void PutPixelYuy2Data(byte* src)
        {
            int width = this._nowInfo.OutputImageWidth;
            int height = this._nowInfo.OutputImageHeight;
            // For width 5, each source row is 16 bytes and each YUY2 row is (5 + 1) / 2 × 4 = 12
            // bytes.
            int srcLineWidth = (width * 3 + 3) & ~3;
            int destLineWidth = (width + 1) / 2 * 4;
            this.InitNowImage((uint)(destLineWidth * height));

            var matrix = InputPlugin.ChooseColorMatrix(this._nowYuy2ColorMatrix, height);
            // Luma weights are kr for red and kb for blue; green gets the remainder, 1 - kr - kb.
            double kr = (matrix == Yuy2ColorMatrixType.BT709) ? 0.2126 : 0.299;
            double kb = (matrix == Yuy2ColorMatrixType.BT709) ? 0.0722 : 0.114;
            bool compressed = this._nowYuy2Scale == Yuy2ScaleType.Compressed;
            // Limited range maps Y as 16 + Y × 219 / 255, so white 255 becomes 235 and black stays
            // 16.
            double yScale = compressed ? 219.0 / 255 : 1, yOffset = compressed ? 16 : 0;
            // Chroma is scaled to 224 / 255; pure blue under BT.601 gives cb of about 127.5, which
            // becomes 128 + 112 = 240.
            double cScale = compressed ? 224.0 / 255 : 1;

            for (int y = 0; y < height; y++)
            {
                byte* dest = this._nowImage + destLineWidth * y;
                for (int x = 0; x < width; x += 2)
                {
                    byte* left = src + srcLineWidth * y + x * 3;
                    // With an odd width, the last pixel also serves as its own right neighbour.
                    byte* right = (x + 1 < width) ? left + 3 : left;
                    // Source bytes are B, G, R, so left[2] is red and left[0] is blue.
                    double yLeft = kr * left[2] + (1 - kr - kb) * left[1] + kb * left[0];
                    double yRight = kr * right[2] + (1 - kr - kb) * right[1] + kb * right[0];
                    // Chroma of the left pixel, the right pixel or both.
                    double b = left[0], r = left[2], luma = yLeft;
                    if (this._nowYuy2UV == Yuy2UVType.RightOrigin)
                    {
                        b = right[0];
                        r = right[2];
                        luma = yRight;
                    }
                    else if (this._nowYuy2UV == Yuy2UVType.Average)
                    {
                        b = (left[0] + right[0]) / 2.0;
                        r = (left[2] + right[2]) / 2.0;
                        luma = (yLeft + yRight) / 2;
                    }
                    double cb = (b - luma) / (2 * (1 - kb));
                    // Chroma spans about ±127.5 before scaling; the bytes are written as Y0, Cb,
                    // Y1, Cr, the order ConvertYuy2 reads.
                    double cr = (r - luma) / (2 * (1 - kr));
                    *(dest++) = InputPlugin.ClampByte(yOffset + yLeft * yScale);
                    *(dest++) = InputPlugin.ClampByte(128 + cb * cScale);
                    *(dest++) = InputPlugin.ClampByte(yOffset + yRight * yScale);
                    *(dest++) = InputPlugin.ClampByte(128 + cr * cScale);
                }
            }
        }

        /// <summary>
        /// Hands the info's audio to the plugin, with the count of whole samples it holds.
        /// </summary>
        unsafe private void* GetAudioProcess(int start, int length, int* readed)
        {
            var data = this._nowInfo.GetOutputAudio(start, length);
            int sampleSize = this._nowInfo.OutputAudioSampleSize;
            // Counts only whole samples the data holds; for example, 1000 bytes with a sample size
            // of 4 and a length of 300 give min(300, 250) = 250.
            int count = (data == null || sampleSize <= 0) ? 0 : Math.Min(length, data.Length / sampleSize);
            *readed = count;
            // When there is no data or no whole sample, the plugin gets null with a count of zero.
            if (count <= 0)
            {
                return null;
            }
            this.InitNowAudio((uint)(count * sampleSize));
            Marshal.Copy(data, 0, (IntPtr)this._nowAudio, count * sampleSize);
            return this._nowAudio;
        }
    }
}
