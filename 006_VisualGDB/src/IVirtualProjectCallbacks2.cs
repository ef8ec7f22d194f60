/// <summary>
/// The callbacks that the IDE's project node makes into the project standing under it.
/// </summary>
public interface IVirtualProjectCallbacks2
{
}
