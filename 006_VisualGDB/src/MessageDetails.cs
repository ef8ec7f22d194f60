using System;

/// <summary>
/// The details attached to a message that a threaded task's worker reports (ITaskContext.ReportMessage):
/// a longer text shown with the message and, for a failure, the exception behind it.
/// </summary>
public class MessageDetails
{
	public readonly string Text;
	public readonly Exception Error;

	public MessageDetails(string text, Exception error = null)
	{
		Text = text;
		Error = error;
	}

	public override string ToString() => Error == null ? Text : Text + Environment.NewLine + Error;
}
