/// <summary>
/// A file operation of a project that source control is asked about first: the files it touches
/// and, for a rename, the new name (the old name is the first file).
/// </summary>
public class FileOperationRequest
{
	public SccFileOperation Operation;
	public string[] Files;
	public string NewName;

	public FileOperationRequest(SccFileOperation operation, string[] files, string newName = null)
	{
		Operation = operation;
		Files = files;
		NewName = newName;
	}

	/// <summary>The name a renamed file had before (the first file of the request), or null.</summary>
	public string GetOldName()
	{
		return Files != null && Files.Length > 0 ? Files[0] : null;
	}
}
