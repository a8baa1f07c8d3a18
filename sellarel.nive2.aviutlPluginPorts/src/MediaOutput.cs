/*
 * Connects a composition renderer to an external output plugin loaded from a file. Initialize
 * restores the last chosen plugin path from LibraryConfig and derives the file filter and default
 * extension, then StartRendering passes this object to the plugin's Execute. While Execute runs,
 * the plugin pulls frames through GetOutputImage and audio through GetOutputAudio, both mapped
 * onto composition time from StartTime. Progress reports go through the FrameProgress delegate,
 * which sets the abort flag the plugin reads back via IsOutputAborted. Finish or Dispose unloads
 * the plugin and drops the buffers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;

using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

using sellarel.aviutl.plugins;

using Parallel = NiVE2.Utils.Threading.Parallel;

namespace sellarel.nive2.aviutlPluginPorts
{
	public class MediaOutput : OutputBase, IOutputInfo
	{
		public static readonly string LastAviUtlOutputPluginKeyName =
			typeof(MediaOutput).Name + ":LastAviUtlOutputPlugin";

		private IComposition _compo;
		private Fraction _frameRate;

		/// <summary>
		/// Loaded output plugin, or null when none is chosen or loading failed; null makes
		/// OutputTypes report no flags and StartRendering finish as failed.
		/// </summary>
		private OutputPlugin _plugin;
		private string _correspondType;
		private string _defaultExt;
		private bool _aborted;
		private FrameProgressDelegate _frameProgress;

		/// <summary>
		/// Frame buffer reused across GetOutputImage calls and returned to the caller each time, so
		/// every call overwrites the previous frame's data.
		/// </summary>
		private byte[] _lastImageData;
		private byte[] _lastAudioData;

		public MediaOutput()
			: base()
		{
			// NOP.
		}
		~MediaOutput()
		{
			this.Dispose();
		}

		private OutputPlugin LoadOutputPlugin(string auoFilePath)
		{
			if (auoFilePath == null)
			{
				throw new ArgumentNullException("auoFilePath");
			}
			if (!File.Exists(auoFilePath))
			{
				throw new ArgumentException("指定した出力プラグインファイルは存在しません。", "auoFilePath");
			}
			OutputPlugin plugin = null;
			// The plugin's folder is the current directory while its constructor runs; the finally
			// pops it even when the constructor throws, keeping the shared directory stack
			// balanced.
			try
			{
				CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(auoFilePath));
				plugin = new OutputPlugin(auoFilePath);
			}
			finally
			{
				CurrentDirectoryStack.Instance.Pop();
			}
			return plugin;
		}
		private void FreeOutputPlugin()
		{
			if (_plugin != null)
			{
				// Disposal also runs with the plugin's folder as current directory, mirroring
				// LoadOutputPlugin; _plugin is cleared only after Dispose returns without
				// throwing.
				try
				{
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
		private void UpdatePluginInfo()
		{
			if (_plugin != null)
			{
				LibraryConfig.Datas[LastAviUtlOutputPluginKeyName] = _plugin.PluginFilePath;
				try
				{
					LibraryConfig.Datas.Save();
				}
				catch
				{
					// do nothing.
				}

				// FileFilter のうち、最初の拡張子を抜き出す処理。
				this._correspondType = _plugin.FileFilter;
				this._defaultExt = "";
				// Takes the first extension after the first '|': for "AVI (*.avi)|*.avi;*.avs" the
				// '.' after '|' starts ".avi" and the ';' ends it. For "*.*" the candidate ".*"
				// holds an invalid file name character, so the extension stays empty.
				int start;
				if ((start = _correspondType.IndexOf('|')) >= 0)
				{
					if ((start = _correspondType.IndexOf('.', start + 1)) >= 0)
					{
						int end;
						if ((end = _correspondType.IndexOfAny(new char[] { ';', '|' }, start + 1)) < 0)
						{
							end = _correspondType.Length;
						}
						string ext = _correspondType.Substring(start, end - start);
						if (ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
						{
							this._defaultExt = ext;
						}
					}
				}
			}
			else
			{
				this._correspondType = "メディアファイル (*.*)|*.*";
				this._defaultExt = "";
			}
		}

		#region IOutputInfo メンバ

		/// <summary>
		/// 出力を終了します。
		/// </summary>
		public void Finish()
		{
			// Errors while unloading are swallowed, so Finish, and with it Dispose and the
			// finalizer, does not throw from here.
			try
			{
				FreeOutputPlugin();

				this._lastImageData = null;
				this._lastAudioData = null;
			}
			catch
			{
				// do nothing.
			}
		}

		private bool UpdateFrameProgress(int frames, int totalFrames)
		{
			// Maps plugin frame progress onto the output time range: with StartTime 2, EndTime 12,
			// frames 30 and totalFrames 300, pos is 1 and progress is reported at time 3. The
			// result of OnRenderingProgress becomes the abort flag.
			var pos = (this.EndTime - this.StartTime) * frames / totalFrames;
			this._aborted = this.OnRenderingProgress(this.StartTime + pos);
			return true;
		}

		#endregion

		#region OutputBase メンバ

		/// <summary>
		/// ビデオデータを出力するならtrueが返ります。<para />
		/// オーバーライドして、動的にプロパティを定義してください。
		/// </summary>
		public override bool CanVideo
		{
			get
			{
				// OutputFlagsのOUTPUT_INFO_FLAG_VIDEOだけを見る。
				return (this.OutputTypes & OutputFlags.Video) != 0;
			}
		}

		/// <summary>
		/// オーディオデータを出力するならtrueが返ります。<para />
		/// オーバーライドして、動的にプロパティを定義してください。
		/// </summary>
		public override bool CanAudio
		{
			get
			{
				// OutputFlagsのOUTPUT_INFO_FLAG_AUDIOだけを見る。
				return (this.OutputTypes & OutputFlags.Audio) != 0;
			}
		}

		/// <summary>
		/// 設定可能にする場合はtrueを返します。<para />
		/// </summary>
		public override bool HaveSettingWindow
		{
			// 常に、出力プラグインを選択できるようにする。
			get { return true; }
		}

		/// <summary>
		/// 出力できるファイルのフィルタを返します。<para />
		/// </summary>
		public override string CorrespondingType
		{
			get { return _correspondType; }
		}

		/// <summary>
		/// 出力ダイアログに表示する拡張子の初期値を返します。<para />
		/// 拡張子名を返してください。利用できない場合は""を返してください。<para />
		/// </summary>
		public override string DefaultExtension
		{
			get { return _defaultExt; }
		}

		/// <summary>
		/// レンダリングの初期化時に呼ばれます。<para />
		/// </summary>
		public override void Initialize(IComposition composition)
		{
			LibraryConfig.Datas.Load();

			this._compo = composition;
			this._frameRate = new Fraction(this._compo.Setting.FrameRate);

			this.FrameProgress = UpdateFrameProgress;

			if (LibraryConfig.Datas.ContainsKey(LastAviUtlOutputPluginKeyName))
			{
				// A missing value, a non-string value or a load failure is ignored, leaving
				// _plugin null so UpdatePluginInfo falls back to the catch-all filter.
				try
				{
					if (LibraryConfig.Datas[LastAviUtlOutputPluginKeyName] is string path)
					{
						this._plugin = this.LoadOutputPlugin(path);
					}
				}
				catch
				{
					// do nothing.
				}
			}
			// Must run before the extension check below, since it sets _defaultExt.
			UpdatePluginInfo();

			// When the plugin gives no extension, the current file name is left as it is.
			if (this.DefaultExtension != "")
			{
				base.FileName = Path.ChangeExtension(base.FileName, this.DefaultExtension);
			}

			this._aborted = false;
		}

		/// <summary>
		/// 設定変更ボタンが押されたときに呼ばれます。<para />
		/// </summary>
		public override void Setting(IntPtr hwnd)
		{
			using (MediaOutputConfigDialog dialog = new MediaOutputConfigDialog())
			{
				dialog.Plugin = this._plugin;

				// The plugin is replaced only when the dialog returns a different one, so an
				// unchanged choice keeps the loaded instance. The dialog leaves this instance loaded,
				// so a cancelled dialog renders with it as before.
				if (dialog.ShowDialog(Form.FromHandle(hwnd)) == DialogResult.OK &&
					dialog.Plugin != this._plugin)
				{
					// The old instance is unloaded before the new one is adopted; then the filter,
					// extension and saved path are refreshed, and the output file name takes the
					// new extension.
					FreeOutputPlugin();
					this._plugin = dialog.Plugin;
					UpdatePluginInfo();

					if (this.DefaultExtension != "")
					{
						base.FileName = Path.ChangeExtension(base.FileName, this.DefaultExtension);
					}
				}
			}
		}

		/// <summary>
		/// 前回の出力設定を受け取り、内部データに反映させます。<para />
		/// OutputSetting はこの出力プラグインが前回、GetSettingで返した設定格納オブジェクトが渡されます。<para />
		/// <see cref="GetSetting()"/>も参照してください。
		/// </summary>
		public override void SetSetting(OutputSetting setting)
		{
			// Only file name and time range round-trip through OutputSetting; the plugin choice
			// comes from LibraryConfig in Initialize instead.
			base.FileName = setting.FileName;
			base.StartTime = setting.StartTime;
			base.EndTime = setting.EndTime;
		}

		/// <summary>
		/// 設定を記録したオブジェクトを返します。<para />
		/// <see cref="SetSetting(OutputSetting)"/>も参照してください。
		/// </summary>
		public override OutputSetting GetSetting()
		{
			return new OutputSetting(this.PluginName, FileName, StartTime, EndTime);
		}

		/// <summary>
		/// レンダリングを開始します。<para />
		/// </summary>
		public override void StartRendering()
		{
			// result starts false, so the early return for a missing plugin still reports
			// completion as failed through the finally.
			bool result = false;
			bool pushDir = false;

			try
			{
				if (_plugin == null)
				{
					return;
				}

				CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));
				pushDir = true;

				// 出力するプラグイン。
				result = _plugin.Execute(this);
			}
			catch (Exception ex)
			{
				// Exceptions from the plugin are shown to the user and counted as failure instead
				// of propagating.
				MessageBox.Show(ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
				result = false;
			}
			finally
			{
				if (pushDir)
				{
					CurrentDirectoryStack.Instance.Pop();
				}
				OnRenderingComplete(this.IsOutputAborted, !result);
			}
		}

		/// <summary>
		/// プラグインの名前を返してください。<para />
		/// </summary>
		public override string PluginName
		{
			get { return "AviUtl出力プラグイン利用"; }
		}

		/// <summary>
		/// プラグインの作成者を返してください。<para />
		/// </summary>
		public override string Author
		{
			get { return "サンプル作者"; }
		}

		/// <summary>
		/// プラグインの情報（外部リンクを含む）を返してください。<para />
		/// </summary>
		public override string InfoLink
		{
			get { return "http://www.author-home.example/"; }
		}

		/// <summary>
		/// プラグインの詳細な情報を返してください。 <para />
		/// </summary>
		public override string Description
		{
			get { return "AviUtlの出力プラグイン(*.auo)を利用してメディアファイルを書き出します。"; }

		}

		#endregion

		#region IOutputInfo メンバ

		/// <summary>
		/// フィルタの持つ動画／音声出力を表すビットマスク値を返します。<para />
		/// </summary>
		public OutputFlags OutputTypes
		{
			get
			{
				// Any loaded plugin is offered both video and audio; CanVideo and CanAudio read
				// these flags, so both are false without a plugin.
				if (this._plugin != null)
				{
					return OutputFlags.Video | OutputFlags.Audio;
				}
				else
				{
					return OutputFlags.None;
				}
			}
		}

		/// <summary>
		/// 出力する画像の幅を返します。
		/// </summary>
		public int OutputImageWidth
		{
			get { return this._compo.Size.Width; }
		}

		/// <summary>
		/// 出力する画像の高さを返します。
		/// </summary>
		public int OutputImageHeight
		{
			get { return this._compo.Size.Height; }
		}

		/// <summary>
		/// 出力する画像のフレームレートのレート値を返します。
		/// </summary>
		public int OutputImageFrameRateBase
		{
			get
			{
				return this._frameRate.Numerator;
			}
		}

		/// <summary>
		/// 出力する画像のフレームレートのスケール値を返します。
		/// </summary>
		public int OutputImageFrameRateScale
		{
			get
			{
				return this._frameRate.Denominator;
			}
		}

		/// <summary>
		/// 出力する画像のフレーム数を返します。
		/// </summary>
		public int OutputImageFrameCount
		{
			get
			{
				// Duration times rate over scale, truncated: 10 seconds at 30000/1001 gives 299.7,
				// reported as 299 frames.
				double time = this.EndTime - this.StartTime;
				return (int)(time * this.OutputImageFrameRateBase / this.OutputImageFrameRateScale);
			}
		}

		/// <summary>
		/// 出力する画像のサイズを返します。
		/// </summary>
		public int OutputImageFrameSize
		{
			get 
			{
				// BITMAPINFOHEADER の画像部分の長さを得る。
				return (this.OutputImageWidth * 3 + 3 & ~3) * this.OutputImageHeight;
			}
		}

		/// <summary>
		/// 出力する音声のサンプリングレートを返します。
		/// </summary>
		public int OutputAudioSampleRate
		{
			get { return (int)ReferenceData.WaveFormat.nSamplesPerSec; }
		}

		/// <summary>
		/// 出力する音声のチャンネル数を返します。<para />
		/// </summary>
		public int OutputAudioChannel
		{
			get { return ReferenceData.WaveFormat.nChannels; }
		}

		/// <summary>
		/// 出力する音声のサンプルの総数を返します。
		/// </summary>
		public int OutputAudioSampleCount
		{
			get
			{
				double time = this.EndTime - this.StartTime;
				return (int)(time * this.OutputAudioSampleRate);
			}
		}

		/// <summary>
		/// 出力する音声の１サンプルのデータサイズを返します。<para />
		/// 音声のデータフォーマットがPCM形式ならば (wBitsPerSample * nChannels) / 8 と等しくなります。
		/// </summary>
		public int OutputAudioSampleSize
		{
			get { return ReferenceData.WaveFormat.nBlockAlign; }
		}

		/// <summary>
		/// 出力する先の ファイルパスを返します。<para />
		/// unicode文字列が渡されます。ロングパス（\\?\付きのUNC)は渡されません。<para />
		/// ex) "c:\aaa\bbb\cc 漢字.avi"
		/// </summary>
		public string OutputFilePath
		{
			get { return base.FileName; }
		}

		/// <summary>
		/// 途中で出力を中断したか確認する関数
		/// 出力中で処理に時間がかかるときにチェックすると中断した時に速やかに終了できる
		/// 戻り値 TRUEなら中断
		/// </summary>
		public bool IsOutputAborted
		{
			get { return this._aborted; }
		}

		/// <summary>
		/// [out] 指定したフレームの画像データへのポインターを返します。<para />
		/// サイズは出力する画像のフレームのサイズ(outputinfo->w*outputinfo->hの大きさのDIB形式)になります。
		/// </summary>
		public byte[] GetOutputImage(int frame)
		{
			// Size of the 32-bit source frame, reserved through CacheLocker while rendering.
			long totalLength = this.OutputImageWidth * this.OutputImageHeight * 4;
			if (_lastImageData == null || _lastImageData.Length < this.OutputImageFrameSize)
			{
				CacheManager.Manager.DemandTemporalMemory(this.OutputImageFrameSize);
				this._lastImageData = new byte[this.OutputImageFrameSize];
				CacheManager.Manager.AddWeakCache(_lastImageData, _lastImageData.Length);
			}

			// Frame index to seconds via scale over rate: frame 3 at 30/1 is 0.1 seconds after
			// StartTime.
			double time = (double)frame * this.OutputImageFrameRateScale / this.OutputImageFrameRateBase;
			time += this.StartTime;

			int lenX32 = this.OutputImageWidth * 4;
			int lenX24 = this.OutputImageWidth * 3 + 3 & ~3;
			int lenX24Ext = lenX24 - this.OutputImageWidth * 3;

			using (CacheLocker cacheLocker = new CacheLocker(totalLength))
			using (var bitmap = this._compo.RenderingImage(time))
			{
				// ビットマップデータからバッファにコピー。
				var data = bitmap.GetData();
				// Rows are converted in parallel; each iteration writes only its own lenX24 slice
				// of the buffer.
				Parallel.For(0, bitmap.Height, (y) =>
				{
					int lpbmpsrc = lenX32 * y;
					int topsrc = lpbmpsrc + lenX32;
					int lpbmpdst = lenX24 * y;
					while (lpbmpsrc < topsrc)
					{
						// Each colour byte is premultiplied by alpha with rounding and alpha is
						// dropped: colour 200 with alpha 128 gives (25600 + 127) / 255 = 100.
						this._lastImageData[lpbmpdst + 0] = (byte)((data[lpbmpsrc + 0] * data[lpbmpsrc + 3] + 127) / 255);
						this._lastImageData[lpbmpdst + 1] = (byte)((data[lpbmpsrc + 1] * data[lpbmpsrc + 3] + 127) / 255);
						this._lastImageData[lpbmpdst + 2] = (byte)((data[lpbmpsrc + 2] * data[lpbmpsrc + 3] + 127) / 255);
						lpbmpsrc += 4;
						lpbmpdst += 3;
					}
					// lpbmpdst now points just past the row's pixels, so this zeroes the alignment
					// padding.
					Array.Clear(this._lastImageData, lpbmpdst, lenX24Ext);
				});
			}

			return this._lastImageData;
		}

		/// <summary>
		/// [out] 指定したサンプルの音声データへのポインターを返します。<para />
		/// データフォーマットはimgetwaveformatで取得できるWAVEFORMATEX形式です。<para />
		/// 同じサンプルを指定しても呼び出しごとに値が保障されません。<para />
		/// もしデータの参照を残しておきたい場合はコピーしてください。<para />
		/// </summary>
		public byte[] GetOutputAudio(int start, int length)
		{
			// Sample positions become seconds: start 48000 and length 1600 at 48000 Hz give time
			// 1.0 and timeLen about 0.033, then StartTime shifts them to composition time.
			double time = (double)start / this.OutputAudioSampleRate;
			double then = (double)(start + length) / this.OutputAudioSampleRate;
			double timeLen = then - time;
			time += this.StartTime;

			CacheManager.Manager.DemandTemporalMemory((length + 1) * ReferenceData.WaveFormat.nBlockAlign);
			// Unlike the image buffer, the array returned by RenderingAudio replaces the previous
			// one on each call.
			this._lastAudioData = _compo.RenderingAudio(time, timeLen);
			CacheManager.Manager.AddWeakCache(_lastAudioData, _lastAudioData.Length);
			return this._lastAudioData;
		}

		/// <summary>
		/// [out] 指定したフレームの画像データが存在するかなどを取得します。<para />
		/// </summary>
		public OutputVideoFrameFlags GetVideoFrameFlags(int frame)
		{
			// 未実装。
			return OutputVideoFrameFlags.None;
		}

		/// <summary>
		/// Frame進捗を指定します。<para />
		/// 出力時に時間のかかる処理を行っている場合に、書き出し関数から呼び出されます。<para />
		/// </summary>
		public FrameProgressDelegate FrameProgress
		{
			get { return this._frameProgress; }
			set { this._frameProgress = value; }
		}

		/// <summary>
		/// 実行中のプレビューを更新する<para />
		/// 出力中で他の情報を表示したい場合に呼び出します。<para />
		/// </summary>
		public UpdatePreviewDelegate UpdatePreview
		{
			get { return null; }
			set { /* NOP. */ }
		}

		#endregion

		#region IDisposable メンバ記述

		public override void Dispose()
		{
			// Repeated calls are harmless, since FreeOutputPlugin skips a null plugin.
			Finish();
		}

		#endregion
	}
}
