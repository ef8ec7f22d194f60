/// <summary>
/// The project settings a build or debug subsystem is given when it exports a template or makes a
/// settings page.
/// </summary>
internal class ProjectSettingsContext
{
}
