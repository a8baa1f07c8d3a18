/*
 * Exposes the audio stream of a file that an AviUtl input plugin has already opened, as a child of
 * the MediaInput that shares the same InputPlugin. Project frame numbers become sample ranges
 * through the project frame rate and the sample rate in ReferenceData.WaveFormat. Each plugin read
 * sits between BeginInput and EndInput, so pushes and pops on CurrentDirectoryStack.Instance stay
 * paired.
 */
using System;
using nicoAE.Plugin.Interface;
using nicoAE.Plugin.Utils;
using sellarel.aviutl.plugins;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace sellarel.nive.aviutlPluginPorts
{
    internal class AudioMediaInput : IMediaInput, IInputChild
    {
        IMediaInput _parent;
        InputPlugin _plugin;
        IHost _host;
        long _inputCode;

        public AudioMediaInput(IMediaInput parent, InputPlugin plugin, IHost host, int id)
        {
            if (parent == null) throw new NullReferenceException("parent が null です。");
            if (plugin == null) throw new NullReferenceException("plugin が null です。");
            if (host == null) throw new NullReferenceException("host が null です。");

            if (!plugin.IsMediaFileOpened)
                throw new ArgumentException("メディアファイルが開かれていません。", "plugin");

            _parent = parent;
            _plugin = plugin;
            _host = host;

            // The high 32 bits come from the media path's hash and the low bits from id. The video
            // child (id 0) and audio child (id 1) of one file therefore get codes that differ only
            // in the low part.
            _inputCode = ((long)_plugin.MediaFilePath.GetHashCode() << 32) + id;
        }

        // CurrentDirectoryStack.Instance を操作
        private void BeginInput()
        {
            CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(this._plugin.PluginFilePath));
        }
        // CurrentDirectoryStack.Instance を操作
        private void EndInput()
        {
            CurrentDirectoryStack.Instance.Pop();
        }
    


        #region IMediaInput メンバ

        public string PluginName { get { return "AviUtl入力プラグイン利用";  } }
        public string CorrespondingType { get { return "メディアファイル (*.*)|*.*"; } }

        public string FileName { get { return this._plugin.MediaFilePath; } }

        public void Initialize(IHost host)
        {
            
        }

        public bool LoadFile(string file)
        {
            return false;
        }

        public MediaInfo GetMediaInfo()
        {
            // The first argument is the sample count times nBlockAlign, which is the byte size of
            // the whole stream. Audio has no image size or frame rate.
            int sampleCount = _plugin.MediaFileInfo.InputAudioSampleCount;

            return new MediaInfo(
                sampleCount * ReferenceData.WaveFormat.nBlockAlign,
                Size.Empty,
                MediaType.Audio,
                0);
        }

        public int GetLength()
        {
            // Converts samples to project frames and truncates: 441000 samples at 44100 Hz in a 30
            // fps project gives 441000 * 30 / 44100 = 300.
            int sampleCount = _plugin.MediaFileInfo.InputAudioSampleCount;
            // Samples Per Second と、プロジェクトのフレーム レートとの比率の積
            return (int)((double)sampleCount * _host.ProjectFrameRate / ReferenceData.WaveFormat.nSamplesPerSec);
        }

        public Bitmap GetFrame(int index)
        {
            return PluginUtils.NullImage(1, 1);
        }

        public byte[] GetAudio()
        {
            return null;
        }

        public byte[] GetFrameAudio(int index)
        {
            byte[] buffer = null;
            // The plugin's folder is pushed before the read, and EndInput in the finally block
            // pops it even if the read throws.
            BeginInput();

            // サンプリング数 ＝ フレーム／秒（フレームレート） x Sample／S（サンプリングレート）
            uint sampleRate = ReferenceData.WaveFormat.nSamplesPerSec;
            // Start and end use the same formula, so frame n ends where frame n+1 starts and no
            // sample is skipped or read twice. At 30 fps and 44100 Hz, frame 0 covers samples 0 to
            // 1470 and frame 1 covers 1470 to 2940.
            int sampleIndex = (int)((double)index / _host.ProjectFrameRate * sampleRate);
            int sampleEnd = (int)((double)(index + 1) / _host.ProjectFrameRate * sampleRate);
            int sampleCount = sampleEnd - sampleIndex;

            try
            {
                buffer = _plugin.ReadMediaFileAudio(sampleIndex, sampleCount);

            }
            finally
            {
                EndInput();

                // If the plugin returned null, this substitutes silence of the expected byte
                // length. If ReadMediaFileAudio threw, the exception still propagates.
                if (buffer == null)
                {
                    buffer = new byte[sampleCount * ReferenceData.WaveFormat.nBlockAlign];
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            // This only drops the shared reference, because the parent's CloseMediaFile disposes
            // the plugin. FileName and GetFrameAudio need _plugin, so they can't be used after
            // this.
            this._plugin = null;
        }

        public long InputCode{ get { return _inputCode; } }
        public IMediaInput Parent{ get { return _parent; } }

        #endregion
    }
}
