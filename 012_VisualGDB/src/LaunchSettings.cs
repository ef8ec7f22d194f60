using VisualGDB;

/// <summary>
/// Where a project keeps its add-in settings for a configuration: the project file (Manager), the
/// settings file (Config, the main settings file), the configuration and platform it was resolved
/// for, and the project type when the project is not one of the add-in's (for example "Android").
/// The default value names no settings file.
/// </summary>
public class LaunchSettings
{
	public string Manager;
	public string Config;
	public string ConfigName;
	public string Platform;
	public string Type;

	/// <summary>The main settings file of the project (the same as Config).</summary>
	public string MainFileName => Config;

	/// <summary>The settings file the launch settings name, as the settings loaders take it.</summary>
	public static ProjectSettingsFileInfo GetSettingsFileInfo(LaunchSettings settings)
	{
		return new ProjectSettingsFileInfo(settings?.Config);
	}

	public static ProjectSettingsFileInfo GetMainSettingsFile(LaunchSettings settings)
	{
		return new ProjectSettingsFileInfo(settings?.MainFileName);
	}

	public override string ToString()
	{
		return Config ?? "";
	}
}
