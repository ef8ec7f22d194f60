/// <summary>
/// The base of the project-tree host's interface (IDeviceCatalog): the part that the hierarchy
/// holding a project's tree gives besides its file states. The project's code reaches the host
/// only through IDeviceCatalog's own members, so nothing is called through this one.
/// </summary>
public interface IProjectHierarchyHost
{
}
