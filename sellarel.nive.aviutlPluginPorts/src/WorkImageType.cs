namespace sellarel.nive.aviutlPluginPorts
{
	/// <summary>
	/// 中間ファイル画像ファイル形式を定義します。
	/// </summary>
	public enum WorkImageType
	{
		/// <summary>
		/// PNG
		/// </summary>
		Png,
		/// <summary>
		/// ビットマップ
		/// </summary>
		Bmp,
		/// <summary>
		/// 独自BGRカラーバイナリ形式
		/// </summary>
		Bgr24
	}
}
