/// <summary>
/// A document's text that project operations can edit in place, whether or not the document is
/// open in an editor.
/// </summary>
public interface IEditableBuffer
{
}
