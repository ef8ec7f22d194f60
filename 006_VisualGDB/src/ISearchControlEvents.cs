/// <summary>
/// The events of a search box control (search started, cleared).
/// </summary>
public interface ISearchControlEvents
{
}
