using VisualGDB.Common_GUI.WPF;

/// <summary>
/// A progress area docked in a tool window. Each call returns false when the presenter could not
/// show the operation, so the caller falls back to its own wait or dialog.
/// </summary>
public interface IProgressPresenter
{
	bool HandleGDBTimeout(GDBTimeoutContext ctx);
	bool RunIndefiniteProgressOp(SimpleWaitContext ctx);
	/// <summary>
	/// Shows a progress item with the given stages; the caller owns the reporter and disposes it
	/// to remove the item.
	/// </summary>
	BSPEngine.ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages);
}
