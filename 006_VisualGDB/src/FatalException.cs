using System;

/// <summary>
/// An error that ends the whole pass it happens in (for example the assembly of a property
/// group's statements), unlike ordinary errors, which are collected and skipped.
/// </summary>
public class FatalException : Exception
{
	public FatalException(string message)
		: base(message)
	{
	}

	public FatalException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
