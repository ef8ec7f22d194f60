using System;

namespace VisualGDBExtensibility
{
	public delegate void RealTimeWatchDataHandler(byte[] data, int offset, int length);

	/// <summary>
	/// A plugin's own channel for real-time watch data, used instead of the built-in one.
	/// </summary>
	public interface ICustomRealTimeWatchDataSource
	{
		event RealTimeWatchDataHandler DataReceived;

		/// <summary>
		/// Raised when the target restarted, so data already buffered no longer belongs to the stream.
		/// </summary>
		event Action ResetDetected;

		/// <summary>
		/// Reads and reports data until the session ends; it blocks, so it runs on its own thread.
		/// </summary>
		void RunFromWorkerThread();
	}
}
