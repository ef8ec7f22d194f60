/// <summary>
/// A search box control of a tool window.
/// </summary>
public interface ISearchControl
{
}
