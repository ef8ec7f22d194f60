/*
 * Project settings filled by Load, with an IsLoaded flag, the settings file path and a
 * configuration source.
 */
using GalleRio;
using VisualGDB;

internal interface IProjectSettingsSource {
    VisualGDBProjectSettings2 ProjectSettings { get; }
    void Load();
    IVCConfiguration ConfigurationSource { get; }
    bool IsLoaded { get; }
    string FilePath { get; }
}
