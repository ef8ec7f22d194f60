using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB;

/// <summary>
/// Reads project settings files (.vkrnlsettings and the like) through the settings serializers.
/// GetFileContents keeps what it read per file and reads the file again only when it changed on
/// disk; the other loaders always read the file.
/// </summary>
public static class ProjectSettingsLoader
{
	struct CacheEntry
	{
		public DateTime LastWriteTime;
		public VisualGDBProjectSettings2 Settings;
	}

	static readonly Dictionary<string, CacheEntry> _Cache = new Dictionary<string, CacheEntry>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>Reads the settings file; bypassPerUserSettings skips the per-user settings stored beside it.</summary>
	public static VisualGDBProjectSettings2 Load(ProjectSettingsFileInfo info, bool bypassPerUserSettings = false)
	{
		if (string.IsNullOrEmpty(info.SettingsFile))
			throw new ArgumentException("No settings file is given");
		return SettingsSerializers.LoadProjectSettingsInternal(info, bypassPerUserSettings);
	}

	/// <summary>Reads the settings file with the per-user settings.</summary>
	public static VisualGDBProjectSettings2 LoadSettings(ProjectSettingsFileInfo info)
	{
		return Load(info, false);
	}

	/// <summary>Reads the settings file of a project with the per-user settings.</summary>
	public static VisualGDBProjectSettings2 LoadProjectSettingsFile(ProjectSettingsFileInfo info)
	{
		return Load(info, false);
	}

	/// <summary>Reads the settings file of the startup project (the same as LoadSettings).</summary>
	public static VisualGDBProjectSettings2 LoadStartupProjectSettings(ProjectSettingsFileInfo info)
	{
		return Load(info, false);
	}

	/// <summary>
	/// The settings in the file, read again only when the file changed since the last call for
	/// it. Callers must not change the returned object.
	/// </summary>
	public static VisualGDBProjectSettings2 GetFileContents(ProjectSettingsFileInfo info)
	{
		if (!info.SettingsFileExists)
			throw new FileNotFoundException("Cannot find the settings file", info.SettingsFile);

		string key = Path.GetFullPath(info.SettingsFile);
		DateTime stamp = File.GetLastWriteTimeUtc(key);
		lock (_Cache)
		{
			if (_Cache.TryGetValue(key, out var entry) && entry.LastWriteTime == stamp)
				return entry.Settings;
		}

		var settings = Load(info, false);
		lock (_Cache)
			_Cache[key] = new CacheEntry { LastWriteTime = stamp, Settings = settings };
		return settings;
	}

	/// <summary>
	/// The subsystem that handles a settings object (for instance the debug settings of a
	/// project) as the requested interface; null when allowMissing is set and there is none.
	/// </summary>
	public static TInterface FindExtension<TInterface>(object settingsObject, bool allowMissing) where TInterface : IValueConverter2
	{
		return SettingsSerializers.GetSubsystem<TInterface>(settingsObject, allowMissing);
	}
}
