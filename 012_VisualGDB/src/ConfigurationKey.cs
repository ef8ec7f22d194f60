using System;

/// <summary>
/// A configuration by name and platform. Its persisted form is "Name|Platform"; a null platform
/// matches any platform.
/// </summary>
public struct ConfigurationKey : IEquatable<ConfigurationKey>
{
	public readonly string Name;
	public readonly string Platform;

	public ConfigurationKey(string name, string platform)
	{
		Name = name;
		Platform = platform;
	}

	/// <summary>
	/// Reads "Name|Platform"; a name without a '|' has no platform, and null gives the empty key.
	/// </summary>
	public static ConfigurationKey ParseFromPersistedName(string persistedName)
	{
		if (persistedName == null)
			return default(ConfigurationKey);
		int idx = persistedName.IndexOf('|');
		if (idx < 0)
			return new ConfigurationKey(persistedName, null);
		return new ConfigurationKey(persistedName.Substring(0, idx), persistedName.Substring(idx + 1));
	}

	public string PersistedName => Platform == null ? Name : Name + "|" + Platform;

	public bool Equals(ConfigurationKey other)
	{
		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(Platform, other.Platform, StringComparison.OrdinalIgnoreCase);
	}

	public override bool Equals(object obj)
	{
		return obj is ConfigurationKey key && Equals(key);
	}

	public override int GetHashCode()
	{
		return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "") ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Platform ?? "");
	}

	public override string ToString()
	{
		return PersistedName ?? "";
	}
}
