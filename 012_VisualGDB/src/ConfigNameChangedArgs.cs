using System;

/// <summary>
/// A configuration or platform name was added to or removed from a project: a is the name, b what
/// happened to it.
/// </summary>
public class ConfigNameChangedArgs : EventArgs
{
	public readonly string a;
	public readonly ConfigNameChangeKind b;

	public ConfigNameChangedArgs(string name, ConfigNameChangeKind kind)
	{
		a = name;
		b = kind;
	}
}
