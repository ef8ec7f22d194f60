using System;

/// <summary>
/// A configuration or platform name was added to or removed from a project: Name is the name, Kind what
/// happened to it.
/// </summary>
public class ConfigNameChangedArgs : EventArgs
{
	public readonly string Name;
	public readonly ConfigNameChangeKind Kind;

	public ConfigNameChangedArgs(string name, ConfigNameChangeKind kind)
	{
		Name = name;
		Kind = kind;
	}
}
