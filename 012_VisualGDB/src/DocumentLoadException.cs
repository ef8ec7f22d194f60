using System;

/// <summary>
/// Thrown by an editor pane when the file it is asked to load cannot be shown in it (the user
/// was already told why); the pane then reports that loading failed.
/// </summary>
public class DocumentLoadException : Exception
{
	public DocumentLoadException(string message)
		: base(message)
	{
	}

	public DocumentLoadException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
