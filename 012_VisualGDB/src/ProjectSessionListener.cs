/// <summary>
/// Base of the tool window hosts that follow the add-in's debug sessions.
/// </summary>
internal abstract class ProjectSessionListener
{
}
