/// <summary>
/// A source of project configurations (the set that a project offers).
/// </summary>
public interface IConfigurationSource
{
}
