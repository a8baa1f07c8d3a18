/*
 * Acts as a container input for AviUtl input plugins. LoadFile closes any earlier file and may
 * show a dialog for the media file and an ordered plugin list, which it saves in LibraryConfig. It
 * then tries the plugins in order and wraps the first one that opens the file in a VideoMediaInput
 * and/or AudioMediaInput. Its own media methods return empty values, and callers get the real
 * streams through GetInputs. A flag file next to the application turns the dialog off, and the
 * saved list is then used directly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using nicoAE.Plugin.Interface;
using nicoAE.Plugin.Utils;
using sellarel.aviutl.plugins;
using sellarel.nive2.aviutlPluginPorts;


namespace sellarel.nive.aviutlPluginPorts
{
    /// <summary>
    /// AviUtl用入力プラグインのようなクラスを生成するクラス
    /// </summary>
    public class MediaInput : IMediaInput2
    {
        #region ユーティリティ メソッド

        static bool IsDialogNotShown()
        {
            // Only the file's existence counts as the flag, not its content.
            return File.Exists(DialogNotShownFlagFilePath);
        }


        static void SetDialogNotShown(bool notShown)
        {
            // Creates an empty file and closes the handle at once. File.Delete does not throw when
            // the file is already absent.
            if (notShown)
                File.Create(DialogNotShownFlagFilePath).Close();
            else
                File.Delete(DialogNotShownFlagFilePath);
        }


        /// <summary>
        /// プラグインファイルを列挙して、<paramref name="mediaFile"/> を開ける、最初に現れたプラグインを開く
        /// </summary>
        static InputPlugin OpenMediaFileForEach(string mediaFile, string[] pluginFiles)
        {
            InputPlugin plugin = null;

            // Each candidate is constructed and asked to open the file while its own folder is
            // pushed. The pop runs in finally, including after break.
            foreach (string pluginFile in pluginFiles)
            {
                try
                {
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(pluginFile));
                    plugin = new InputPlugin(pluginFile);

                    // A plugin that refuses the file is disposed and the next one is tried.
                    if (plugin.OpenMediaFile(mediaFile))
                        break;
                    else
                    {
                        plugin.Dispose();
                        plugin = null;
                    }
                }
                catch
                {
                    // Any exception from a plugin is swallowed here, so one broken plugin doesn't
                    // stop the search. If none succeeds, or the array is empty, null is returned.
                    if (plugin != null)
                    {
                        plugin.Dispose();
                        plugin = null;
                    }
                }
                finally
                {
                    CurrentDirectoryStack.Instance.Pop();
                }
            }
            // The caller owns the returned plugin, which still has the media file open.
            return plugin;
        }


        /// <summary>
        /// メディアファイルを閉じます。
        /// </summary>
        void CloseMediaFile()
        {
            // Children are disposed before the plugin because they hold references to it.
            if (this._mediaInputs != null)
            {
                foreach (IMediaInput input in _mediaInputs)
                    input.Dispose();
                
                _mediaInputs.Clear();
            }

            if (this._plugin != null)
            {
                try
                {
                    // The plugin is disposed with its folder pushed, like every other call into
                    // it. If Dispose throws, _plugin stays set.
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(this._plugin.PluginFilePath));
                    this._plugin.Dispose();
                    this._plugin = null;
                }
                finally
                {
                    CurrentDirectoryStack.Instance.Pop();
                }
            }
        }


        #endregion


        #region IMediaInput2 メンバ

        public IMediaInput[] GetInputs()
        {
            // Returns a copy, so callers can't change the child list.
            if (_mediaInputs != null)
                return _mediaInputs.ToArray();
            
            return null;
        }

        #endregion


        #region IMediaInput メンバ 

        public string PluginName { get { return "AviUtl入力プラグイン利用"; } }
        public string CorrespondingType { get { return "メディアファイル (*.*)|*.*"; } }

        public string FileName
        {
            get
            {
                if (_plugin != null)
                    return _plugin.MediaFilePath;
                
                return "";
            }
        }

        public void Initialize(IHost host)
        {
            // Must run before LoadFile. LoadFile reads LibraryConfig.Datas, and the child
            // constructors throw when _host is null.
            _host = host;
            LibraryConfig.Datas.Load();
        }

        public bool LoadFile(string file)
        {
            bool result = false;

            CloseMediaFile();
            _plugin = null;

            // This is null when nothing is saved under the key or the stored value isn't a string
            // array.
            string[] pluginFileNames = LibraryConfig.Datas[PluginFileListKeyName] as string[];

            // ダイアログ表示していないなら、前回の設定でロードしてみる
            if (!IsDialogNotShown())
            {
                // The dialog appears only when the flag file is absent. When it exists, the saved
                // plugin list is used without asking.
                bool cancel = false;
                List<FileInfo> loadedFiles = null;
                if (pluginFileNames != null)
                {
                    loadedFiles = new List<FileInfo>(pluginFileNames.Length);

                    foreach (string pluginFileName in pluginFileNames)
                    {
                        loadedFiles.Add(new FileInfo(pluginFileName));
                    }
                }
                
                using (MediaInputConfigDialog dlg = new MediaInputConfigDialog())
                {
                    dlg.MediaFilePath = file;
                    if (loadedFiles != null)
                        dlg.PluginFiles = loadedFiles;

                    // On OK, the user may have changed the media file. The plugin list is replaced
                    // and saved, and the flag file is written or removed from the checkbox.
                    cancel = dlg.ShowDialog() != DialogResult.OK;
                    if (!cancel)
                    {
                        file = dlg.MediaFilePath;

                        pluginFileNames = new string[dlg.PluginFiles.Count];
                        for (int count = 0; count < pluginFileNames.Length; count++)
                            pluginFileNames[count] = dlg.PluginFiles[count].FullName;
                        
                        LibraryConfig.Datas[PluginFileListKeyName] = pluginFileNames;
                        LibraryConfig.Datas.Save();

                        SetDialogNotShown(dlg.IsNotShownChecked);
                    }
                }

                // Cancel returns false after the previous file has already been closed.
                if (cancel)
                    return false;
            }

            // With no saved list and the dialog off, nothing is opened and the result is false.
            if (pluginFileNames != null)
            {
                // 列挙して開く
                _plugin = OpenMediaFileForEach(file, pluginFileNames);
            }

            // レイヤー作成
            if (_plugin != null)
            {
                // The ids 0 for video and 1 for audio become the low part of each child's
                // InputCode.
                InputMediaFlags flag = _plugin.MediaFileInfo.InputTypes;

                if ((flag & InputMediaFlags.Video) != 0)
                    _mediaInputs.Add(new VideoMediaInput(this, _plugin, _host, 0));

                if ((flag & InputMediaFlags.Audio) != 0)
                    _mediaInputs.Add(new AudioMediaInput(this, _plugin, _host, 1));

                // This is true only if at least one child was created. A plugin reporting neither
                // flag stays open until the next CloseMediaFile or Dispose.
                result = _mediaInputs.Count > 0;
            }
            return result;
        }

        public MediaInfo GetMediaInfo()
        {
            // The container reports nothing itself. Frames, audio and lengths come from the
            // children.
            return new MediaInfo();
        }

        public int GetLength()
        {
            return 0;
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
            return null;
        }

        public void Dispose()
        {
            CloseMediaFile();
        }

        #endregion


        #region メンバ変数

        /// <summary>
        /// ロードするプラグイン ファイルを列挙したの設定ファイルのキー名
        /// </summary>
        static readonly string PluginFileListKeyName = typeof(MediaInput).Name + ":PluginFileList";

        /// <summary>
        /// ダイアログを表示しない、というフラグ ファイルのパス
        /// </summary>
        static readonly string DialogNotShownFlagFilePath =
            Path.Combine(Application.StartupPath, typeof(MediaInput).FullName + ".NODIALOG");

        IHost _host;
        InputPlugin _plugin;

        List<IMediaInput> _mediaInputs = new List<IMediaInput>();

        #endregion

    }
}
