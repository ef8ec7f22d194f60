/// <summary>
/// A source of trace events that a navigator walks in order.
/// </summary>
public interface IEventSource
{
}
