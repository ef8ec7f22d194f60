/// <summary>
/// The view part of a document window (its control), as found for an open document.
/// </summary>
public interface IEditorView
{
}
