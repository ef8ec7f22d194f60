using System;

/// <summary>
/// Thrown when a parse of a source file is given up before it ends (the text changed or the file
/// was closed meanwhile); callers take it as expected and do not report it.
/// </summary>
public class ParseAbortedException : OperationCanceledException
{
	public ParseAbortedException()
		: base("The parse was aborted")
	{
	}

	public ParseAbortedException(string message)
		: base(message)
	{
	}
}
