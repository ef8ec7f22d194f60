using System;

/// <summary>
/// Raised when the debugged program or the debugger exits; a tells whether the stop was requested
/// by the user.
/// </summary>
public class ExitEventArgs : EventArgs
{
	public readonly bool a;

	public ExitEventArgs(bool requested)
	{
		a = requested;
	}
}
