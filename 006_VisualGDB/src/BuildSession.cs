using System;

/// <summary>
/// One batch of edits to a project's sources from the tree (adding new or existing files,
/// importing a folder). Work that has to wait until the whole batch is in place, such as
/// re-reading makefiles once the new files exist, is queued on StartParsingSourceFiles and runs
/// when the session is disposed.
/// </summary>
public sealed class BuildSession : IDisposable
{
	/// <summary>Raised once, when the session ends.</summary>
	public event Action StartParsingSourceFiles;

	public bool IsDisposed { get; private set; }

	/// <summary>Runs the queued work; later calls do nothing.</summary>
	public void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		var handlers = StartParsingSourceFiles;
		StartParsingSourceFiles = null;
		handlers?.Invoke();
	}
}
