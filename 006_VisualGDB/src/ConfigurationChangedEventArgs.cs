using System;

/// <summary>
/// Tells the listeners of a configuration set which configuration changed (ConfigurationKey, its
/// "build type|platform" key) and how (Change: added, removed...).
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
	public string ConfigurationKey;
	public ConfigurationChangeKind Change;

	public override string ToString() => Change + " " + ConfigurationKey;
}
