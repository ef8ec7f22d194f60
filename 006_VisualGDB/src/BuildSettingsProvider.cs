using VisualGDBProjectHelpers;

/// <summary>
/// Converts the basic build settings of one build type (local Win32, remote Unix) to the custom
/// build settings the build provider runs; null when the settings are not of its type.
/// </summary>
public interface BuildSettingsProvider
{
	CustomBuildSettings ConvertSettings(object settings);
}
