using System;

/// <summary>A terminal could not be set up or could not do what it was asked (such as reading the remote home folder).</summary>
public class TerminalException : Exception
{
	public TerminalException(string message)
		: base(message)
	{
	}

	public TerminalException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
