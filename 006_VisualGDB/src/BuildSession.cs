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

	/// <summary>Where a build the IDE runs in the session writes its output; disposed with the session.</summary>
	public IBuildOutputSink Output { get; set; }

	/// <summary>The kind of build the session ran, once it has finished (see i_2).</summary>
	public VisualGDB.ProjectEngine.VirtualProjectBuildType? FinishedBuildType { get; private set; }

	/// <summary>Whether the finished build succeeded; null while the build has not finished.</summary>
	public bool? Succeeded { get; private set; }

	/// <summary>Raised when the build job reports the end of the build run in this session.</summary>
	public event Action<VisualGDB.ProjectEngine.VirtualProjectBuildType, bool> BuildFinished;

	/// <summary>
	/// The build job tells the session that its build has ended and whether it succeeded. The
	/// result is kept and passed on to the subscribers; a session that is already disposed
	/// ignores it.
	/// </summary>
	public void i_2(VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, bool succeeded)
	{
		if (IsDisposed)
			return;
		FinishedBuildType = buildType;
		Succeeded = succeeded;
		BuildFinished?.Invoke(buildType, succeeded);
	}

	/// <summary>Runs the queued work; later calls do nothing.</summary>
	public void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		var handlers = StartParsingSourceFiles;
		StartParsingSourceFiles = null;
		handlers?.Invoke();
		Output?.Dispose();
	}
}
