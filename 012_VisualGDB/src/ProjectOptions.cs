/// <summary>
/// Options of a project the wizards create; with options the versioned project template is used.
/// </summary>
public class ProjectOptions
{
}
