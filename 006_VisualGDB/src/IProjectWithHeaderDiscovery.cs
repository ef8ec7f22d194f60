/// <summary>
/// A project that runs header discovery for its sources.
/// </summary>
public interface IProjectWithHeaderDiscovery
{
}
