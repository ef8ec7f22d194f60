/// <summary>
/// The project and platform the IDE has active. A host context running outside the IDE has none
/// and returns null from IHostServices.Platform.
/// </summary>
public abstract class ActiveProjectContext
{
}
