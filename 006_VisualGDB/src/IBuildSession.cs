/// <summary>
/// A project that runs builds of its own (build, rebuild, clean).
/// </summary>
public interface IBuildSession
{
}
