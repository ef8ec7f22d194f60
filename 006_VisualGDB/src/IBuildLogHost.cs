/// <summary>
/// Receives internal events, progress updates and sync warnings, and exposes a file mode manager.
/// </summary>
public interface IBuildLogHost
{
	IFileModeManager FileModeManager { get; }
	void LogInternalEvent(InternalEvent evt);
	void OnProgressUpdated(ProgressInfo progress);
	void OnWarning(SyncError error);
}
