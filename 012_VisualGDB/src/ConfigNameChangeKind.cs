/// <summary>
/// What happened to a configuration or platform name of a project.
/// </summary>
public enum ConfigNameChangeKind
{
	ConfigNameAdded,
	ConfigNameDeleted,
	PlatformNameAdded,
	PlatformNameDeleted,
}
