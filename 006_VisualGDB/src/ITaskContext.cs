using System;

/// <summary>
/// What the worker of a threaded task sees of its task: progress reports and abort polling, a
/// callback run when the task is cancelled (at once if it already is), and messages passed on
/// to the task's reporter.
/// </summary>
public interface ITaskContext : IProgressReporter2
{
	void OnCancel(Action callback);
	void ReportMessage(string message, MessageDetails details = null);
}
