namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a debug method's plugin adds to an embedded debug session.
	/// </summary>
	public interface IVisualGDBEmbeddedDebugExtension
	{
		/// <summary>
		/// Null when the plugin has no data channel of its own.
		/// </summary>
		ICustomRealTimeWatchDataSource RealTimeWatchDataSource { get; }
	}
}
