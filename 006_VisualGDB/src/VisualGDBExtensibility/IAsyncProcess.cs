using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A process on a target that runs while the caller goes on. Handlers are attached before Start.
	/// </summary>
	public interface IAsyncProcess : IDisposable
	{
		event LineReceivedHandler LineReceived;
		event ProcessExitedHandler ProcessExited;

		void Start();
		void SendBreak();
		void SendLine(string line);
		void Kill();

		bool HasExited { get; }
		/// <summary>
		/// -1 waits with no limit; the result says whether the process exited in time.
		/// </summary>
		bool WaitForExit(int milliseconds = -1);
		int ExitCode { get; }
	}
}
