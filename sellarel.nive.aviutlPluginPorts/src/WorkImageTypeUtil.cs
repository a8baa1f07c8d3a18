/*
 * Maps each WorkImageType to a file extension and to a System.Drawing ImageFormat. Both methods
 * throw ArgumentException for values outside the three enum members, such as (WorkImageType)5.
 */
using System;
using System.Drawing.Imaging;

namespace sellarel.nive.aviutlPluginPorts
{
	/// <summary>
	/// 中間画像ファイル形式型を操作するための静的メソッドを提供します。
	/// </summary>
	public static class WorkImageTypeUtil
	{
		/// <summary>
		/// 指定した画像ファイルの形式が表す拡張子を取得します。
		/// </summary>
		/// <param name="format">画像ファイルの形式</param>
		/// <returns>画像ファイルの拡張子</returns>
		/// <exception cref="System.ArgumentException">指定した画像ファイル形式が不正な場合。</exception>
		public static string GetExtension(WorkImageType format)
		{
			string extension = null;
			switch (format)
			{
			case WorkImageType.Png: extension = "png"; break;
			case WorkImageType.Bmp: extension = "bmp"; break;
			case WorkImageType.Bgr24: extension = "bgr24"; break;
			default: throw new ArgumentException("中間画像ファイル形式が不正です。", "format");
			}
			return extension;
		}
        /// <summary>
        /// Returns the ImageFormat used to save an intermediate image of the given type.
        /// </summary>
        public static ImageFormat GetImageFormat(WorkImageType format)
        {
            ImageFormat imageFormat = null;
            switch (format)
	        {
            case WorkImageType.Png: imageFormat = ImageFormat.Png; break;
			case WorkImageType.Bmp: imageFormat = ImageFormat.Bmp; break;
			// Bgr24 has no ImageFormat, so this returns null, and callers must check for it rather
			// than pass it to Image.Save.
			case WorkImageType.Bgr24: imageFormat = null; break;
			default: throw new ArgumentException("中間画像ファイル形式が不正です。", "format");
	        }
            return imageFormat;
        }
	}
}
