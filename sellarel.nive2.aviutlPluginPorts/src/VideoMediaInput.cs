/*
 * Exposes the video stream of a media file opened by an AviUtl input plugin as one NiVE2 input
 * child. The constructor derives the frame rate from the plugin's rate base and scale, and the
 * length from the frame count. GetImage first applies the YUY2 range and colour-matrix properties
 * to the shared plugin. It then reads the frame for the given time and copies its 32-bit pixels
 * into a GDI+ Bitmap. When the composition's resolution rate changes the size, it redraws the
 * frame with bicubic scaling, and it wraps the result in an NBitmap. On failure it returns a blank
 * NBitmap of the output size, and each result is registered with the cache. The YUY2 controls are
 * offered only when the plugin reports a YUY2 source.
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
    internal class VideoMediaInput : InputChild
    {
        InputBase _parent;
        InputPlugin _plugin;
        int _childCode;
        double _length;
        double _frameRate;

        /// <summary>
        /// The plugin must already have a media file open. For example, a rate base of 30000 and a
        /// scale of 1001 give about 29.97 fps, so 300 frames last about 10.01 seconds.
        /// </summary>
        public VideoMediaInput(InputBase parent, InputPlugin plugin, int id)
        {
            if (parent == null) { throw new NullReferenceException("parent が null です。"); }
            if (plugin == null) { throw new NullReferenceException("plugin が null です。"); }
            if (plugin.IsMediaFileOpened == false) { throw new ArgumentException("メディアファイルが開かれていません。", "plugin"); }

            _parent = parent;
            _plugin = plugin;
            _childCode = id;

            // 内部変数を初期化
            IInputInfo info = _plugin.MediaFileInfo;
            // Both operands are cast to double so that rates such as 30000/1001 are not truncated
            // to 29.
            _frameRate = (double)info.InputImageFrameRateBase / (double)info.InputImageFrameRateScale;
            _length = info.InputImageFrameCount / _frameRate;
        }


        /// <summary>
        /// 入力プラグインに対して操作を開始する前に呼び出す
        /// </summary>
        private void BeginInput()
        {
            // Makes the plugin's folder current for the calls that follow. It must be matched by
            // EndInput in a finally block.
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
            get { return Path.GetFileName(FileName) + "(video)"; }
        }

        public override bool HaveVideo
        {
            get { return true; }
        }

        public override bool HaveAudio
        {
            get { return false; }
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
            IInputInfo info = _plugin.MediaFileInfo;
            // The rate argument is the frame rate, and the size is the source pixel size, before
            // any resolution rate is applied.
            return new MediaInfo(_length, _frameRate, true, false, false, new Size(info.InputImageWidth, info.InputImageHeight));
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            PropertyBase[] defProp = new PropertyBase[2];
            // The default index 1 selects the compressed range. Selected is cast straight to
            // Yuy2ScaleType in GetImage, so the order of the choices must match that enum.
            defProp[0] = new SelectableProperty("YUY2スケール", 1, new string[] {
                "フルレンジ(Y,U,V=0～255)",
                "圧縮レンジ(Y=16～235; U,V=16～240)"});
            // The default index 0 is automatic. This list's order must likewise match
            // Yuy2ColorMatrixType, and both property names must match the keys GetControl and
            // GetImage use.
            defProp[1] = new SelectableProperty("YUY2色域", 0, new string[] {
                "自動(縦幅で判別)",
                "BT.601(SD画質向け)",
                "BT.709(HD画質向け)"});

            return defProp;
        }

        public override PropertyEditControlBase[] GetControl()
        {
            // The controls are hidden when the plugin is gone or the source is not YUY2. The two
            // properties still exist, because GetDefaultProperty always returns both.
            if (_plugin == null || _plugin.IsMediaFileYuy2 == false)
            {
                return new PropertyEditControlBase[0];
            }
            PropertyEditControlBase[] conts = new PropertyEditControlBase[2];
            conts[0] = new SelectablePropertyEditControl("YUY2スケール");
            conts[1] = new SelectablePropertyEditControl("YUY2色域");
            return conts;
        }

        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            // The bounds are not rounded, unlike the bitmap in GetImage. For example, 1366 wide at
            // rate 0.5 gives 683.0, and 1366 at 0.75 gives 1024.5.
            IInputInfo info = _plugin.MediaFileInfo;

            // 解像度倍率を適用した大きさを返す
            return new RectangleF(0, 0,
                (float)(info.InputImageWidth * composition.ResolutionRate),
                (float)(info.InputImageHeight * composition.ResolutionRate));
        }

        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            NBitmap result = null;

            int scale = ((SelectableProperty)property["YUY2スケール"]).Selected;
            int colorMatrix = ((SelectableProperty)property["YUY2色域"]).Selected;

            // These are set on the shared plugin before every read, so each frame is decoded with
            // the settings of the layer asking for it.
            _plugin.Yuy2Scale = (Yuy2ScaleType)scale;
            _plugin.Yuy2ColorMatrix = (Yuy2ColorMatrixType)colorMatrix;

            IInputInfo info = _plugin.MediaFileInfo;
            int width = info.InputImageWidth;
            int height = info.InputImageHeight;

            // 出力解像度を計算
            double rate = composition.ResolutionRate;
            // Adding 0.5 before truncating rounds to the nearest pixel. For example, 1366 at rate
            // 0.75 is 1024.5, which becomes 1025.
            int outW = (int)((double)width * rate + 0.5);
            int outH = (int)((double)height * rate + 0.5);
            // 入出解像度が異なるかどうか
            bool resized = !(outW == width && outH == height);

            // Each pixel takes 4 bytes of 32-bit ARGB, so 1920x1080 needs 8294400 bytes.
            long byteCount = width * height * 4;
            long outByteCount = outW * outH * 4;
            try
            {
                this.BeginInput();
                // 1フレーム単位に丸める
                int pos = Math.Min((int)(time * _frameRate), info.InputImageFrameCount - 1);

                // The outer scope covers the plugin's frame buffer, and the nested one covers the
                // Bitmap copy made from it.
                using (new CacheLocker(byteCount))
                {
                    byte[] imageData = _plugin.ReadMediaFileImage(pos);

                    if (imageData != null)
                    {
                        using (new CacheLocker(byteCount))
                        {
                            //Bitmapに置き換え
                            using (Bitmap mediaBmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                            {
                                //32bit BitmapのDIB領域をロック
                                System.Drawing.Imaging.BitmapData mediaBmpData = mediaBmp.LockBits(new Rectangle(0, 0, width, height),
                                                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                //Bitmapの32Bit値をコピー
                                System.Runtime.InteropServices.Marshal.Copy(imageData, 0, mediaBmpData.Scan0, width * 4 * height);
                                // The bitmap must be unlocked before GDI+ can draw from it or hand
                                // it to NBitmap.
                                mediaBmp.UnlockBits(mediaBmpData);
                                mediaBmpData = null;

                                // リサンプルが必要な場合
                                if (resized)
                                {
                                    using (new CacheLocker(outByteCount))
                                    {
                                        using (Bitmap outBmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                                        {
                                            // 高品質拡縮
                                            using (Graphics gr = Graphics.FromImage(outBmp))
                                            {
                                                // SourceCopy writes source pixels, alpha included,
                                                // instead of blending them over the new transparent
                                                // bitmap.
                                                gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                                gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                                // The draw is made at the source size and scaled by rate.
                                                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                                gr.ScaleTransform((float)rate, (float)rate, System.Drawing.Drawing2D.MatrixOrder.Append);
                                                gr.DrawImage(mediaBmp, 0, 0, width, height);
                                            }

                                            // The output size is reported before the NBitmap is
                                            // built from the temporary GDI+ bitmap, which the
                                            // using block then disposes.
                                            CacheManager.Manager.DemandTemporalMemory(outByteCount);
                                            result = new NBitmap(outBmp);
                                        }
                                    }
                                }
                                else
                                {
                                    // No scaling is needed, so the full-size byte count is
                                    // reported and the frame is wrapped directly.
                                    CacheManager.Manager.DemandTemporalMemory(byteCount);
                                    result = new NBitmap(mediaBmp);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally so the directory is popped even when reading or drawing throws.
                this.EndInput();

                // A null read or an exception before this point leaves result null. In that case a
                // blank frame of the output size is returned, so compositing still gets a
                // correctly sized image.
                if (result == null)
                {
                    CacheManager.Manager.DemandTemporalMemory(outByteCount);
                    result = new NBitmap(outW, outH);
                }
                // Every returned frame, real or blank, is registered with the cache under its own
                // data size.
                CacheManager.Manager.AddWeakCache(result, result.DataSize);
            }

            return result;
        }


        public override string CorrespondingType
        {
            get { return "メディアファイル (*.*)|*.*"; }
        }

        public override string FileName
        {
            get
            {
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
            // Only the reference is cleared, because MediaInput disposes the shared plugin. After
            // this, FileName is empty and GetControl returns no controls.
            _plugin = null;
        }
    }
}
