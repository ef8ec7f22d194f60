/// <summary>
/// How a configuration of a configuration set changed (ConfigurationChangedEventArgs.Change): it was removed (a) or added (e).
/// </summary>
public enum ConfigurationChangeKind
{
	a = 0,
	Removed = a,

	e = 1,
	Added = e,
}
