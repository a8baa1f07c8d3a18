/*
 * Buffers a rendered project as intermediate files in a work folder, one file per video frame and
 * one per audio chunk, and later returns that data to an AviUtl output plugin chosen in a settings
 * dialog. The expected order is Initialize, then ShowSaveOption, then any number of AddFrameImage
 * and AddFrameAudio calls, then Close. Each Add call writes a file named from a prefix plus a
 * running counter, so the counters also serve as the frame counts reported through IOutputInfo.
 * Close passes this instance as each of the last three arguments of AviutlOutputDialog, and
 * GetOutputImage and GetOutputAudio read the files back into reused buffers. Finish is reached
 * from Close, Dispose, the finalizer and a cancelled settings dialog. It releases the plugin and,
 * unless work deletion is turned off, removes the intermediate files and the folder this instance
 * created.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using sellarel.aviutl.plugins;
using System.IO;
using nicoAE.Plugin.Interface;
using System.Drawing.Drawing2D;
using nicoAE.Plugin.Utils;

namespace sellarel.nive.aviutlPluginPorts
{
	/// <summary>
	/// AviUtl出力プラグインを使用するメディア出力プラグインです。
	/// </summary>
	public class MediaOutput : IMediaOutput, IOutputInfo, IHavePreviewImage, IAbortable
	{
		#region 定数

		/// <summary>
		/// 中間画像ファイル名の接頭辞。
		/// </summary>
		public const string ImageFileNamePrefix = "__image_";
		/// <summary>
		/// 中間音声ファイル名の接頭辞。
		/// </summary>
		public const string AudioFileNamePrefix = "__audio_";

		/// <summary>
		/// 中間 Blank。
		/// </summary>
		private static readonly byte[] TempImageBlankData = new byte[4];
		/// <summary>
		/// 秒あたりの音声サイズ。
		/// </summary>
		private static readonly int AudioSizePerSecond =
			(int)ReferenceData.WaveFormat.nSamplesPerSec * ReferenceData.WaveFormat.nBlockAlign;
		
		#endregion
		#region インスタンスメンバ

		/// <summary>
		/// 作業フォルダパス。
		/// </summary>
		private string _workDirPath;
		/// <summary>
		/// 作業フォルダ生成済みかどうか。
		/// </summary>
		private bool _workDirCreated;

		/// <summary>
		/// 出力ファイル拡張子。
		/// </summary>
		private string _imageFileExtension = ".png";
		/// <summary>
		/// 出力ファイル形式。
		/// </summary>
		private ImageFormat _imageFormat = ImageFormat.Png;
		/// <summary>
		/// 中間画像ファイルパス共通部。
		/// </summary>
		private string _imageFilePathPrefix;
		/// <summary>
		/// 中間音声ファイルパス共通部。
		/// </summary>
		private string _audioFilePathPrefix;
		/// <summary>
		/// 設定された中間画像ファイル形式。
		/// </summary>
		private WorkImageType _imageFileType;

		/// <summary>
		/// 画像サイズ。
		/// </summary>
		private Size _imageSize;
		/// <summary>
		/// フレームレート。
		/// </summary>
		private Fraction _frameRate;
		/// <summary>
		/// フレーム数。
		/// </summary>
		private int _frameCount;

		/// <summary>
		/// 設定される出力ファイルのパス。
		/// </summary>
		private string _outputFilePath = "";
		/// <summary>
		/// 完了時に作業ファイルを削除するかどうか。
		/// </summary>
		private bool _deleteWork = true;
		/// <summary>
		/// 設定される出力プラグイン。
		/// </summary>
		private OutputPlugin _plugin;

		/// <summary>
		/// 中間画像フレーム数。
		/// </summary>
		private int _imageFrameCount;
		/// <summary>
		/// 中間音声フレーム数。
		/// </summary>
		private int _audioFrameCount;

		/// <summary>
		/// 最後に取得した画像。
		/// </summary>
		private Bitmap _lastImage;
		/// <summary>
		/// 最後に取得した画像データ。
		/// </summary>
		private byte[] _lastImageData;
		/// <summary>
		/// 最後に取得した音声データ。
		/// </summary>
		private byte[] _lastAudioData;

		/// <summary>
		/// 動作をキャンセルされたかどうか。
		/// </summary>
		private bool _outputAborted;
		/// <summary>
		/// 出力実行済みかどうか。
		/// </summary>
		private bool _executed;
		/// <summary>
		/// フレーム進捗。
		/// </summary>
		private FrameProgressDelegate _frameProgress;
		/// <summary>
		/// プレビュー更新。
		/// </summary>
		private UpdatePreviewDelegate _updatePreview;

		#endregion
		#region 静的メンバ

		/// <summary>
		/// 中間画像データ一時格納。
		/// </summary>
		private static byte[] _tempImageData = null;
		/// <summary>
		/// 中間画像データ一時格納同期化用。
		/// </summary>
		private static object _tempImageDataLock = new object();

		#endregion

		#region コンストラクタ

		/// <summary>
		/// 新しく生成された MediaOuput クラスの
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public MediaOutput()
		{
		}

		/// <summary>
		/// MediaOutput クラスのインスタンスが破棄される際の前処理を実行します。
		/// </summary>
		~MediaOutput()
		{
			// Dispose only calls Finish, which catches every exception, so cleanup errors are
			// swallowed there instead of escaping the finalizer.
			Dispose();
		}

		#endregion

		#region 使用ユーティリティ

		/// <summary>
		/// OutputPlugin をメモリから解放します。
		/// </summary>
		private void FreeOutputPlugin()
		{
			if (_plugin != null)
			{
				try
				{
					// The plugin's own folder is pushed onto CurrentDirectoryStack while it is
					// released, and the finally block pops it even if Dispose throws.
					CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));
					_plugin.Dispose();
					// Clearing the field turns repeated calls, such as Close followed by Dispose,
					// into no-ops.
					_plugin = null;
				}
				finally
				{
					CurrentDirectoryStack.Instance.Pop();
				}
			}
		}
		/// <summary>
		/// 作業フォルダを生成します。
		/// </summary>
		private bool CreateWorkDirectory()
		{
			bool fCreateDir = false;

			// A folder is marked as created only when it did not already exist, so Finish removes
			// only a folder this instance made itself.
			if (!Directory.Exists(_workDirPath))
			{
				Directory.CreateDirectory(_workDirPath);
				_workDirCreated = true;
				fCreateDir = true;
			}

			return fCreateDir;
		}
	
		/// <summary>
		/// 指定されたフレームに対応する一時画像ファイルのフルパスを取得します。
		/// </summary>
		/// <param name="frame">フレーム数。</param>
		private string GetImageFilePath(int frame)
		{
			// A path is the prefix plus the decimal frame index plus the extension. With PNG,
			// frame 12 gives __image_12.png in the work folder; indexes are not zero-padded.
			return _imageFilePathPrefix + frame + _imageFileExtension;
		}
		/// <summary>
		/// 指定されたフレームに対応する一時音声ファイルのフルパスを取得します。
		/// </summary>
		/// <param name="frame">フレーム数。</param>
		private string GetAudioFilePath(int frame)
		{
			// Audio chunks use the same scheme with a fixed .sndpart extension, e.g.
			// __audio_12.sndpart.
			return _audioFilePathPrefix + frame + ".sndpart";
		}

		#endregion
		#region 補助プロパティ

		/// <summary>
		/// 出力する一時画像ファイルのフルパスを取得します。
		/// </summary>
		private string OutputImageFilePath
		{
			get
			{
				// While frames are being added this points at the next unused index; while Finish
				// counts down it points at each earlier index in turn.
				return GetImageFilePath(_imageFrameCount);
			}
		}
		/// <summary>
		/// 出力する一時音声ファイルのフルパスを取得します。
		/// </summary>
		private string OutputAudioFilePath
		{
			get
			{
				return GetAudioFilePath(_audioFrameCount);
			}
		}

		/// <summary>
		/// 音声 1 フレームのサイズ（小数値）を取得します。
		/// </summary>
		private double AudioFrameLogicalSize
		{
			get
			{
				// Gives the exact number of audio bytes per video frame, without truncation. For
				// example, 192000 bytes per second at 30000/1001 fps gives 6406.4.
				return (double)AudioSizePerSecond * _frameRate.Denominator / _frameRate.Numerator;
			}
		}
		/// <summary>
		/// 音声 1 フレームのサイズを取得します。
		/// </summary>
		private int AudioFrameSize
		{
			get
			{
				// The long cast keeps the product from overflowing int before the division, and
				// the result is then floored to whole samples. For example, 192000*1001/30000 =
				// 6406, rounded down to 6404 bytes, which is 1601 samples.
				int size = (int)((long)AudioSizePerSecond * _frameRate.Denominator / _frameRate.Numerator);
				return size / OutputAudioSampleSize * OutputAudioSampleSize;
			}
		}
		/// <summary>
		/// 音声 1 フレームのサンプル数を取得します。
		/// </summary>
		private int AudioSampleCountPerFrame
		{
			get
			{
				return AudioFrameSize / OutputAudioSampleSize;
			}
		}
		/// <summary>
		/// 音声 (バイト値) に対応するフレーム(小数値)を計算します。
		/// </summary>
		private double CalcAudioFrameFromBytes(double length)
		{
			// Uses the untruncated frame size, so the fractional position can drift slightly from
			// positions based on AudioFrameSize.
			return length / AudioFrameLogicalSize;
		}

		#endregion

		#region 出力

		/// <summary>
		/// 再生処理を完了します。
		/// </summary>
		public void Finish()
		{
			try
			{
				// The plugin is released before any file work, so it is freed even if a later
				// deletion throws into the catch below.
				FreeOutputPlugin();

				if (_lastImage != null)
				{
					// The field is cleared before the bitmap is disposed, so it never refers to a
					// bitmap that is being disposed.
					Bitmap bitmapToBeDisposed = _lastImage;
					_lastImage = null;
					bitmapToBeDisposed.Dispose();
				}
				_lastImageData = null;
				_lastAudioData = null;

				if (_deleteWork)
				{
					// Pre-decrementing walks the indexes from count-1 down to 0. Because
					// OutputImageFilePath reads the decremented counter, each file written by
					// AddFrameImage is visited; the counter ends at -1 and is reset below.
					while ((--_imageFrameCount) >= 0)
					{
						if (File.Exists(OutputImageFilePath)) File.Delete(OutputImageFilePath);
					}
					while ((--_audioFrameCount) >= 0)
					{
						if (File.Exists(OutputAudioFilePath)) File.Delete(OutputAudioFilePath);
					}
					// The non-recursive delete removes the folder only if it is empty. If anything
					// else is left, it throws and the error is ignored.
					if (_workDirCreated && Directory.Exists(_workDirPath))
					{
						try
						{
							Directory.Delete(_workDirPath, false);
						}
						catch
						{
							// 削除失敗しても終了。
						}
					}
				}
				// The counters are reset even when _deleteWork is false, so leftover files are no
				// longer counted and a later Finish does not touch them.
				_imageFrameCount = _audioFrameCount = 0;
			}
			catch
			{
				// 例外出さない。
			}
		}
		
		/// <summary>
		/// 指定された画像を BGR24 形式の画素データとしてストリームに出力します。
		/// </summary>
		/// <param name="stream">出力ストリーム。</param>
		/// <param name="image">出力する画像。</param>
		private static void WriteBgr24Image(Stream stream, Bitmap image)
		{
			int width = image.Width;
			int height = image.Height;
			int widthPerLine = width * 3;
			// Rows are padded to a multiple of 4 bytes as in a DIB. For example, width 5 gives 15
			// bytes per row, aligned to 16, so 1 blank byte is written after each row.
			int alignedWidthPerLine = (widthPerLine + 3) & (~3);
			int extendedWidth = alignedWidthPerLine - widthPerLine;
			// The 32bpp copy has exactly 4 bytes per pixel and no row padding, so width*height*4
			// covers the whole locked image.
			int totalSize = width * height * 4;

			// The scratch buffer is static and shared by all instances, so the lock guards both
			// its growth and its use. It only grows, up to the largest image seen.
			lock (_tempImageDataLock)
			{
				if (_tempImageData == null || _tempImageData.Length < totalSize)
				{
					_tempImageData = new byte[totalSize];
				}

				BitmapData data =
					image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
					ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				// Locking as Format32bppArgb converts any source format to B, G, R, A byte order
				// per pixel in memory.
				Marshal.Copy(data.Scan0, _tempImageData, 0, totalSize);
				image.UnlockBits(data);
				for (int y = 0, tempIndex = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						// Writing the first 3 of every 4 bytes keeps B, G and R and drops alpha;
						// rows are written in the order the locked data holds them.
						stream.Write(_tempImageData, tempIndex, 3);
						tempIndex += 4;
					}
					if (extendedWidth > 0)
					{
						stream.Write(TempImageBlankData, 0, extendedWidth);
					}
				}
			}
		}

		#endregion

		#region IMediaOutput メンバ

		/// <summary>
		/// 出力プラグインの名前を取得します。
		/// </summary>
		public string PluginName
		{
			get { return "AviUtl出力プラグイン利用"; }
		}

		/// <summary>
		/// 出力プラグインが対応するメディアタイプを取得します。
		/// </summary>
		public MediaType InputType
		{
			get { return MediaType.Directory; }
		}

		/// <summary>
		/// 出力プラグインが対応する 保存する / 他のファイル タイプを取得します。
		/// </summary>
		public string CorrespondingType
		{
			// The file-dialog filter text asks for a work folder name and matches any name.
			get { return "作業フォルダ名を入力してください|*"; }
		}

		/// <summary>
		/// 保存されるファイル名を取得します。
		/// </summary>
		public string FileName
		{
			get { return _outputFilePath; }
		}
		
		/// <summary>
		/// プラグインを初期化して準備を行います。
		/// </summary>
		/// <param name="workDirPath">現在の作業フォルダへのパス</param>
		/// <param name="host">このプラグインのホストを表すオブジェクト(ホストの情報取得に使用します。)</param>
		public void Initialize(string workDirPath, IHost host)
		{
			// On IOException the name gets a numeric suffix: first the given path, then path+1,
			// path+2 and so on up to path+99, after which the exception is rethrown. An existing
			// folder raises no exception and is reused as it is.
			for (int count = 0; ; count++)
			{
				try
				{
					// この実装では、作業フォルダパスを保持し、
					// 必要な作業フォルダを作成出力や最後の処理と連動して作るが、
					// 他のプラグインとの連動で指定フォルダ名の重複が考えられるので、重複回避も留意した。

					_workDirPath = (count == 0) ? workDirPath : (workDirPath + count);
					CreateWorkDirectory();
					break;
				} catch (IOException ex)
				{
					if (count >= 99)
					{
						throw ex;
					}
				}
			}
			// Combining the folder with a file-name prefix gives the common part of each path; the
			// frame number and extension are appended later.
			_imageFilePathPrefix = Path.Combine(_workDirPath, ImageFileNamePrefix);
			_audioFilePathPrefix = Path.Combine(_workDirPath, AudioFileNamePrefix);

			_imageSize = host.ProjectSize;
			_frameCount = host.ProjectLength;
			try
			{
				// A rate of zero or less, or one for which the Fraction constructor throws
				// ArgumentOutOfRangeException, falls back to an integer rate: 1/1 when the rate is
				// at most 1, otherwise 960/1.
				if (host.ProjectFrameRate <= 0)
					throw new ArgumentOutOfRangeException();
				_frameRate = new Fraction(host.ProjectFrameRate);
			}
			catch (ArgumentOutOfRangeException)
			{
				_frameRate.Numerator = (host.ProjectFrameRate <= 1) ? 1 : 30 * 32;
				_frameRate.Denominator = 1;
			}
			LibraryConfig.Datas.Load();
			
			// Resetting _executed lets Close show the output dialog again for this new run.
			_executed = false;
		}

		/// <summary>
		/// プラグインの保存を行う際に、
		/// オプションの設定を行うためのダイアログが必要な場合は、
		/// このメソッドに記述を行ってください。
		/// </summary>
		/// <param name="hwnd">親ウィンドウのウィンドウハンドル</param>
		/// <returns>成功した場合は true、失敗した場合は false</returns>
		public bool ShowSaveOption(System.IntPtr hwnd)
		{
			bool success = false;
			try
			{
				using (MediaOutputConfigDialog fsd = new MediaOutputConfigDialog())
				{
					success = fsd.ShowDialog() == DialogResult.OK;
					if (success)
					{
						// Any previously chosen plugin is released before the one from the dialog
						// replaces it.
						FreeOutputPlugin();

						_plugin = fsd.Plugin;
						_outputFilePath = fsd.FileName;
						_deleteWork = fsd.DeleteWork;

						_imageFileType = fsd.WorkImageType;
						_imageFileExtension = "." + WorkImageTypeUtil.GetExtension(_imageFileType);
						// When GetImageFormat yields null, AddFrameImage and GetOutputImage branch
						// on _imageFileType instead and handle the raw Bgr24 layout.
						_imageFormat = WorkImageTypeUtil.GetImageFormat(_imageFileType);
					}
				}
			}
			catch (ArgumentException)
			{
				success = false;
			}
			if (!success)
			{
				// On cancel or ArgumentException, Finish releases any plugin and cleans up the
				// work folder set up in Initialize.
				Finish();
			}
			return success;
		}

		/// <summary>
		/// image を画像フレームとして格納します。
		/// </summary>
		/// <param name="image">出力する Bitmap (32bitRGB) が渡される。読み取り専用なのでコピーせずこの内容は書き換えない。</param>
		public void AddFrameImage(Bitmap image)
		{
			// Recreates the work folder if it was removed after Initialize; an existing folder is
			// left as it is.
			CreateWorkDirectory(); // 念のため

			// The file index is the current count, so the n-th image added becomes frame n-1. The
			// counter advances only after the write completes.
			using (FileStream stream = new FileStream(OutputImageFilePath, FileMode.Create, FileAccess.Write))
			{
				if (_imageFormat != null)
				{
					// Encoded formats are written by GDI+; otherwise the raw Bgr24 layout whose
					// size matches OutputImageFrameSize is written.
					image.Save(stream, _imageFormat);
				}
				else
				{
					switch (_imageFileType)
					{
						case WorkImageType.Bgr24:
							WriteBgr24Image(stream, image);
							break;
						default:
							throw new InvalidOperationException("中間画像ファイル形式が不正です。");
					}
				}
				stream.Close();
			}
			_imageFrameCount++;
		}

		/// <summary>
		/// audio を音声フレームとして格納します。
		/// </summary>
		/// <param name="audio">
		/// 出力する４チャンネル２ byte 整数音データ (PCM_16bit Stereo) が渡される。
		/// 読み取り専用なのでコピーせずこの内容は書き換えない。
		/// </param>
		public void AddFrameAudio(byte[] audio)
		{
			CreateWorkDirectory();

			// Each call stores one chunk file with the bytes unchanged. GetOutputAudio's position
			// math assumes every chunk holds AudioFrameSize bytes.
			using (FileStream stream = new FileStream(OutputAudioFilePath, FileMode.Create, FileAccess.Write))
			{
				stream.Write(audio, 0, audio.Length);
				stream.Close();
			}
			_audioFrameCount++;
		}
		
		/// <summary>
		/// 必要なら出力プラグインに出力させた後保存プラグインをクローズします。
		/// </summary>
		public void Close()
		{
			try
			{
				// The abort flag is cleared before the dialog, so an abort left over from an
				// earlier run does not carry into this one.
				_outputAborted = false;
				if (_executed)
				{
					// 出力済みのため処理なし。
				}
				else
				{
					// The dialog is skipped when no image or audio chunk was added, since both
					// counts come from the file counters.
					if (OutputImageFrameCount > 0 || OutputAudioSampleCount > 0)
					{
						using (var dialog = new AviutlOutputDialog(_plugin, this, this, this))
						{
							dialog.ShowDialog();
						}
					}
				}
			}
			catch (Exception exc)
			{
				// Errors are shown to the user instead of being rethrown, and the finally block
				// still marks the run as done and cleans up.
				MessageBox.Show(exc.Message, "エラー", MessageBoxButtons.OK);
			}
			finally
			{
				// Once _executed is set, later Close calls only run Finish and do not reopen the
				// dialog until Initialize resets it.
				_executed = true;
				_outputAborted = false;

				Finish();
			}
		}
		
		#endregion

		#region IDisposable メンバ

		/// <summary>
		/// このインスタンスによって使用されているすべてのリソースを
		/// 解放します。
		/// </summary>
		public void Dispose()
		{
			Finish();
		}

		#endregion

		#region IOutputInfo メンバ

		/// <summary>
		/// 出力データの種類をOutputTypeの組み合わせで返します。
		/// （ビデオとオーディオの種類。無音の場合はOT_VIDEO）
		/// </summary>
		public OutputFlags OutputTypes
		{
			get
			{
				// Video is always reported; audio is added only when at least one chunk was
				// written.
				OutputFlags result = OutputFlags.Video;
				if (_audioFrameCount > 0)
				{
					result |= OutputFlags.Audio;
				}
				return result;
			}
		}
		/// <summary>
		/// 映像画像の幅を返します。
		/// 映像がない場合は-1が返ります。
		/// </summary>
		public int OutputImageWidth
		{
			get { return _imageSize.Width; }
		}
		/// <summary>
		/// 映像画像の高さを返します。
		/// 映像がない場合は-1が返ります。
		/// </summary>
		public int OutputImageHeight
		{
			get { return _imageSize.Height; }
		}
		/// <summary>
		/// 映像レートを返します。
		/// 映像がない場合は-1が返ります。
		/// </summary>
		public int OutputImageFrameRateBase
		{
			get { return _frameRate.Numerator; }
		}
		/// <summary>
		/// 映像スケールを返します。
		/// 映像がない場合は-1が返ります。
		/// </summary>
		public int OutputImageFrameRateScale
		{
			get { return _frameRate.Denominator; }
		}
		/// <summary>
		/// GetOutputImageの画像が何フレーム分あるのかを返します。
		/// </summary>
		public int OutputImageFrameCount
		{
			get { return _imageFrameCount; }
		}
		/// <summary>
		/// 映像画像のサイズ（バイト数）を返します。
		/// 映像がない場合は-1が返ります。
		/// </summary>
		public int OutputImageFrameSize
		{
			// Gives the bytes per BGR24 frame with rows aligned to 4 bytes. For 1920x1080, each
			// row is 5760 bytes (already aligned), times 1080 rows = 6220800.
			get { return ((_imageSize.Width * 3 + 3) / 4 * 4) * _imageSize.Height; }
		}
		/// <summary>
		/// サンプリングレートを返します。
		/// 音声がない場合は-1が返ります。
		/// </summary>
		public int OutputAudioSampleRate
		{
			// The rate is derived back from the truncated samples per frame, so it can differ
			// slightly from the source rate: 1601 samples at 30000/1001 gives 47982.
			get { return (int)(AudioSampleCountPerFrame * (double)_frameRate.Numerator / _frameRate.Denominator); }
		}
		/// <summary>
		/// 音声チャンネル数を返します。
		/// 音声がない場合は-1が返ります。
		/// </summary>
		public int OutputAudioChannel
		{
			get { return 2; }
		}
		/// <summary>
		/// GetOutputAudioの音声が何サンプル分あるのかを返します。
		/// </summary>
		public int OutputAudioSampleCount
		{
			// The total assumes every chunk holds exactly AudioSampleCountPerFrame samples.
			get { return AudioSampleCountPerFrame * _audioFrameCount; }
		}
		/// <summary>
		/// 音声サンプルのサイズ（バイト数）を返します。
		/// 音声がない場合は-1が返ります。
		/// </summary>
		public int OutputAudioSampleSize
		{
			// 4 bytes per sample matches 2 channels of 16-bit values, and every audio size in this
			// class is rounded to a multiple of it.
			get { return 4; }
		}
		/// <summary>
		/// 出力ファイル名を獲得します。
		/// </summary>
		public string OutputFilePath
		{
			get
			{
				return FileName;
			}
		}
		/// <summary>
		/// システムから動作をキャンセルされたかどうかを取得します。
		/// </summary>
		public bool IsOutputAborted
		{
			get { return _outputAborted; }
		}
		/// <summary>
		/// 指定されたフレームの映像画像を獲得します。
		/// </summary>
		/// <param name="frame">フレーム数</param>
		/// <returns>映像画像が返ります。形式は BGR24（DIB形式）です。（範囲外は例外）</returns>
		public byte[] GetOutputImage(int frame)
		{
			try
			{
				// Both buffers are reused across calls and replaced only when too small or when
				// the size changed, so callers receive the same array each time.
				if (_lastImageData == null || _lastImageData.Length < OutputImageFrameSize)
				{
					_lastImageData = new byte[OutputImageFrameSize];
				}
				if (_lastImage == null || _lastImage.Size != _imageSize)
				{
					if (_lastImage != null)
					{
						Bitmap bitmapToBeDisposed = _lastImage;
						_lastImage = null;
						bitmapToBeDisposed.Dispose();
					}
					// The preview bitmap is 24bpp, so its locked stride equals the 4-byte-aligned
					// row size used by OutputImageFrameSize.
					_lastImage = new Bitmap(_imageSize.Width, _imageSize.Height, PixelFormat.Format24bppRgb);
				}
				// An out-of-range frame throws into the catch below, which returns an all-zero
				// buffer instead of passing the exception on.
				if (0 > frame || frame >= OutputImageFrameCount)
				{
					throw new ArgumentOutOfRangeException("frame", frame, "フレーム数が範囲外です。");
				}

				if (_imageFormat != null)
				{
					using (Bitmap loadedImage = new Bitmap(GetImageFilePath(frame)))
					{
						using (Graphics g = Graphics.FromImage(_lastImage))
						{
							// SourceCopy replaces pixels instead of blending them, so alpha in the
							// decoded file does not mix with the previous frame's content.
							g.CompositingMode = CompositingMode.SourceCopy;
							g.DrawImage(loadedImage, 0, 0);
						}
					}
					{
						BitmapData data = _lastImage.LockBits(new Rectangle(0, 0, _imageSize.Width, _imageSize.Height),
							ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
						// Copies the whole padded 24bpp image, giving the same layout that
						// WriteBgr24Image writes for raw files.
						Marshal.Copy(data.Scan0, _lastImageData, 0, OutputImageFrameSize);
						_lastImage.UnlockBits(data);
					}
				}
				else if (_imageFileType == WorkImageType.Bgr24)
				{
					using (FileStream stream = new FileStream(GetImageFilePath(frame), FileMode.Open, FileAccess.Read))
					{
						// The raw file already has the exact output layout, so it is read straight
						// into the result buffer.
						stream.Read(_lastImageData, 0, OutputImageFrameSize);
						stream.Close();
					}
					// プレビュー表示操作で失敗するので、間引きして表示。
					if ((frame & 0x1f) == 0)
					{
						// This runs only for frame indexes that are multiples of 32 (0, 32, 64
						// ...); for other frames the preview keeps showing an earlier frame.
						BitmapData data = _lastImage.LockBits(new Rectangle(0, 0, _imageSize.Width, _imageSize.Height),
							ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
						Marshal.Copy(_lastImageData, 0, data.Scan0, OutputImageFrameSize);
						_lastImage.UnlockBits(data);
					}
				}
				else
				{
					throw new InvalidOperationException("中間画像ファイル形式が不正です。");
				}

			}
			catch
			{
				// Any failure, including a bad index or an unreadable file, results in a zeroed
				// buffer instead of an exception.
				if (_lastImageData != null) Array.Clear(_lastImageData, 0, _lastImageData.Length);
			}

			return _lastImageData;
		}
		/// <summary>
		/// 指定されたフレームの音声データを獲得します。
		/// （サンプル数に余りがある場合は、余りには0が詰められます。）
		/// </summary>
		/// <param name="start">開始サンプル位置</param>
		/// <param name="length">取得サンプル数（ length * OutputAudioSampleSize のサイズの配列が出力されます。）</param>
		/// <remarks>
		/// 出力範囲にて余りのデータは 0 データとなります。
		/// </remarks>
		/// <returns>音声データが返ります。形式は４チャンネル２ byte 整数で出力の正確なサンプル数ごとにすべて出力されます。（範囲外エラーは例外）</returns>
		public byte[] GetOutputAudio(int start, int length)
		{
			try
			{
				if (length < 0)
				{
					// Allocating an empty array first keeps the return value non-null when the
					// very first call has a negative length.
					if (_lastAudioData == null) _lastAudioData = new byte[0];
					throw new ArgumentOutOfRangeException("length", length, "取得サンプル長が 0 未満です。");
				}
				// The buffer is sized in bytes and only grows, so a shorter request returns an
				// array longer than length*4, with the tail zeroed below.
				int sizeNeeded = length * OutputAudioSampleSize;
				if (_lastAudioData == null || _lastAudioData.Length < sizeNeeded)
				{
					_lastAudioData = new byte[sizeNeeded];
				}
				if (start < 0)
				{
					throw new ArgumentOutOfRangeException("start", start, "開始サンプル位置が 0 未満です。");
				}
				else if (start + length > OutputAudioSampleCount)
				{
					throw new ArgumentOutOfRangeException("length", length, "取得サンプル範囲が範囲外です。");
				}

				int sampleCountPerFrame = AudioSampleCountPerFrame;
				if (sampleCountPerFrame <= 0)
				{
					throw new InvalidOperationException("1 フレームあたりの音声サンプル数が 0 です。");
				}

				// Splits the range into chunk index and byte offset. For example, with 1600
				// samples per chunk, start 1000 and length 2000: startFrame is 0 at byte 4000, and
				// end sample 3000 gives endFrame 1 at byte 5600.
				int startFrame = start / sampleCountPerFrame;
				int startOffsetBytes = (start % sampleCountPerFrame) * OutputAudioSampleSize;
				int endFrame = (start + length) / sampleCountPerFrame;
				int endOffsetBytes = ((start + length) % sampleCountPerFrame) * OutputAudioSampleSize;

				int requiredBytes = 0;

				// frame ごとの試行。
				for (int frame = startFrame; frame <= endFrame; frame++)
				{
					// An end that falls exactly on a chunk boundary needs nothing from that chunk,
					// so the chunk is not read.
					if (frame == endFrame && endOffsetBytes == 0) break;

					byte[] audioFrame = null;
					try
					{
						audioFrame = File.ReadAllBytes(GetAudioFilePath(frame));
					}
					catch
					{
						// A missing or unreadable chunk is treated as one full chunk of silence.
						audioFrame = new byte[AudioSampleCountPerFrame * OutputAudioSampleSize];
						Array.Clear(audioFrame, 0, audioFrame.Length);
					}
					int offset = 0;
					int lengthTo = audioFrame.Length;
					if (frame == startFrame)
					{
						offset = startOffsetBytes;
						lengthTo -= offset;
					}
					if (frame == endFrame)
					{
						// In the example above, chunk 0 gives 6400-4000 = 2400 bytes and chunk 1
						// gives 6400-(6400-5600) = 5600 bytes, 8000 bytes in all, which is 2000
						// samples.
						lengthTo -= audioFrame.Length - endOffsetBytes;
					}
					if (lengthTo > 0)
					{
						Array.Copy(audioFrame, offset,
							_lastAudioData, requiredBytes, lengthTo);
						requiredBytes += lengthTo;
					}
				}

				// Clears whatever an earlier, larger request left beyond this one.
				int remaining = _lastAudioData.Length - requiredBytes;
				if (remaining > 0)
				{
					Array.Clear(_lastAudioData, requiredBytes, remaining);
				}
			}
			catch
			{
				// Any failure, including an out-of-range request, returns the buffer fully zeroed.
				if (_lastAudioData != null) Array.Clear(_lastAudioData, 0, _lastAudioData.Length);
			}

			return _lastAudioData;
		}
		/// <summary>
		/// 指定されたフレームの映像状態を取得します。
		/// </summary>
		/// <param name="frame">フレーム数</param>
		/// <returns>映像フレームの状態フラグが返ります。</returns>
		public OutputVideoFrameFlags GetVideoFrameFlags(int frame)
		{
			// Every frame is reported with no flags.
			return OutputVideoFrameFlags.None;
		}
		/// <summary>
		/// 出力中のフレーム数を受け渡すためのデリゲートを設定します。
		/// デリゲートが設定された場合、出力側から呼び出されます。呼び出し後は直ちにデリゲートが呼び出されます。
		/// </summary>
		public FrameProgressDelegate FrameProgress
		{
			get { return _frameProgress; }
			set { _frameProgress = value; }
		}
		/// <summary>
		/// 更新時プレビューを受け渡すためのデリゲートを設定します。
		/// デリゲートが設定された場合、出力側から呼び出されます。
		/// </summary>
		public UpdatePreviewDelegate UpdatePreview
		{
			get { return _updatePreview; }
			set { _updatePreview = value; }
		}

		#endregion

		#region IHavePreviewImage メンバ

		/// <summary>
		/// プレビュー画像を取得します。
		/// </summary>
		public Image PreviewImage
		{
			// Null until GetOutputImage first runs and null again after Finish; later calls update
			// the same bitmap in place.
			get { return _lastImage; }
		}

		#endregion

		#region IAbortable メンバ

		/// <summary>
		/// 動作を中断します。
		/// </summary>
		public void Abort()
		{
			// Only sets the flag read through IsOutputAborted; Close clears it both before and
			// after the output dialog.
			_outputAborted = true;
		}

		#endregion
	}
}
