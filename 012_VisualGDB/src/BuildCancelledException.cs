using System;

/// <summary>Reported as the error of a build that the user cancelled; it is not shown as a failure.</summary>
public class BuildCancelledException : OperationCanceledException
{
	public BuildCancelledException()
		: base("The build was cancelled")
	{
	}
}
