/// <summary>
/// Outcome of closing a document's window frame.
/// </summary>
public enum CloseDocumentResult
{
	/// <summary>The document was not open, so there was nothing to close.</summary>
	NotOpen,
	Closed,
	/// <summary>The frame refused to close (for example the user cancelled saving).</summary>
	Failed,
}
