/*
 * Keeps one process-wide Hashtable of settings and saves it as a SOAP XML file under
 * OutputPlugin.ConfigDataDirPath. Load replaces the table only when the file exists; Save creates
 * the directory and overwrites the file.
 */
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;

namespace sellarel.aviutl.plugins
{
    /// <summary>
    /// ライブラリとプラグインの設定値を保持し、SoapFormatter でファイルに保存します。
    /// </summary>
    public class LibraryConfig
    {
        /// <summary>
        /// 共有される設定値を取得します。
        /// </summary>
        public static readonly LibraryConfig Datas = new LibraryConfig();

        /// <summary>
        /// 設定ファイルのパスを取得します。
        /// </summary>
        public static readonly string ConfigFilePath =
            Path.Combine(OutputPlugin.ConfigDataDirPath, typeof(LibraryConfig).FullName + ".xml");

        /// <summary>
        /// Load swaps in the deserialized table instead of merging into it, so values set before
        /// Load are lost when a file exists.
        /// </summary>
        Hashtable _datas = new Hashtable();

        /// <summary>
        /// 指定したキーの値を設定または取得します。キーが無い場合は null を返します。
        /// </summary>
        public object this[string key]
        {
            // Hashtable returns null for a missing key, so ContainsKey is the only way to tell a
            // missing key from a stored null.
            get { return _datas[key]; }
            set { _datas[key] = value; }
        }

        public bool ContainsKey(string key)
        {
            return _datas.ContainsKey(key);
        }

        /// <summary>
        /// 設定ファイルがあれば、その内容を読み込みます。
        /// </summary>
        public void Load()
        {
            if (File.Exists(ConfigFilePath))
            {
                using (var stream = File.OpenRead(ConfigFilePath))
                {
                    _datas = (Hashtable)new SoapFormatter().Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// 設定ファイルに保存します。
        /// </summary>
        public void Save()
        {
            // File.Create fails when the directory is missing, so the directory is created first.
            Directory.CreateDirectory(OutputPlugin.ConfigDataDirPath);
            using (var stream = File.Create(ConfigFilePath))
            {
                new SoapFormatter().Serialize(stream, _datas);
            }
        }
    }

    /// <summary>
    /// ホストとやり取りする基準のデータ形式です。
    /// </summary>
    public static class ReferenceData
    {
        /// <summary>
        /// 音声の形式（PCM 44100Hz 16ビット 2チャンネル）です。
        /// </summary>
        public static readonly tWAVEFORMATEX WaveFormat = new tWAVEFORMATEX
        {
            wFormatTag = 1,
            nChannels = 2,
            nSamplesPerSec = 44100,
            nAvgBytesPerSec = 44100 * 4,
            nBlockAlign = 4,
            wBitsPerSample = 16,
        };
    }
}
