/// <summary>
/// A project whose loading, reloading and closing the host drives.
/// </summary>
public interface IProjectLifecycle
{
}
