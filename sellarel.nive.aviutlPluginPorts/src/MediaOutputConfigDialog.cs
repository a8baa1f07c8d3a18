/*
 * A modal settings form collects an intermediate image format, a flag for deleting intermediate
 * files, an AviUtl output plugin, an output path and three YUY2 options. Load restores the last
 * choices from LibraryConfig.Datas, and FormClosing writes them back and saves them. Controls
 * unlock in order: loading a plugin enables the path and YUY2 controls, and choosing a path
 * enables OK. The buttonOk_Click handler copies the choices into the public properties and the
 * plugin. The dialog owns the OutputPlugin until it is replaced or the dialog is cancelled, and it
 * wraps each call into the plugin in a CurrentDirectoryStack push and pop to the plugin's folder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using sellarel.aviutl.plugins;
using System.IO;

namespace sellarel.nive.aviutlPluginPorts
{
	public class MediaOutputConfigDialog : Form
	{
		#region 公開プロパティ

		/// <summary>
		/// Only buttonOk_Click updates this field, _fileName and _deleteWork, so callers should
		/// read them only after DialogResult.OK.
		/// </summary>
		private WorkImageType _workImageType = WorkImageType.Png;
		/// <summary>
		/// 中間イメージファイルの形式を取得します。
		/// </summary>
		public WorkImageType WorkImageType
		{
			get { return _workImageType; }
		}
		/// <summary>
		/// On OK this stays loaded for the caller to use through Plugin. It is disposed when Cancel
		/// closes the dialog, when another plugin replaces it, or when the same instance is shown
		/// again.
		/// </summary>
		private OutputPlugin _plugin = null;
		/// <summary>
		/// 出力プラグインを取得します。
		/// </summary>
		public OutputPlugin Plugin
		{
			get { return _plugin; }
		}
		private string _fileName = null;
		/// <summary>
		/// 出力ファイル名を取得します。
		/// </summary>
		public string FileName
		{
			get { return _fileName; }
		}
		private bool _deleteWork = true;
		/// <summary>
		/// 中間ファイルを削除するかどうかを示す値を取得します。
		/// </summary>
		public bool DeleteWork
		{
			get { return _deleteWork; }
		}

		#endregion

		#region コンストラクタ

		/// <summary>
		/// MediaOutputConfigDialog クラスのインスタンスを初期化します。
		/// </summary>
		public MediaOutputConfigDialog()
		{
			InitializeComponent();
		}

		#endregion

		#region プライベートメソッド

		/// <summary>
		/// AviUtl出力プラグインを読み込みます。
		/// </summary>
		/// <param name="auoFilePath">出力プラグインファイルのパス</param>
		/// <returns>出力プラグイン</returns>
		/// <exception cref="System.ArgumentNullException">auoFilePath</exception>
		/// <exception cref="System.ArgumentException">指定したプラグインファイルが存在しない場合</exception>
		/// <exception cref="System.BadImageFormatException">読み込むDLLファイルが出力プラグインのものではない場合</exception>
		private OutputPlugin LoadOutputPlugin(string auoFilePath)
		{
			if (auoFilePath == null) throw new ArgumentNullException("auoFilePath");
			// Both checks run before the current directory is touched, so a bad path never pushes
			// onto CurrentDirectoryStack.
			if (!File.Exists(auoFilePath)) throw new System.ArgumentException("指定した出力プラグインファイルは存在しません。", "auoFilePath");

			OutputPlugin plugin = null;
			try
			{
				// The current directory is the plugin's folder while it loads; the finally pops it
				// even if the OutputPlugin constructor throws, and that exception then reaches the
				// caller.
				CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(auoFilePath));

				plugin = new OutputPlugin(auoFilePath);
			}
			finally { CurrentDirectoryStack.Instance.Pop(); }
			return plugin;
		}
		/// <summary>
		/// プラグインの破棄処理を行います。
		/// </summary>
		private void FreeOutputPlugin()
		{
			// With no plugin loaded this does nothing, so calling it again after a dispose has no
			// effect.
			if (_plugin != null)
			{
				try
				{
					CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));

					_plugin.Dispose();
					// Clearing the field lets FormClosing and later FreeOutputPlugin calls see
					// that no plugin is held.
					_plugin = null;
				}
				finally { CurrentDirectoryStack.Instance.Pop(); }
			}
		}

		/// <summary>
		/// プラグインを読み込んだ後コントロールを調整します。
		/// </summary>
		private void UpdateControlsOnPluginLoaded()
		{
			this.textPlugin.Text = this._plugin.PluginInfo;
			this.textPlugin.Enabled = true;

			// The old path came from the previous plugin's file filter, so it is cleared and OK is
			// disabled until buttonPath_Click picks a new one.
			this.textPath.Clear();
			this.textPath.Enabled = true;
			this.buttonPath.Enabled = true;
			// Detailed settings can only be opened for plugins that report a config dialog.
			this.buttonDetail.Enabled = this._plugin.HasConfig;

			this.comboYuy2Scale.Enabled = true;
			this.comboYuy2ColorMatrix.Enabled = true;
			this.comboYuy2UV.Enabled = true;

			this.buttonOk.Enabled = false;

			this.ActiveControl = this.buttonPath;
		}

		#endregion

		#region イベントハンドラ

		/// <summary>
		/// ダイアログの初期化
		/// </summary>
		private void MediaOutputDialog_Load(object sender, EventArgs e)
		{
			// Releases a plugin kept from an earlier OK if this instance is shown again, so each
			// showing starts with no plugin.
			this.FreeOutputPlugin();

			this._fileName = null;
			this.ActiveControl = this.buttonPlugin;

			// 最後に使用した中間イメージファイルの形式
			this.comboImageFormat.SelectedIndex = 0;
			// Each stored setting is used only when it has the expected enum type, and the enum
			// value becomes the combo index directly. This relies on the item order matching the
			// enum, for example Bmp = 1 selects the BMP item. Any other stored value leaves the
			// default selection.
			if (LibraryConfig.Datas.ContainsKey(LastWorkImageTypeKeyName))
			{
				object value = LibraryConfig.Datas[LastWorkImageTypeKeyName];
				if (value is WorkImageType)
				{
					this.comboImageFormat.SelectedIndex = (int)(WorkImageType)value;
				}
			}

			// 最後に使用した出力プラグインを読み込む
			if (LibraryConfig.Datas.ContainsKey(LastAviUtlOutputPluginKeyName))
			{
				// If the remembered plugin file is gone or fails to load, the error is swallowed
				// and the dialog opens with no plugin selected.
				try
				{
					string auoFilePath = LibraryConfig.Datas[LastAviUtlOutputPluginKeyName] as string;

					if (auoFilePath != null)
					{
						this._plugin = this.LoadOutputPlugin(auoFilePath);
						this.UpdateControlsOnPluginLoaded();
					}
				}
				catch { }
			}

			// 中間ファイル削除フラグ
			this.checkDeleteWork.Checked = true;
			if (LibraryConfig.Datas.ContainsKey(LastDeleteWorkKeyName))
			{
				object value = LibraryConfig.Datas[LastDeleteWorkKeyName];
				if (value is bool)
				{
					this.checkDeleteWork.Checked = (bool)value;
				}
			}

			// 最後に使用したYUY2設定を読み込む
			this.comboYuy2Scale.SelectedIndex = 1;
			// With no stored value, the default index 1 set above selects the compressed range.
			if (LibraryConfig.Datas.ContainsKey(LastYuy2ScaleKeyName))
			{
				object value = LibraryConfig.Datas[LastYuy2ScaleKeyName];
				if (value is Yuy2ScaleType)
				{
					this.comboYuy2Scale.SelectedIndex = (int)(Yuy2ScaleType)value;
				}
			}
			this.comboYuy2ColorMatrix.SelectedIndex = 0;
			if (LibraryConfig.Datas.ContainsKey(LastYuy2ColorMatrixKeyName))
			{
				object value = LibraryConfig.Datas[LastYuy2ColorMatrixKeyName];
				if (value is Yuy2ColorMatrixType)
				{
					this.comboYuy2ColorMatrix.SelectedIndex = (int)(Yuy2ColorMatrixType)value;
				}
			}
			this.comboYuy2UV.SelectedIndex = 0;
			if (LibraryConfig.Datas.ContainsKey(LastYuy2UVKeyName))
			{
				object value = LibraryConfig.Datas[LastYuy2UVKeyName];
				if (value is Yuy2UVType)
				{
					this.comboYuy2UV.SelectedIndex = (int)(Yuy2UVType)value;
				}
			}
		}

		/// <summary>
		/// ダイアログ閉じる直前の処理
		/// </summary>
		private void MediaOutputConfigDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// 最後に使用した中間イメージファイルの形式を記憶する
			LibraryConfig.Datas[LastWorkImageTypeKeyName] = (WorkImageType)this.comboImageFormat.SelectedIndex;
			// 中間ファイル削除フラグ
			LibraryConfig.Datas[LastDeleteWorkKeyName] = this.checkDeleteWork.Checked;

			// The image format and the delete flag are always stored, but the plugin path and YUY2
			// options are stored only while a plugin is loaded.
			if (this._plugin != null)
			{
				// 最後に使用した出力プラグインを記憶する
				LibraryConfig.Datas[LastAviUtlOutputPluginKeyName] = this._plugin.PluginFilePath;
				// 最後に使用したYUY2設定を記憶する
				LibraryConfig.Datas[LastYuy2ScaleKeyName] = (Yuy2ScaleType)this.comboYuy2Scale.SelectedIndex;
				LibraryConfig.Datas[LastYuy2ColorMatrixKeyName] = (Yuy2ColorMatrixType)this.comboYuy2ColorMatrix.SelectedIndex;
				LibraryConfig.Datas[LastYuy2UVKeyName] = (Yuy2UVType)this.comboYuy2UV.SelectedIndex;

				// 最後に使用した出力ディレクトリを記憶する
				if (this._fileName != null)
				{
					// _fileName is set only by OK, so a cancelled dialog leaves the remembered
					// output folder unchanged.
					LibraryConfig.Datas[LastOutputDirectoryKeyName] = Path.GetDirectoryName(this._fileName);
				}

				// The plugin is freed only on Cancel; after OK it is kept for the caller.
				if (this.DialogResult == System.Windows.Forms.DialogResult.Cancel)
				{
					this.FreeOutputPlugin();
				}
			}

			try
			{
				// A failed save is ignored so that closing the dialog is never blocked.
				LibraryConfig.Datas.Save();
			}
			catch { }
		}

		/// <summary>
		/// プラグイン「選択」ボタンをクリックした
		/// </summary>
		private void buttonPlugin_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.DefaultExt = "auo";
				dialog.Filter = "AviUtl出力プラグイン (*.auo)|*.auo|すべてのファイル (*.*)|*.*";
				dialog.FilterIndex = 1;
				dialog.Title = "AviUtl出力プラグイン選択";
				if (this._plugin != null)
				{
					// The file dialog opens in the current plugin's folder.
					dialog.InitialDirectory = Path.GetDirectoryName(this._plugin.PluginFilePath);
				}

				if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
				{
					try
					{
						// The new plugin is loaded before the old one is freed. If loading throws,
						// the previous plugin stays selected and only a message box is shown.
						OutputPlugin plugin = LoadOutputPlugin(dialog.FileName);

						this.FreeOutputPlugin();
						this._plugin = plugin;

						this.UpdateControlsOnPluginLoaded();
					}
					catch (Exception ex)
					{
						MessageBox.Show(this, ex.Message, "エラー", MessageBoxButtons.OK);
					}
				}
			}
		}

		/// <summary>
		/// 出力先「パス」ボタンをクリックした
		/// </summary>
		private void buttonPath_Click(object sender, EventArgs e)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				// buttonPath is enabled only after a plugin loads, so _plugin is non-null here.
				dialog.Filter = this._plugin.FileFilter;
				dialog.FilterIndex = 1;
				dialog.Title = this._plugin.PluginName;
				if (LibraryConfig.Datas.ContainsKey(LastOutputDirectoryKeyName))
				{
					// A stored value that is not a string becomes null, and the dialog falls back
					// to its own initial folder.
					dialog.InitialDirectory = LibraryConfig.Datas[LastOutputDirectoryKeyName] as string;
				}

				if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
				{
					this.textPath.Text = dialog.FileName;

					// This is the only place that enables OK, so output cannot start without a
					// chosen path.
					this.buttonOk.Enabled = true;
					this.ActiveControl = this.buttonOk;
				}
			}
		}

		/// <summary>
		/// プラグイン「詳細設定」ボタンをクリックした
		/// </summary>
		private void buttonDetail_Click(object sender, EventArgs e)
		{
			if (this._plugin.HasConfig)
			{
				try
				{
					// The plugin's config window runs with its own folder as the current directory
					// and this form as its owner.
					CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(this._plugin.PluginFilePath));
					this._plugin.ShowConfig(this.Handle);
				}
				finally { CurrentDirectoryStack.Instance.Pop(); }
			}
		}

		/// <summary>
		/// 「出力」ボタンをクリックした
		/// </summary>
		private void buttonOk_Click(object sender, EventArgs e)
		{
			// Combo indexes are cast straight to the enums; for example, the third image item
			// gives Bgr24.
			this._workImageType = (WorkImageType)this.comboImageFormat.SelectedIndex;
			this._fileName = textPath.Text;
			this._deleteWork = this.checkDeleteWork.Checked;
			this._plugin.Yuy2Scale = (Yuy2ScaleType)this.comboYuy2Scale.SelectedIndex;
			this._plugin.Yuy2ColorMatrix = (Yuy2ColorMatrixType)this.comboYuy2ColorMatrix.SelectedIndex;
			this._plugin.Yuy2UV = (Yuy2UVType)this.comboYuy2UV.SelectedIndex;
			// Setting DialogResult closes the modal form, and FormClosing then persists these
			// choices.
			this.DialogResult = DialogResult.OK;
		}
		#endregion

#region コントロールの初期化
		/// <summary>
		/// 使用しているリソースに対後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;

		#region Windows フォーム デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.labelPlugin = new System.Windows.Forms.Label();
			this.labelPath = new System.Windows.Forms.Label();
			this.textPath = new System.Windows.Forms.TextBox();
			this.buttonPath = new System.Windows.Forms.Button();
			this.labelDetail = new System.Windows.Forms.Label();
			this.buttonDetail = new System.Windows.Forms.Button();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonPlugin = new System.Windows.Forms.Button();
			this.textPlugin = new System.Windows.Forms.TextBox();
			this.labelYuy2Scale = new System.Windows.Forms.Label();
			this.comboYuy2Scale = new System.Windows.Forms.ComboBox();
			this.labelYuy2UV = new System.Windows.Forms.Label();
			this.comboYuy2UV = new System.Windows.Forms.ComboBox();
			this.checkDeleteWork = new System.Windows.Forms.CheckBox();
			this.labelWork = new System.Windows.Forms.Label();
			this.comboImageFormat = new System.Windows.Forms.ComboBox();
			this.labelImageFormat = new System.Windows.Forms.Label();
			this.comboYuy2ColorMatrix = new System.Windows.Forms.ComboBox();
			this.labelYuy2ColorMatrix = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// labelPlugin
			// 
			this.labelPlugin.AutoSize = true;
			this.labelPlugin.Location = new System.Drawing.Point(10, 80);
			this.labelPlugin.Name = "labelPlugin";
			this.labelPlugin.Size = new System.Drawing.Size(109, 12);
			this.labelPlugin.TabIndex = 4;
			this.labelPlugin.Text = "&2. 出力プラグイン選択";
			// 
			// labelPath
			// 
			this.labelPath.AutoSize = true;
			this.labelPath.Location = new System.Drawing.Point(10, 130);
			this.labelPath.Name = "labelPath";
			this.labelPath.Size = new System.Drawing.Size(77, 12);
			this.labelPath.TabIndex = 7;
			this.labelPath.Text = "&3. 出力先設定";
			// 
			// textPath
			// 
			this.textPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.textPath.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textPath.Enabled = false;
			this.textPath.Location = new System.Drawing.Point(12, 145);
			this.textPath.Name = "textPath";
			this.textPath.ReadOnly = true;
			this.textPath.Size = new System.Drawing.Size(280, 19);
			this.textPath.TabIndex = 8;
			// 
			// buttonPath
			// 
			this.buttonPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonPath.Enabled = false;
			this.buttonPath.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonPath.Location = new System.Drawing.Point(298, 144);
			this.buttonPath.Name = "buttonPath";
			this.buttonPath.Size = new System.Drawing.Size(62, 21);
			this.buttonPath.TabIndex = 9;
			this.buttonPath.Text = "設定(&P)...";
			this.buttonPath.UseVisualStyleBackColor = true;
			this.buttonPath.Click += new System.EventHandler(this.buttonPath_Click);
			// 
			// labelDetail
			// 
			this.labelDetail.AutoSize = true;
			this.labelDetail.Location = new System.Drawing.Point(10, 177);
			this.labelDetail.Name = "labelDetail";
			this.labelDetail.Size = new System.Drawing.Size(164, 12);
			this.labelDetail.TabIndex = 10;
			this.labelDetail.Text = "&4. プラグイン詳細設定（オプション）";
			// 
			// buttonDetail
			// 
			this.buttonDetail.Enabled = false;
			this.buttonDetail.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonDetail.Location = new System.Drawing.Point(12, 192);
			this.buttonDetail.Name = "buttonDetail";
			this.buttonDetail.Size = new System.Drawing.Size(160, 21);
			this.buttonDetail.TabIndex = 11;
			this.buttonDetail.Text = "詳細設定(&D)...";
			this.buttonDetail.UseVisualStyleBackColor = true;
			this.buttonDetail.Click += new System.EventHandler(this.buttonDetail_Click);
			// 
			// buttonOk
			// 
			this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOk.Enabled = false;
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonOk.Location = new System.Drawing.Point(159, 306);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(103, 21);
			this.buttonOk.TabIndex = 18;
			this.buttonOk.Text = "出力開始(&O)";
			this.buttonOk.UseVisualStyleBackColor = true;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonCancel.Location = new System.Drawing.Point(268, 306);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(92, 21);
			this.buttonCancel.TabIndex = 19;
			this.buttonCancel.Text = "キャンセル(&C)";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// buttonPlugin
			// 
			this.buttonPlugin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonPlugin.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonPlugin.Location = new System.Drawing.Point(298, 94);
			this.buttonPlugin.Name = "buttonPlugin";
			this.buttonPlugin.Size = new System.Drawing.Size(62, 21);
			this.buttonPlugin.TabIndex = 6;
			this.buttonPlugin.Text = "選択(&A)...";
			this.buttonPlugin.UseVisualStyleBackColor = true;
			this.buttonPlugin.Click += new System.EventHandler(this.buttonPlugin_Click);
			// 
			// textPlugin
			// 
			this.textPlugin.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.textPlugin.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textPlugin.Enabled = false;
			this.textPlugin.Location = new System.Drawing.Point(12, 95);
			this.textPlugin.Name = "textPlugin";
			this.textPlugin.ReadOnly = true;
			this.textPlugin.Size = new System.Drawing.Size(280, 19);
			this.textPlugin.TabIndex = 5;
			// 
			// labelYuy2Scale
			// 
			this.labelYuy2Scale.AutoSize = true;
			this.labelYuy2Scale.Location = new System.Drawing.Point(12, 222);
			this.labelYuy2Scale.Name = "labelYuy2Scale";
			this.labelYuy2Scale.Size = new System.Drawing.Size(88, 12);
			this.labelYuy2Scale.TabIndex = 12;
			this.labelYuy2Scale.Text = "YUY2スケール(&S):";
			// 
			// comboYuy2Scale
			// 
			this.comboYuy2Scale.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.comboYuy2Scale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2Scale.Enabled = false;
			this.comboYuy2Scale.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2Scale.FormattingEnabled = true;
			this.comboYuy2Scale.Items.AddRange(new object[] {
            "フルレンジ(Y,U,V=0～255)",
            "圧縮レンジ(Y=16～235; U,V=16～240)"});
			this.comboYuy2Scale.Location = new System.Drawing.Point(108, 219);
			this.comboYuy2Scale.Name = "comboYuy2Scale";
			this.comboYuy2Scale.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2Scale.TabIndex = 13;
			// 
			// labelYuy2UV
			// 
			this.labelYuy2UV.AutoSize = true;
			this.labelYuy2UV.Location = new System.Drawing.Point(12, 274);
			this.labelYuy2UV.Name = "labelYuy2UV";
			this.labelYuy2UV.Size = new System.Drawing.Size(75, 12);
			this.labelYuy2UV.TabIndex = 16;
			this.labelYuy2UV.Text = "YUY2色差(&U):";
			// 
			// comboYuy2UV
			// 
			this.comboYuy2UV.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.comboYuy2UV.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2UV.Enabled = false;
			this.comboYuy2UV.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2UV.FormattingEnabled = true;
			this.comboYuy2UV.Items.AddRange(new object[] {
            "左ピクセル採用(Left origin)",
            "右ピクセル採用(Right origin)",
            "平均値採用(Average)"});
			this.comboYuy2UV.Location = new System.Drawing.Point(108, 271);
			this.comboYuy2UV.Name = "comboYuy2UV";
			this.comboYuy2UV.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2UV.TabIndex = 17;
			// 
			// checkDeleteWork
			// 
			this.checkDeleteWork.AutoSize = true;
			this.checkDeleteWork.Checked = true;
			this.checkDeleteWork.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkDeleteWork.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.checkDeleteWork.Location = new System.Drawing.Point(14, 53);
			this.checkDeleteWork.Name = "checkDeleteWork";
			this.checkDeleteWork.Size = new System.Drawing.Size(175, 16);
			this.checkDeleteWork.TabIndex = 3;
			this.checkDeleteWork.Text = "出力後に中間ファイルを削除(&W)";
			this.checkDeleteWork.UseVisualStyleBackColor = true;
			// 
			// labelWork
			// 
			this.labelWork.AutoSize = true;
			this.labelWork.Location = new System.Drawing.Point(10, 9);
			this.labelWork.Name = "labelWork";
			this.labelWork.Size = new System.Drawing.Size(99, 12);
			this.labelWork.TabIndex = 0;
			this.labelWork.Text = "&1. 中間ファイル設定";
			// 
			// comboImageFormat
			// 
			this.comboImageFormat.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.comboImageFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboImageFormat.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboImageFormat.FormattingEnabled = true;
			this.comboImageFormat.Items.AddRange(new object[] {
            "PNG - 必要ディスク容量が少なく済む",
            "BMP - 高速だがディスク容量がかなり必要",
            "BGR(独自) - 独自の読み書き処理を行う"});
			this.comboImageFormat.Location = new System.Drawing.Point(108, 27);
			this.comboImageFormat.Name = "comboImageFormat";
			this.comboImageFormat.Size = new System.Drawing.Size(252, 20);
			this.comboImageFormat.TabIndex = 2;
			// 
			// labelImageFormat
			// 
			this.labelImageFormat.AutoSize = true;
			this.labelImageFormat.Location = new System.Drawing.Point(12, 30);
			this.labelImageFormat.Name = "labelImageFormat";
			this.labelImageFormat.Size = new System.Drawing.Size(90, 12);
			this.labelImageFormat.TabIndex = 1;
			this.labelImageFormat.Text = "中間画像形式(&I):";
			// 
			// comboYuy2ColorMatrix
			// 
			this.comboYuy2ColorMatrix.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.comboYuy2ColorMatrix.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2ColorMatrix.Enabled = false;
			this.comboYuy2ColorMatrix.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2ColorMatrix.FormattingEnabled = true;
			this.comboYuy2ColorMatrix.Items.AddRange(new object[] {
            "自動(縦幅で判別)",
            "BT.601(SD画質向け)",
            "BT.709(HD画質向け)"});
			this.comboYuy2ColorMatrix.Location = new System.Drawing.Point(108, 245);
			this.comboYuy2ColorMatrix.Name = "comboYuy2ColorMatrix";
			this.comboYuy2ColorMatrix.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2ColorMatrix.TabIndex = 15;
			// 
			// labelYuy2ColorMatrix
			// 
			this.labelYuy2ColorMatrix.AutoSize = true;
			this.labelYuy2ColorMatrix.Location = new System.Drawing.Point(12, 248);
			this.labelYuy2ColorMatrix.Name = "labelYuy2ColorMatrix";
			this.labelYuy2ColorMatrix.Size = new System.Drawing.Size(76, 12);
			this.labelYuy2ColorMatrix.TabIndex = 14;
			this.labelYuy2ColorMatrix.Text = "YUY2色域(&M):";
			// 
			// MediaOutputConfigDialog
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(372, 339);
			this.Controls.Add(this.comboYuy2ColorMatrix);
			this.Controls.Add(this.labelYuy2ColorMatrix);
			this.Controls.Add(this.labelImageFormat);
			this.Controls.Add(this.comboImageFormat);
			this.Controls.Add(this.labelWork);
			this.Controls.Add(this.checkDeleteWork);
			this.Controls.Add(this.comboYuy2UV);
			this.Controls.Add(this.labelYuy2UV);
			this.Controls.Add(this.comboYuy2Scale);
			this.Controls.Add(this.labelYuy2Scale);
			this.Controls.Add(this.buttonPlugin);
			this.Controls.Add(this.textPlugin);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonDetail);
			this.Controls.Add(this.labelDetail);
			this.Controls.Add(this.buttonPath);
			this.Controls.Add(this.textPath);
			this.Controls.Add(this.labelPath);
			this.Controls.Add(this.labelPlugin);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MinimumSize = new System.Drawing.Size(280, 376);
			this.Name = "MediaOutputConfigDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "AviUtl出力プラグイン利用";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MediaOutputConfigDialog_FormClosing);
			this.Load += new System.EventHandler(this.MediaOutputDialog_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		#endregion

		private Label labelPlugin;
		private Label labelPath;
		private TextBox textPath;
		private Button buttonPath;
		private Label labelDetail;
		private Button buttonDetail;
		private Button buttonOk;
		private Button buttonCancel;
		private Button buttonPlugin;
		private TextBox textPlugin;
		private Label labelYuy2Scale;
		private ComboBox comboYuy2Scale;
		private Label labelYuy2UV;
		private ComboBox comboYuy2UV;
		private CheckBox checkDeleteWork;
		private Label labelWork;
		private ComboBox comboImageFormat;
		private Label labelImageFormat;
		private ComboBox comboYuy2ColorMatrix;
		private Label labelYuy2ColorMatrix;

		/// <summary>
		/// Keys are prefixed with the type name, e.g. "MediaOutputConfigDialog:LastWorkImageType",
		/// which keeps them apart in the shared LibraryConfig.Datas.
		/// </summary>
		private static readonly string LastWorkImageTypeKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastWorkImageType";

		private static readonly string LastAviUtlOutputPluginKeyName =
            typeof(MediaOutputConfigDialog).Name + ":LastAviUtlOutputPlugin";

		private static readonly string LastOutputDirectoryKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastOutputDirectory";

		private static readonly string LastDeleteWorkKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastDeleteWork";

		private static readonly string LastYuy2ScaleKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastYuy2Scale_2";

		private static readonly string LastYuy2ColorMatrixKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastYuy2ColorMatrix";

		private static readonly string LastYuy2UVKeyName =
			typeof(MediaOutputConfigDialog).Name + ":LastYuy2UV";
	}
}
