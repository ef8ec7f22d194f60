/// <summary>
/// The text of a project document as loaded for project operations: which document it is, its
/// lines (without line breaks) and whether it is reached through an open editor or its file.
/// </summary>
public interface DocumentEntry
{
	DocumentLocator Document { get; }

	string[] Lines { get; }

	DocumentAccess Access { get; }
}
