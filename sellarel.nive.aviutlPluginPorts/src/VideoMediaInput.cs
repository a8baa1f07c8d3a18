/*
 * Exposes the video stream of a file that an AviUtl input plugin has already opened, as a child of
 * MediaInput sharing its InputPlugin. Frame counts and indices are converted between the media
 * rate, taken as InputImageFrameRateBase divided by InputImageFrameRateScale, and the project
 * frame rate. Each plugin read is wrapped in BeginInput and EndInput. Audio requests return null.
 */
using System;
using nicoAE.Plugin.Interface;
using nicoAE.Plugin.Utils;
using sellarel.aviutl.plugins;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace sellarel.nive.aviutlPluginPorts
{
    internal class VideoMediaInput : IMediaInput, IInputChild
    {
        IMediaInput _parent;
        InputPlugin _plugin;
        IHost _host;
        long _inputCode;

        public VideoMediaInput(IMediaInput parent, InputPlugin plugin, IHost host, int id)
        {
            if (parent == null) throw new NullReferenceException("parent が null です。");
            if (plugin == null) throw new NullReferenceException("plugin が null です。");
            if (host == null) throw new NullReferenceException("host が null です。");

            if(!plugin.IsMediaFileOpened)
                throw new ArgumentException("メディアファイルが開かれていません。", "plugin");

            _parent = parent;
            _plugin = plugin;
            _host = host;

            // The id is 0 for this child, so its code differs from the audio child's of the same
            // file only in the low bits.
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
            IInputInfo info = this._plugin.MediaFileInfo;

            // The frame rate is base over scale. For example, 30000 / 1001 gives about 29.97.
            return new MediaInfo(
                info.InputImageFrameCount,
                new Size(info.InputImageWidth, info.InputImageHeight),
                MediaType.Video,
                (double)info.InputImageFrameRateBase / (double)info.InputImageFrameRateScale);
        }

        public int GetLength()
        {
            // Converts the media frame count to project frames and truncates. For example, 300
            // frames at base 15 and scale 1 in a 30 fps project gives 300 * 30 * 1 / 15 = 600.
            IInputInfo info = this._plugin.MediaFileInfo;

            // Media Frame Rate と、プロジェクトのフレーム レートとの比率の積
            double coeff = _host.ProjectFrameRate * info.InputImageFrameRateScale / info.InputImageFrameRateBase;

            return (int)((double)info.InputImageFrameCount * coeff);
        }

        public Bitmap GetFrame(int index)
        {
            Bitmap output = null;
            BeginInput();

            IInputInfo info = this._plugin.MediaFileInfo;
            int width = info.InputImageWidth;
            int height = info.InputImageHeight;

            try
            {
                double rate = (double)info.InputImageFrameRateBase / (double)info.InputImageFrameRateScale;
                // Maps the project frame index to the media frame to read.
                int targetIndex = PluginUtils.FrameIndex(rate, _host.ProjectFrameRate, index);
                byte[] buffer = _plugin.ReadMediaFileImage(targetIndex);

                if (buffer != null)
                {
                    // At 32 bits per pixel a row is width * 4 bytes, so one copy fills the whole
                    // locked area. The buffer must hold at least width * 4 * height bytes, for
                    // example 1,228,800 bytes at 640x480.
                    output = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    BitmapData data = output.LockBits(
                        new Rectangle(0, 0, width, height),
                        ImageLockMode.WriteOnly,
                        PixelFormat.Format32bppArgb);

                    Marshal.Copy(buffer, 0, data.Scan0, width * 4 * height);

                    output.UnlockBits(data);
                }
            }
            finally
            {
                EndInput();

                // A null read gives a blank image of the media's size. If the read threw, the
                // exception propagates after EndInput.
                if (output == null)
                {
                    output = PluginUtils.NullImage(width, height);
                }
            }

            return output;
        }

        public byte[] GetAudio()
        {
            return null;
        }

        public byte[] GetFrameAudio(int index)
        {
            return null;
        }

        public void Dispose()
        {
            // This only drops the shared reference, because the parent disposes the plugin.
            // FileName, GetMediaInfo, GetLength and GetFrame need _plugin afterwards.
            this._plugin = null;
        }

        public long InputCode{ get { return _inputCode; } }
        public IMediaInput Parent{ get { return _parent; } }

        #endregion
    }
}
