using System;

/// <summary>
/// A project configuration named by its configuration and platform ("Debug" and "Win32" in
/// "Debug|Win32"). The default value names no configuration; a null platform names the
/// configuration on any platform.
/// </summary>
public struct ConfigurationId
{
	public readonly string Name;
	public readonly string Platform;

	public ConfigurationId(string name, string platform)
	{
		Name = name;
		Platform = platform;
	}

	/// <summary>
	/// Splits a name of the form "Configuration|Platform"; a name without '|' has no platform.
	/// </summary>
	public static ConfigurationId FromName(string nameIncludingPlatform)
	{
		int split = nameIncludingPlatform?.IndexOf('|') ?? -1;
		if (split < 0)
			return new ConfigurationId(nameIncludingPlatform, null);
		return new ConfigurationId(nameIncludingPlatform.Substring(0, split), nameIncludingPlatform.Substring(split + 1));
	}

	/// <summary>
	/// Configuration and platform names are compared ignoring case, as the project system does.
	/// </summary>
	public static bool Compare(ConfigurationId left, ConfigurationId right)
	{
		return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(left.Platform, right.Platform, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The platform part (e.g. "ARM"); null when the id names no platform.
	/// </summary>
	public string PlatformName => Platform;

	/// <summary>
	/// The "Name|Platform" form the IDE shows (just the name when there is no platform).
	/// </summary>
	public string NameIncludingPlatform => ToString();

	/// <summary>
	/// The name of the target platform as the IDE shows it (e.g. "Android", "ARM").
	/// </summary>
	public string TargetFriendlyName => Platform;

	/// <summary>
	/// The part of a file name that tells the configuration apart: the name, then a dash and the
	/// platform when there is one, with characters that cannot stand in file names replaced by
	/// '_' (e.g. "Debug|ARM" gives "Debug-ARM").
	/// </summary>
	public string SimpleTargetFilenameComponent
	{
		get
		{
			string text = string.IsNullOrEmpty(Platform) ? Name : Name + "-" + Platform;
			if (text == null)
				return null;
			foreach (char c in System.IO.Path.GetInvalidFileNameChars())
				text = text.Replace(c, '_');
			return text;
		}
	}

	public override string ToString()
	{
		return Platform == null ? Name : Name + "|" + Platform;
	}
}
