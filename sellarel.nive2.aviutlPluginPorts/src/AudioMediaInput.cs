/*
 * Exposes the audio stream of a media file that an AviUtl input plugin has already opened as one
 * NiVE2 input child. The parent MediaInput creates it with that open plugin. The length in seconds
 * is the plugin's sample count divided by the shared wave format's sample rate. GetAudio brackets
 * each plugin read with BeginInput and EndInput, reports memory use to CacheManager, and returns a
 * zero-filled buffer when the plugin gives no data. The plugin is shared with the parent and any
 * video sibling, so Dispose only drops the reference and the parent disposes the plugin.
 */
using System;
using System.Linq;

using System.IO;
using System.Drawing;
using System.Windows.Forms;

using NiVE2;
using NiVE2.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using sellarel.aviutl;
using sellarel.aviutl.plugins;

namespace sellarel.nive2.aviutlPluginPorts
{
    internal class AudioMediaInput : InputChild
    {

        /// <summary>
        /// The plugin must already have a media file open, because Length is computed here once
        /// from its info. For example, 441000 samples at a SampleRate of 44100 give a Length of
        /// 10.0 seconds.
        /// </summary>
        public AudioMediaInput(InputBase parent, InputPlugin plugin, int id)
        {
            if (parent == null) { throw new NullReferenceException("parent が null です。"); }
            if (plugin == null) { throw new NullReferenceException("plugin が null です。"); }
            if (plugin.IsMediaFileOpened == false) { throw new ArgumentException("メディアファイルが開かれていません。", "plugin"); }

            _parent = parent;
            _plugin = plugin;
            _childCode = id;

            // 内部変数を初期化
            IInputInfo info = _plugin.MediaFileInfo;
            // Both operands are cast to double so the division keeps fractional seconds instead of
            // truncating.
            _length = (double)info.InputAudioSampleCount / (double)SampleRate;

        }

        /// <summary>
        /// サンプリングレート
        /// </summary>
        private static uint SampleRate = ReferenceData.WaveFormat.nSamplesPerSec;

        InputBase _parent;
        InputPlugin _plugin;
        int _childCode;
        double _length;

        /// <summary>
        /// 入力プラグインに対して操作を開始する前に呼び出す
        /// </summary>
        private void BeginInput()
        {
            // Makes the plugin's own folder current while it runs. Every push must be matched by
            // EndInput in a finally block, or the stack is left unbalanced.
            CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));
        }
        /// <summary>
        /// 入力プラグインに対して操作を終了した後に呼び出す
        /// </summary>
        private void EndInput()
        {
            CurrentDirectoryStack.Instance.Pop();
        }


        public override int ChildCode
        {
            get { return _childCode; }
        }

        public override string MediaName
        {
            get { return Path.GetFileName(FileName) + "(audio)"; }
        }

        public override bool HaveVideo
        {
            get { return false; }
        }

        public override bool HaveAudio
        {
            get { return true; }
        }

        public override bool IsImage
        {
            get { return false; }
        }

        public override double Length
        {
            get { return _length; }
        }

        public override InputBase Parent
        {
            get { return _parent; }
        }

        public override MediaInfo GetMedaiInfo()
        {
            // The rate argument is the sample rate. The three flags (false, true, false) agree
            // with HaveVideo, HaveAudio and IsImage, and the size is empty because there is no
            // picture.
            return new MediaInfo(_length, (double)SampleRate, false, true, false, Size.Empty);
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            // Audio has no editable properties, so it returns empty arrays rather than null.
            return new PropertyBase[0];
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[0];
        }

        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            return RectangleF.Empty;
        }


        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            byte[] dst = null;
            // The size is in bytes, because length counts sample frames and nBlockAlign is the
            // bytes per frame across all channels. For example, 1024 samples with nBlockAlign 4
            // give 4096 bytes.
            long dataSize = length * ReferenceData.WaveFormat.nBlockAlign;
            try
            {
                // Pushed before touching MediaFileInfo, because that read is also a plugin call.
                this.BeginInput();
                // The start sample is clamped so that pos + length does not run past the end of
                // the file, and to 0 when length is larger than the whole sample count.
                int pos = Math.Max(0, Math.Min((int)(time * SampleRate), _plugin.MediaFileInfo.InputAudioSampleCount - length));

                // AviUtl入力プラグインからデータを受け取る時点でメモリを消費する
                CacheManager.Manager.DemandTemporalMemory(dataSize);
                // The plugin returns the sample bytes, or null when the read fails.
                dst = _plugin.ReadMediaFileAudio(pos, length);
            }
            finally
            {
                // Runs in finally so the directory is popped even when the read throws.
                this.EndInput();

                // When there is no data, a buffer of the requested size is substituted, so the
                // caller still gets silence of the right length.
                if (dst == null)
                {
                    // 要求失敗！
                    CacheManager.Manager.DemandTemporalMemory(dataSize);
                    dst = new byte[dataSize];
                    Array.Clear(dst, 0, dst.Length);
                }
                // The buffer is registered with its byte length in either case, whether it holds
                // real samples or silence.
                CacheManager.Manager.AddWeakCache(dst, dst.Length);

            }
            return dst;
        }


        public override string CorrespondingType
        {
            get { return "メディアファイル (*.*)|*.*"; }
        }

        public override string FileName
        {
            get
            {
                // Once Dispose has cleared _plugin, the file name becomes empty.
                if (_plugin != null)
                {
                    return _plugin.MediaFilePath;
                }
                return "";
            }
        }

        public override void Initialize()
        {
        }


        public override bool Load(string file)
        {
            return false;
        }

        public override InputChild[] GetChildInput()
        {
            // An already split stream is its own only child.
            InputChild[] children = new InputChild[1];
            children[0] = this;
            return children;
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        public override string PluginName
        {
            get { return "AviUtl入力プラグイン利用"; }
        }

        public override string Author
        {
            get { return "山田 太郎"; }
        }

        public override string InfoLink
        {
            get { return "http://www.plugin-author.example/"; }
        }

        public override string Description
        {
            get { return "AviUtlの入力プラグイン(*.aui)を利用してメディアファイルを読み込みます。"; }
        }

        public override void Dispose()
        {
            // Only the reference is cleared, because the plugin is disposed by
            // MediaInput.CloseMediaFile after all children.
            _plugin = null;
        }
    }
}
