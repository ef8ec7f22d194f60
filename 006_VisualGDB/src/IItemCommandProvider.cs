/// <summary>
/// A handler that provides the commands of a project item.
/// </summary>
public interface IItemCommandProvider
{
}
