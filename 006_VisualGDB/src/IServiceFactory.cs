/// <summary>
/// Creates a document view by name.
/// </summary>
public interface IServiceFactory
{
    IDocumentView Create(string name);
}
