using System;
using Dravidor.PropertyEngine;

/// <summary>
/// A problem found while reading rule or property definition files, with the file and line it
/// was found at. Parsers collect these and go on instead of stopping.
/// </summary>
public class ProcessingError : Exception
{
	public readonly TargetBacktraceEntry Backtrace;

	public ProcessingError(string message, TargetBacktraceEntry backtrace)
		: base(message)
	{
		Backtrace = backtrace;
	}

	/// <summary>
	/// Wraps an exception thrown while processing a definition; the message is the exception's own.
	/// </summary>
	public ProcessingError(Exception ex, TargetBacktraceEntry backtrace)
		: base(ex.Message, ex)
	{
		Backtrace = backtrace;
	}
}
