using System;

/// <summary>
/// The state of a code browser session (BrowserSession.Flags).
/// </summary>
[Flags]
public enum BrowserFlags
{
	None = 0,
	/// <summary>Work for the session is put off until it is asked for.</summary>
	Deferred = 1,
	/// <summary>The session is running a query.</summary>
	Busy = 2,
}
