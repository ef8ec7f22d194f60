/// <summary>
/// The results view that the session host offers (IGdbSessionHost.Results).
/// </summary>
public interface IResultsView
{
}
