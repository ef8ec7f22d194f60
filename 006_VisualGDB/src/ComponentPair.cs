/// <summary>
/// Mutable struct that pairs a project configuration with a configuration view; both fields start
/// as null.
/// </summary>
internal struct ComponentPair
{
    public IProjectConfiguration First;
    public IProjectConfigurationView Second;
}
