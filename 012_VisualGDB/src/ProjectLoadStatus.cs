using VisualGDB.Common_GUI.WPF;

/// <summary>
/// How far the loading of a project has come: whether it has finished, whether it failed, and the
/// message the project's info bar shows meanwhile (null when there is nothing to show).
/// </summary>
internal struct ProjectLoadStatus
{
	public readonly bool IsFinished;
	public readonly bool Failed;
	public readonly BasicStatusMessage Message;

	public ProjectLoadStatus(bool isFinished, bool failed, BasicStatusMessage message)
	{
		IsFinished = isFinished;
		Failed = failed;
		Message = message;
	}
}
