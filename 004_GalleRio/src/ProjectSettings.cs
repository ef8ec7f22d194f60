/// <summary>
/// The settings object a project carries: ProjectNode.Settings holds it, and the project-tree
/// list items take it as their first type argument.
/// </summary>
public class ProjectSettings
{
}
