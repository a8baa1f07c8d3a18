/*
 * A WinForms dialog that shows the media file and an ordered list of plugin files, bound to one
 * BindingList of FileInfo. Each selection change briefly loads the selected file as an
 * InputPlugin, with the working directory set to that file's folder through CurrentDirectoryStack.
 * The loaded plugin fills the info boxes and decides which buttons are enabled, then it is
 * disposed. Add test-loads a file before listing it and records its path in LibraryConfig.Datas.
 * Load copies MediaFilePath into the text box, so it must be set before the dialog is shown;
 * afterward the caller reads PluginFiles and IsNotShownChecked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using sellarel.aviutl.plugins;
using System.IO;

namespace sellarel.nive2.aviutlPluginPorts
{
    /// <summary>
    /// 入力ファイル名設定画面クラス.
    /// </summary>
    public partial class MediaInputConfigDialog : Form
    {
        /// <summary>
        /// 入力メディアのファイルパス。
        /// </summary>
        public string MediaFilePath
        {
            get { return _mediaFilePath; }
            set
            {
                // This resolves against the working directory current at the time of setting. A
                // null or empty value makes GetFullPath throw.
                _mediaFilePath = Path.GetFullPath(value) ?? "";
            }
        }

        /// <summary>
        /// AviUtl入力プラグインファイルリスト.
        /// </summary>
        public IList<FileInfo> PluginFiles
        {
            get { return _pluginFiles; }
            set
            {
                // The bound list instance is refilled rather than replaced, so the list box's
                // DataSource stays valid. A null value just empties it.
                _pluginFiles.Clear();
                if (value != null)
                {
                    foreach (var file in value)
                    {
                        _pluginFiles.Add(file);
                    }
                }
                // This makes the bound list box reread the whole list after the bulk change.
                _pluginFiles.ResetBindings();
            }
        }
        /// <summary>
        /// このダイアログボックスを今後表示しないのか.
        /// </summary>
        public bool IsNotShownChecked
        {
            // The checkbox counts only when at least one plugin is listed. _notShown starts true,
            // matching the designer's checked default, so with plugins listed and no click this
            // returns true.
            get { return _notShown && PluginFiles.Count > 0; }
        }

        /// <summary>
        /// デフォルトコンストラクタ。
        /// </summary>
        public MediaInputConfigDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// コントロールの状態を更新.
        /// </summary>
        private void UpdateControls()
        {
            InputPlugin p = null;
            bool isPushed = false;
            try
            {
                bool isPluginsValid = _pluginFiles.Count > 0;
                if (isPluginsValid)
                {
                    // Setting SelectedIndex raises SelectedIndexChanged, which calls
                    // UpdateControls again with a valid selection. This pass returns early and
                    // does no directory change.
                    if (listPlugins.SelectedIndex < 0)
                    {
                        listPlugins.SelectedIndex = 0;
                        return;
                    }

                    // ValueMember is FullName, so this is the plugin's absolute path.
                    string fullPath = listPlugins.SelectedValue.ToString();

                    // isPushed records that Push was called, so the finally restores the directory
                    // even if a later step throws.
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(fullPath));
                    isPushed = true;
                    try
                    {
                        // A file that fails to load leaves p null. That disables the config button
                        // and shows the not-a-plugin text instead of raising an error.
                        p = new InputPlugin(fullPath);
                    }
                    catch
                    {
                        p = null;
                    }
                }
                // Up is enabled unless the first item is selected, and Down unless the last is.
                // Example: with 3 items and index 2, 2 < 2 is false, so Down is disabled.
                buttonUp.Enabled = isPluginsValid && listPlugins.SelectedIndex > 0;
                buttonDown.Enabled = isPluginsValid && listPlugins.SelectedIndex < _pluginFiles.Count - 1;
                buttonConfig.Enabled = isPluginsValid && p != null && p.HasConfig;

                buttonRemove.Enabled = isPluginsValid;
                checkNotShown.Enabled = isPluginsValid;
                labelNotShown.Enabled = isPluginsValid;
                buttonOk.Enabled = isPluginsValid;

                if (p != null)
                {
                    textPluginName.Text = p.PluginName;
                    textPluginDesc.Text = p.PluginInfo;
                    textPluginPath.Text = p.PluginFilePath;
                    // The plugin stays open only long enough to read its name, info and path.
                    p.Dispose();
                    p = null;
                }
                else if (isPluginsValid)
                {
                    textPluginName.Text = "<入力プラグインではありません>";
                    textPluginDesc.Text = "<入力プラグインではありません>";
                    textPluginPath.Text = listPlugins.SelectedValue.ToString();
                }
                else
                {
                    textPluginName.Text = "";
                    textPluginDesc.Text = "";
                    textPluginPath.Text = "";
                }
            }
            finally
            {
                if (isPushed)
                {
                    CurrentDirectoryStack.Instance.Pop();
                }
            }
        }

        /// <summary>
        /// 画面ロードイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MediaInputConfigDialog_Load(object sender, EventArgs e)
        {
            textMedia.Text = MediaFilePath;
            textMedia.Select(textMedia.Text.Length, 0); //カーソルを一番後ろに設定
            // DisplayMember Name shows just the file name. ValueMember FullName supplies the path
            // used by UpdateControls and buttonConfig_Click.
            listPlugins.DataSource = _pluginFiles;
            listPlugins.DisplayMember = "Name";
            listPlugins.ValueMember = "FullName";

            // This sets the initial button state and, if the list is not empty, selects the first
            // plugin.
            UpdateControls();
            buttonOk.Select();
        }
        /// <summary>
        /// AviUtl入力プラグインリスト選択変更イベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listPlugins_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// リスト追加ボタンクリックイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonAdd_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                // The full path of the last added plugin is stored under
                // LastPluginFilePathKeyName, and its folder becomes the starting directory. A
                // value that is unset, invalid or names a missing folder falls back to an empty
                // string.
                string initDir = LibraryConfig.Datas[LastPluginFilePathKeyName] as string;
                if (initDir == null)
                {
                    initDir = "";
                }
                else
                {
                    try
                    {
                        initDir = Path.GetDirectoryName(initDir);
                        if (!Directory.Exists(initDir))
                        {
                            initDir = "";
                        }
                    }
                    catch
                    {
                        initDir = "";
                    }
                }
                dlg.DefaultExt = "aui";
                dlg.InitialDirectory = initDir;
                dlg.Filter = "AviUtl入力プラグイン (*.aui)|*.aui|すべてのファイル (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.Title = "AviUtl入力プラグイン選択";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    InputPlugin p;
                    try
                    {
                        // The chosen file is test-loaded from its own folder. Any load error is
                        // shown, the file is not added, and the finally still restores the
                        // directory.
                        CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(dlg.FileName));
                        p = new InputPlugin(dlg.FileName);
                        p.Dispose();
                        p = null;
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(this, exc.Message, "エラー", MessageBoxButtons.OK);
                        return;
                    }
                    finally
                    {
                        CurrentDirectoryStack.Instance.Pop();
                    }
                    // A duplicate of a file already listed is added again.
                    FileInfo item = new FileInfo(dlg.FileName);
                    _pluginFiles.Add(item);
                    _pluginFiles.ResetBindings();
                    UpdateControls();
                    // This saves the path immediately so the next Add, even in a later dialog,
                    // starts in the same folder.
                    LibraryConfig.Datas[LastPluginFilePathKeyName] = item.FullName;
                    LibraryConfig.Datas.Save();
                }
            }
        }
        /// <summary>
        /// Evaluates to "MediaInputConfigDialog:LastPluginFilePath".
        /// </summary>
        private static readonly string LastPluginFilePathKeyName = typeof(MediaInputConfigDialog).Name + ":" + "LastPluginFilePath";

        /// <summary>
        /// リスト削除ボタンクリックイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonRemove_Click(object sender, EventArgs e)
        {
            if (listPlugins.SelectedIndex >= 0)
            {
                // Afterward, UpdateControls selects the first item if no selection remains, and
                // disables the list buttons once the list is empty.
                _pluginFiles.RemoveAt(listPlugins.SelectedIndex);
                _pluginFiles.ResetBindings();
                UpdateControls();
            }
        }
        /// <summary>
        /// リスト選択上移動イベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonUp_Click(object sender, EventArgs e)
        {
            // The item is moved by removing it and reinserting it one slot higher, and the
            // selection follows it. Example: index 2 moves to 1, and index 1 becomes selected.
            int i = listPlugins.SelectedIndex;
            if (i > 0)
            {
                var item = _pluginFiles[i];
                _pluginFiles.RemoveAt(i);
                _pluginFiles.Insert(i - 1, item);
                listPlugins.SelectedIndex = i - 1;
            }
        }

        /// <summary>
        /// リスト選択下移動イベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonDown_Click(object sender, EventArgs e)
        {
            int i = listPlugins.SelectedIndex;
            // This moves the item one slot lower, the same way as buttonUp_Click. UpdateControls
            // enables the button only while the selection is above the last item.
            if (i < _pluginFiles.Count)
            {
                var item = _pluginFiles[i];
                _pluginFiles.RemoveAt(i);
                _pluginFiles.Insert(i + 1, item);
                listPlugins.SelectedIndex = i + 1;
            }
        }

        /// <summary>
        /// 選択詳細設定画面呼び出しイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonConfig_Click(object sender, EventArgs e)
        {
            // Each click loads a fresh plugin instance from its own folder and shows its config
            // window owned by this form. Errors, including a plugin without a config screen,
            // appear in a message box. The finally disposes the plugin and restores the directory
            // on every path.
            if (listPlugins.SelectedIndex >= 0)
            {
                InputPlugin p = null;
                bool isPushed = false;
                try
                {
                    string fullPath = listPlugins.SelectedValue.ToString();

                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(fullPath));
                    isPushed = true;

                    p = new InputPlugin(fullPath);
                    if (!p.HasConfig)
                    {
                        throw new InvalidOperationException(p.PluginFileName + " は設定画面を持っていません。");
                    }
                    p.ShowConfig(this.Handle);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(this, exc.Message, "エラー", MessageBoxButtons.OK);
                }
                finally
                {
                    if (p != null)
                    {
                        p.Dispose();
                        p = null;
                    }
                    if (isPushed)
                    {
                        CurrentDirectoryStack.Instance.Pop();
                    }
                }
            }
        }
        /// <summary>
        /// このダイアログを今後表示しない設定変更イベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkNotShown_CheckedChanged(object sender, EventArgs e)
        {
            // This value is read only through IsNotShownChecked.
            _notShown = checkNotShown.Checked;
        }
        /// <summary>
        /// 入力開始ボタンクリックイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the modal dialog and returns OK to the ShowDialog
            // caller.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// キャンセルボタンクリックイベント.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// _pluginFiles is the single list bound to listPlugins; all edits go through it so the
        /// list box stays in sync.
        /// </summary>
        private string _mediaFilePath = "";
        private BindingList<FileInfo> _pluginFiles = new BindingList<FileInfo>();
        private bool _notShown = true;
    }
}
