/// <summary>
/// Identifies a project document by its path and kind (a is the path, d the kind). The default
/// value locates nothing.
/// </summary>
public struct DocumentLocator
{
	public readonly string a;
	public readonly DocumentKind d;

	public DocumentLocator(string path, DocumentKind kind)
	{
		a = path;
		d = kind;
	}

	public string Path => a;

	public DocumentKind Kind => d;

	/// <summary>The path of the document (its URL for a remote file).</summary>
	public string FullPath => a;

	/// <summary>The name the IDE shows and keys the document by: the path, or the URL of a remote file.</summary>
	public string DisplayName => a;

	/// <summary>True when the locator names a document.</summary>
	public bool IsValid()
	{
		return !string.IsNullOrEmpty(a) && d != DocumentKind.None;
	}

	public override string ToString()
	{
		return a ?? "";
	}
}
