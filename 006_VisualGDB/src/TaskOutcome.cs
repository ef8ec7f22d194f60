using System;

/// <summary>
/// What a finished task produced: its result in Result, or in Error the exception that stopped its worker.
/// </summary>
public struct TaskOutcome<ResultType>
{
	public ResultType Result;
	public Exception Error;

	public TaskOutcome(ResultType result)
	{
		Result = result;
		Error = null;
	}

	public TaskOutcome(Exception error)
	{
		Result = default(ResultType);
		Error = error;
	}
}
