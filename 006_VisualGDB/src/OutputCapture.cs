using VisualGDB.Backend;

/// <summary>
/// Passes the output lines of the commands a probe runs on to the log of its progress task.
/// </summary>
public class OutputCapture
{
	readonly IBuildTask m_Task;

	public OutputCapture(IBuildTask task)
	{
		m_Task = task;
	}

	public void AppendLine(string text, OutputLineType type)
	{
		m_Task?.AppendLogLine(text);
	}

	public void ProcessLine(string text, OutputLineType type) => AppendLine(text, type);

	/// <summary>A line reported by a transfer (the sender is the transfer that reports it).</summary>
	public void AppendLine(object sender, string text)
	{
		m_Task?.AppendLogLine(text);
	}

	/// <summary>See AppendLine (the form an OutputLineHandler2 takes).</summary>
	public void HandleLine(string text, OutputLineType type) => AppendLine(text, type);
}
