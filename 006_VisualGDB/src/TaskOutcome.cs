using System;

/// <summary>
/// What a finished task produced: its result in a, or in b the exception that stopped its worker.
/// </summary>
public struct TaskOutcome<ResultType>
{
	public ResultType a;
	public Exception b;

	public TaskOutcome(ResultType result)
	{
		a = result;
		b = null;
	}

	public TaskOutcome(Exception error)
	{
		a = default(ResultType);
		b = error;
	}
}
