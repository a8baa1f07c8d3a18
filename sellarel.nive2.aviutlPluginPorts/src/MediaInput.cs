/*
 * Opens a media file through the first of a user-configured list of AviUtl input plugins that
 * accepts it, then splits it into video and audio children. Load may show a configuration dialog
 * first, unless a flag file exists beside the application. That dialog saves the plugin list to
 * LibraryConfig. The same open plugin is then handed to a VideoMediaInput (child code 0) and/or an
 * AudioMediaInput (child code 1). This class owns that plugin: CloseMediaFile disposes the
 * children and then the plugin, and it runs at the start of every Load and in Dispose. Each call
 * into a plugin is wrapped in a CurrentDirectoryStack push and pop of that plugin's folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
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
    public class MediaInput : InputBase
    {
        /// <summary>
        /// Holds zero to two children created by Load and emptied by CloseMediaFile. GetChildInput
        /// hands out a copy of it.
        /// </summary>
        private List<InputChild> _inputChildren = new List<InputChild>();

        /// <summary>
        /// AviUtlの入力プラグイン
        /// </summary>
        InputPlugin _plugin;

        /// <summary>
        /// 入力プラグイン一覧ファイルのパスに使うKEY
        /// </summary>
        private static readonly string PluginFileListKeyName = typeof(MediaInput).Name + ":PluginFileList";
        /// <summary>
        /// ダイアログ表示の有無をコントロールするフラグファイルのパス
        /// </summary>
        private static readonly string DialogNotShownFlagFilePath = Path.Combine(Application.StartupPath, typeof(MediaInput).FullName + ".NODIALOG");

        private static bool IsDialogNotShown()
        {
            return File.Exists(DialogNotShownFlagFilePath);
        }
        private static void SetDialogNotShown(bool notShown)
        {
            // Passing true creates an empty file, and Close releases the handle at once. Passing
            // false deletes it, and File.Delete does not fail when the file is already absent.
            if (notShown)
            {
                File.Create(DialogNotShownFlagFilePath).Close();
                return;
            }
            File.Delete(DialogNotShownFlagFilePath);
        }

        /// <summary>
        /// Tries the plugins in array order and returns the first one whose OpenMediaFile succeeds,
        /// still open. Plugins that decline or throw are disposed and skipped, so one broken plugin
        /// does not end the search. The result is null when none accept or the array is empty.
        /// </summary>
        private static InputPlugin OpenMediaFileForEach(string mediaFile, string[] pluginFiles)
        {
            InputPlugin plugin = null;

            foreach (string pluginFile in pluginFiles)
            {
                try
                {
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(pluginFile));

                    plugin = new InputPlugin(pluginFile);
                    if (plugin.OpenMediaFile(mediaFile))
                    {
                        // The break leaves plugin holding the open instance, and the finally below
                        // still pops the directory.
                        break;
                    }

                    plugin.Dispose();
                    plugin = null;
                }
                catch (Exception)
                {
                    if (plugin != null)
                    {
                        plugin.Dispose();
                        plugin = null;
                    }
                }
                finally
                {
                    // This pop runs for every plugin tried, matching the push at the top of the
                    // loop body.
                    CurrentDirectoryStack.Instance.Pop();
                }
            }
            return plugin;
        }

        private void CloseMediaFile()
        {
            if (_inputChildren != null)
            {
                // Children are disposed before the plugin. They only drop their references, so the
                // plugin they share is then disposed exactly once here.
                foreach (InputChild child in _inputChildren)
                {
                    child.Dispose();
                }
                _inputChildren.Clear();
            }

            if (_plugin != null)
            {
                try
                {
                    // The plugin is disposed with its own folder current, the same as its other
                    // calls.
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));
                    _plugin.Dispose();
                    _plugin = null;
                }
                finally
                {
                    CurrentDirectoryStack.Instance.Pop();
                }
            }
        }

        public override string CorrespondingType
        {
            get
            {
                return "メディアファイル (*.*)|*.*";
            }
        }

        /// <summary>
        /// ファイル名を取得する
        /// </summary>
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
            // Loads the stored settings so that Load can read the saved plugin list.
            LibraryConfig.Datas.Load();
        }

        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        /// <param name="file">読み込むファイル名</param>
        /// <returns>ファイルの読み込みに成功した場合はtrueを返す。</returns>
        public override bool Load(string file)
        {
            bool result = false;
            // Any previously opened file and its children are released before a new file is tried.
            CloseMediaFile();
            _plugin = null;
            // The result is null when no list was ever saved, or when the stored value is not a
            // string array.
            string[] pluginFiles = LibraryConfig.Datas[PluginFileListKeyName] as string[];

            // With the flag file present, the dialog is skipped and the saved list is used as it
            // is.
            if (IsDialogNotShown() == false)
            {
                bool isCancel = false;
                List<FileInfo> currentPluginFiles = null;
                if (pluginFiles != null)
                {
                    currentPluginFiles = new List<FileInfo>(pluginFiles.Length);
                    foreach (string pluginFile in pluginFiles)
                    {
                        currentPluginFiles.Add(new FileInfo(pluginFile));
                    }
                }
                using (var dialog = new MediaInputConfigDialog())
                {
                    // ダイアログ表示
                    dialog.MediaFilePath = file;
                    if (currentPluginFiles != null)
                    {
                        dialog.PluginFiles = currentPluginFiles;
                    }
                    // Any result other than OK counts as a cancel, and nothing is saved.
                    isCancel = (dialog.ShowDialog() != DialogResult.OK);
                    if (isCancel == false)
                    {
                        // The dialog may change the media path. The chosen plugin list is saved at
                        // once, and the checkbox decides whether the dialog appears next time.
                        file = dialog.MediaFilePath;
                        pluginFiles = new string[dialog.PluginFiles.Count];
                        for (int i = 0; i < pluginFiles.Length; i++)
                        {
                            pluginFiles[i] = dialog.PluginFiles[i].FullName;
                        }
                        LibraryConfig.Datas[PluginFileListKeyName] = pluginFiles;
                        LibraryConfig.Datas.Save();
                        SetDialogNotShown(dialog.IsNotShownChecked);
                    }
                }

                if (isCancel)
                {
                    // キャンセルは処理終了
                    return false;
                }
            }


            // If no list exists, for example because the dialog is suppressed before anything was
            // saved, no plugin is tried and Load returns false.
            if (pluginFiles != null)
            {
                _plugin = OpenMediaFileForEach(file, pluginFiles);
            }

            if (_plugin != null)
            {
                // これで再生が可能な筈
                IInputInfo info = _plugin.MediaFileInfo;
                var mediaFlags = info.InputTypes;

                // Child codes are fixed per stream type. An audio-only file yields a single child
                // with code 1, not 0.
                if ((mediaFlags & InputMediaFlags.Video) != 0)
                {
                    _inputChildren.Add(new VideoMediaInput(this, _plugin, 0));
                }
                if ((mediaFlags & InputMediaFlags.Audio) != 0)
                {
                    _inputChildren.Add(new AudioMediaInput(this, _plugin, 1));
                }
                // Load succeeds only if the opened file has at least one stream this class
                // understands.
                result = (_inputChildren.Count > 0);
            }
            return result;
        }

        /// <summary>
        /// すべての子データを取得する
        /// </summary>
        public override InputChild[] GetChildInput()
        {
            if (_inputChildren != null)
            {
                // Returns a new array, so callers cannot change the internal list.
                return _inputChildren.ToArray();
            }
            return null;

        }

        /// <summary>
        /// プラグインの内部データの情報をSerializable属性付きで返す
        /// </summary>
        /// <returns>プラグインの内部データの情報</returns>
        public override object SaveInnerData()
        {
            // Nothing is stored with the project, so reopening depends on Load and the saved
            // plugin list.
            return null;

        }

        /// <summary>
        /// プラグインの内部データの情報をSerializable属性付きでデータを設定する
        /// </summary>
        /// <param name="data">プラグイン情報のデータ</param>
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
            // Releases the children and the plugin through the same path Load uses before opening
            // a file.
            CloseMediaFile();
        }
    }
}
