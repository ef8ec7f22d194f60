/// <summary>
/// Watches the solution for projects being opened and closed.
/// </summary>
public interface IProjectLoadMonitor
{
}
