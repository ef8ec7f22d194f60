/// <summary>
/// When the command watcher registers a placeholder for a command (see
/// CommandDescriptor2.IsVisible): f never, e with the first switch, a with the second, d with the
/// extended switch, b and g always (g is the default).
/// </summary>
public enum VisibilityRule
{
	a,
	b,
	d,
	e,
	f,
	g,
}
