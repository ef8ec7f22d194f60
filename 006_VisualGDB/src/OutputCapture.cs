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

	/// <summary>
	/// A web download's progress (a WebClient's DownloadProgressChanged): the bytes received so
	/// far out of the total go to the task's progress bar; a total the server did not give (-1)
	/// shows the received bytes alone.
	/// </summary>
	public void OnDownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
	{
		if (m_Task == null || e == null)
			return;
		if (e.TotalBytesToReceive > 0)
			m_Task.ReportTaskProgress(e.BytesReceived, e.TotalBytesToReceive);
		else
			m_Task.ReportTaskProgress(string.Format("{0} KB received", e.BytesReceived / 1024));
	}
}
