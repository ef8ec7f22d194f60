/// <summary>
/// A project whose build is run by the add-in rather than by the IDE's own build system.
/// </summary>
public interface IVirtualProjectBuild
{
}
