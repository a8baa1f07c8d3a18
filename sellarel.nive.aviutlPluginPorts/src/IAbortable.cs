namespace sellarel.nive.aviutlPluginPorts
{
	/// <summary>
	/// 中断可能な操作であることを表すインターフェイスを提供します。
	/// </summary>
	public interface IAbortable
	{
		/// <summary>
		/// 現在の操作の中断を試みます。
		/// </summary>
		void Abort();
	}
}
