/// <summary>
/// An open document's text, reached through its text view.
/// </summary>
public interface IDocumentTextObject
{
}
