/*
 * Lets the user pick an AviUtl output plugin file, open that plugin's own settings window and
 * choose three YUY2 options, then exposes the configured plugin through Plugin. Loading, freeing
 * and showing the plugin's settings each push the plugin's folder as current directory and pop it
 * in a finally block. Load restores the three combo selections from LibraryConfig.Datas,
 * FormClosing writes them back and saves, and each combo index is cast straight to and from its
 * enum value. OK copies the selections into the plugin before closing, and closing with Cancel
 * frees a plugin the dialog loaded itself.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;

using sellarel.aviutl.plugins;

namespace sellarel.nive2.aviutlPluginPorts
{
	/// <summary>
	/// 出力設定ダイアログボックスです。
	/// </summary>
	public partial class MediaOutputConfigDialog : System.Windows.Forms.Form
	{
		/// <summary>
		/// The class name is put in front of each key, so the UV choice is stored under
		/// "MediaOutputConfigDialog:LastYuy2UV".
		/// </summary>
		static readonly string LastYuy2ScaleKeyName = typeof(MediaOutputConfigDialog).Name + ":LastYuy2Scale_2";
		static readonly string LastYuy2ColorMatrixKeyName = typeof(MediaOutputConfigDialog).Name + ":LastYuy2ColorMatrix";
		static readonly string LastYuy2UVKeyName = typeof(MediaOutputConfigDialog).Name + ":LastYuy2UV";

		public MediaOutputConfigDialog()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		#region Plugin関連処理

		/// <summary>
		/// Throws for a null path or a missing file, and buttonPlugin_Click catches that and shows
		/// the message. The Pop in finally restores the directory even when the plugin constructor
		/// throws.
		/// </summary>
		OutputPlugin LoadOutputPlugin(string auoFilePath)
		{
			if(auoFilePath == null){
				throw new ArgumentNullException("auoFilePath");
			}
			if(!File.Exists(auoFilePath)){
				throw new ArgumentException("指定した出力プラグインファイルは存在しません。", "auoFilePath");
			}

			OutputPlugin plg = null;
            try{
                // DLL依存ファイルの解決のためにディレクトリを移動させる
                CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(auoFilePath));

			    plg = new OutputPlugin(auoFilePath);
			}
			finally{
                CurrentDirectoryStack.Instance.Pop();
			}

			return plg;
		}

		/// <summary>
		/// Frees only a plugin this dialog loaded. A plugin handed in through Plugin is not
		/// disposed and stays in _plugin.
		/// </summary>
		private void FreeOutputPlugin()
		{
			if(_plugin != null && _plugin != _callerPlugin){
				try{
                    // DLL依存ファイルの解決のためにディレクトリを移動させる
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));

					_plugin.Dispose();
					_plugin = null;
				}
				finally{
                    CurrentDirectoryStack.Instance.Pop();
				}
			}
		}

		/// <summary>
		/// Needs _plugin to be set. The detail button is enabled only when the plugin reports
		/// HasConfig, and focus moves to OK.
		/// </summary>
		private void UpdateControlsOnPluginLoaded()
		{
			textPlugin.Text = _plugin.PluginInfo;
			textPlugin.Enabled = true;
			buttonDetail.Enabled = _plugin.HasConfig;
			comboYuy2Scale.Enabled = true;
			comboYuy2ColorMatrix.Enabled = true;
			comboYuy2UV.Enabled = true;
			buttonOk.Enabled = true;

            this.ActiveControl = this.buttonOk;
		}
		#endregion

		#region フォームイベント
		/// <summary>
		/// Focus starts on the plugin button, and when a plugin was already handed in,
		/// UpdateControlsOnPluginLoaded moves it to OK. Each combo gets its default first and is
		/// overridden only when a stored value of the matching enum type exists.
		/// </summary>
		private void MediaOutputDialog_Load(object sender, System.EventArgs e)
		{
			this.ActiveControl = this.buttonPlugin;

			if(_plugin != null){
				UpdateControlsOnPluginLoaded();
			}
			comboYuy2Scale.SelectedIndex = 1;	// 標準はYC
			if(LibraryConfig.Datas.ContainsKey(LastYuy2ScaleKeyName)){
				object lastYuy2ScaleObj = LibraryConfig.Datas[LastYuy2ScaleKeyName];
				if(lastYuy2ScaleObj is Yuy2ScaleType){		// SoapFormatterで保存／読み込みしたので、型を仮定
					// Relies on the item order matching the enum's numeric values: index 1 is the
					// second item, the compressed range, so reordering the items changes what gets
					// stored and restored.
					comboYuy2Scale.SelectedIndex = (int)(Yuy2ScaleType)lastYuy2ScaleObj;
				}
			}

			comboYuy2ColorMatrix.SelectedIndex = 0;	// AUTO
			if(LibraryConfig.Datas.ContainsKey(LastYuy2ColorMatrixKeyName)){
				object lastYuy2ColorMatrixObj = LibraryConfig.Datas[LastYuy2ColorMatrixKeyName];
				if(lastYuy2ColorMatrixObj is Yuy2ColorMatrixType){		// SoapFormatterで保存／読み込みしたので、型を仮定
					comboYuy2ColorMatrix.SelectedIndex = (int)(Yuy2ColorMatrixType)lastYuy2ColorMatrixObj;
				}
			}

			comboYuy2UV.SelectedIndex = 0;	// 標準はleft origin pixel
			if(LibraryConfig.Datas.ContainsKey(LastYuy2UVKeyName)){
				object lastYuy2UVObj = LibraryConfig.Datas[LastYuy2UVKeyName];
				if(lastYuy2UVObj is Yuy2UVType){		// SoapFormatterで保存／読み込みしたので、型を仮定
					comboYuy2UV.SelectedIndex = (int)(Yuy2UVType)lastYuy2UVObj;
				}
			}
		}

		private void MediaOutputConfigDialog_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Selections are stored only while a plugin is loaded, so closing before choosing one
			// keeps the earlier stored values.
			if(_plugin != null){
				LibraryConfig.Datas[LastYuy2ScaleKeyName] = (Yuy2ScaleType)comboYuy2Scale.SelectedIndex;
				LibraryConfig.Datas[LastYuy2ColorMatrixKeyName] = (Yuy2ColorMatrixType)comboYuy2ColorMatrix.SelectedIndex;
				LibraryConfig.Datas[LastYuy2UVKeyName] = (Yuy2UVType)comboYuy2UV.SelectedIndex;

				// On Cancel a plugin loaded in this dialog is freed and Plugin is null afterwards,
				// while the one handed in through Plugin stays loaded for its caller. On OK it
				// stays loaded for the caller.
				if(this.DialogResult == DialogResult.Cancel){
					FreeOutputPlugin();
				}
			}

            // Saving is tried on every close, and any exception is swallowed so the dialog still
            // closes.
            try {
                LibraryConfig.Datas.Save();
            } catch { }
		}

		#endregion

		#region ボタンイベント
		private void buttonPlugin_Click(object sender, System.EventArgs e)
		{
			// AviUtl出力プラグインのファイル名を要求する
			using(OpenFileDialog ofd = new OpenFileDialog()){
				ofd.DefaultExt   = "auo";
				ofd.Filter       = "AviUtl出力プラグイン (*.auo)|*.auo|すべてのファイル (*.*)|*.*";
				ofd.FilterIndex  = 1;
				ofd.Title        = "AviUtl出力プラグイン選択";
				
				// Browsing starts in the folder of the current plugin.
				if(this._plugin != null){
					ofd.InitialDirectory = Path.GetDirectoryName(_plugin.PluginFilePath);
				}

				if(ofd.ShowDialog(this) == DialogResult.OK){
					try{
						// Loads the new plugin before freeing the old one (unless it was handed in),
						// so a file that fails to load leaves the current plugin and the controls as
						// they were.
						OutputPlugin plg = LoadOutputPlugin(ofd.FileName);

						FreeOutputPlugin();

						_plugin = plg;

						UpdateControlsOnPluginLoaded();
					}
					catch(Exception ex){
						MessageBox.Show(this, ex.Message, "エラー", MessageBoxButtons.OK);
					}
				}
			}
		}

		private void buttonDetail_Click(object sender, System.EventArgs e)
		{
			// This button is enabled only by UpdateControlsOnPluginLoaded, which runs once a
			// plugin is set.
			if(_plugin.HasConfig){
				try{
                    // DLL依存ファイルの解決のためにディレクトリを移動させる
                    CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));

					// プラグイン設定ダイアログ表示
					_plugin.ShowConfig(this.Handle);
				}
				finally{
                    CurrentDirectoryStack.Instance.Pop();
				}
			}
		}

		/// <summary>
		/// OK is enabled only after a plugin is loaded. Setting DialogResult closes the dialog, and
		/// FormClosing then keeps the plugin loaded for the caller.
		/// </summary>
		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			// プロパティ値を更新

			_plugin.Yuy2Scale = (Yuy2ScaleType)comboYuy2Scale.SelectedIndex;
			_plugin.Yuy2ColorMatrix = (Yuy2ColorMatrixType)comboYuy2ColorMatrix.SelectedIndex;
			_plugin.Yuy2UV = (Yuy2UVType)comboYuy2UV.SelectedIndex;

			this.DialogResult = DialogResult.OK;
		}
		#endregion
	}
}
