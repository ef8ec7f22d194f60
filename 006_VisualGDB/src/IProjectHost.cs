/// <summary>
/// A project as its tree items see it: the items cast the project they belong to to this interface to reach the project's own services.
/// </summary>
public interface IProjectHost
{
}
