using System;

/// <summary>
/// Thrown when a document must be changed in the background but is open in an editor with
/// edits that are not saved yet; Path names the document.
/// </summary>
public class UnsavedChangesException : Exception
{
	public readonly string Path;

	public UnsavedChangesException(string path)
		: base(path + " has unsaved changes. Save or close it and try again.")
	{
		Path = path;
	}
}
