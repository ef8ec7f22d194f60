namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    /// <summary>
    /// Marks the settings of a framework (Android, ESP-IDF, nRF Connect, ...) that turns a plain
    /// CMake project into one of its kind; callers tell the kinds apart by type.
    /// </summary>
    public interface ICMakeProjectModeSettingsExtension
    {
    }
}
