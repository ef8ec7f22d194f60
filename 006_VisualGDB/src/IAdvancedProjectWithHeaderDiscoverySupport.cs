/// <summary>
/// A project that finds the header files of its sources itself, so that the IntelliSense engine needs no header scan.
/// </summary>
public interface IAdvancedProjectWithHeaderDiscoverySupport
{
}
