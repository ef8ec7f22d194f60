using System;

namespace BSPEngine.Tracing
{
	/// <summary>
	/// Raised by a trace target when receiving or decoding trace data fails.
	/// </summary>
	public class LowLevelTraceErrorEventArgs : EventArgs
	{
		public readonly Exception Error;

		public LowLevelTraceErrorEventArgs(Exception error)
		{
			Error = error;
		}
	}
}
