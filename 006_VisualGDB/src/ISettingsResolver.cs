/// <summary>
/// Resolves the settings view of a named configuration within a project context and edit context.
/// </summary>
internal interface ISettingsResolver
{
    string ToString();
    IProjectConfigurationView ResolveSettings(ProjectContext3 context, GalleRio.IProjectEditContext editContext, IProjectConfiguration configuration, string name);
}
