/// <summary>
/// Build configurations that a project reports at run time, as when its boards or platforms are
/// only known once the project is loaded; each item is offered by its title.
/// </summary>
public interface BuildConfigurationSet
{
    IFileSource[] Items { get; }
}
