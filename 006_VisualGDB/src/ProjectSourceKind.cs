/// <summary>
/// Whether a wizard creates a new project or imports an existing one.
/// </summary>
public enum ProjectSourceKind
{
	CreateProject,
	ImportProject,
}
