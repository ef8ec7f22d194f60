using System;

namespace VisualGDBExtensibility
{
	public delegate void RemoteCommandExitedHandler(IRemoteCommand command, int? exitCode);

	public delegate void RemoteCommandTextReceivedHandler(IRemoteCommand command, string text, CommandStreamType stream);

	/// <summary>
	/// A command that a custom target runs. Handlers are attached before Start; after Start the
	/// command reports its output and, once, its exit.
	/// </summary>
	public interface IRemoteCommand : IDisposable
	{
		event RemoteCommandExitedHandler CommandExited;
		event RemoteCommandTextReceivedHandler TextReceived;

		void Start();
		void SendInput(string text);

		/// <summary>
		/// True while the command runs and can be interrupted.
		/// </summary>
		bool CanSendCtrlC { get; }
		bool SendCtrlC();

		/// <summary>
		/// Delivers the output events that are still queued.
		/// </summary>
		void FlushPendingOutputEvents();
	}
}
