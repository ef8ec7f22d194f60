/// <summary>
/// A value converter that also gives the path mappers for a project settings object.
/// </summary>
internal interface IProjectSettingsProvider : IValueConverter2
{
    IPathMapper2[] GetSettings(VisualGDB.VisualGDBProjectSettings2 settings);
}
