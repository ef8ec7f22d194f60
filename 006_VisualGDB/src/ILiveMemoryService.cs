/// <summary>
/// A service that reads the live memory of the debugged program while it runs.
/// </summary>
public interface ILiveMemoryService
{
}
