using System.Drawing;

namespace sellarel.nive.aviutlPluginPorts
{
	/// <summary>
	/// プレビュー画像を持つオブジェクトのためのインターフェイスを提供します。
	/// </summary>
	public interface IHavePreviewImage
	{
		/// <summary>
		/// プレビュー画像を取得します。
		/// </summary>
		Image PreviewImage { get; }
	}
}
