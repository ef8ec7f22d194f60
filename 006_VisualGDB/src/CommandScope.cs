using System;

/// <summary>
/// A hold on the stopped target: while it is held the session does not resume. Disposing it lets
/// the session go on; Release asks it to continue.
/// </summary>
public interface CommandScope : IDisposable
{
	CommandScope Copy();

	void Release();

	StopRecord GetStopInfo();
}
