using System;

/// <summary>
/// Thrown when a build file no longer holds the statement that a backtrace points at (the file
/// was edited since the model was loaded), so the statement cannot be edited in place.
/// </summary>
public class MissingStatementException : Exception
{
	public readonly string FilePath;

	public MissingStatementException(string filePath)
		: base("Could not find the referenced statement in " + filePath + ". The file may have been modified since the project was loaded.")
	{
		FilePath = filePath;
	}
}
