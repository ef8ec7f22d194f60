using System;

/// <summary>Thrown when the IDE could not open a document in an editor; the cause is the inner exception.</summary>
public class DocumentOpenException : Exception
{
	public readonly string Path;

	public DocumentOpenException(Exception inner, string path)
		: base("Failed to open " + path + ": " + inner?.Message, inner)
	{
		Path = path;
	}
}
