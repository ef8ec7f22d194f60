/// <summary>
/// Maps a tracepoint handle to an item location.
/// </summary>
public interface IRequestMapper
{
    ItemLocation Map(TracepointHandle handle);
}
