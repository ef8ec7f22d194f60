using System;

/// <summary>Thrown by a breakpoint that the debugger no longer has (it was deleted) when it is asked to change.</summary>
public class BreakpointException : Exception
{
	public BreakpointException(string message)
		: base(message)
	{
	}
}
