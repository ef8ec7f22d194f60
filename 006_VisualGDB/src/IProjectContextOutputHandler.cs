using System.Threading;

/// <summary>
/// Receives the output lines of a project context's commands (e.g. a CMake run) and tells the
/// context when to abort them.
/// </summary>
internal interface IProjectContextOutputHandler
{
	/// <summary>Takes one output line; <paramref name="handled"/> tells whether it should not be shown further.</summary>
	void HandleProjectContextOutputLine(string line, out bool handled);

	/// <summary>The event that aborts the running command when set, or null when it can't be aborted.</summary>
	EventWaitHandle TryGetAbortEvent();
}
