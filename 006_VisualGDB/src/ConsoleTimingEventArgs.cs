using System;

/// <summary>
/// How long a thread's console output lasted: from the console line naming the thread to the next one.
/// </summary>
public class ConsoleTimingEventArgs : EventArgs
{
	public TimeSpan? Duration;
	/// <summary>The thread the output belonged to.</summary>
	public string ThreadName;
}
