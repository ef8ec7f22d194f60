/// <summary>
/// How a document's text is reached: through the open editor's buffer, or directly in its file.
/// </summary>
public enum DocumentAccess
{
	Editor,
	File,
}
