using System;

/// <summary>
/// Raised when the debugged program or the debugger exits; RequestedByUser tells whether the stop was requested
/// by the user.
/// </summary>
public class ExitEventArgs : EventArgs
{
	public readonly bool RequestedByUser;

	public ExitEventArgs(bool requested)
	{
		RequestedByUser = requested;
	}
}
