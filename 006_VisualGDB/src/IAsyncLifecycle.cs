/// <summary>
/// The project object behind a project configuration (IProjectConfiguration.GetReport); callers
/// cast it to the project class they expect.
/// </summary>
public interface IAsyncLifecycle
{
}
