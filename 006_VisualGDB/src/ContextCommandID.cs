/// <summary>
/// The context-menu commands of an ESP-IDF component group node: making the group's components
/// the startup project, or the default one.
/// </summary>
public enum ContextCommandID
{
	SetAsStartupProject,
	SetAsDefaultProject,
}
