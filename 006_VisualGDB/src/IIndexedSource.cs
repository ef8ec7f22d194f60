/// <summary>
/// Event source that also exposes an integer Index.
/// </summary>
public interface IIndexedSource : IEventSource
{
    int Index { get; }
}
