/// <summary>
/// The log an operation of the language service writes to.
/// </summary>
public enum y12
{
	/// <summary>The language service's own log window.</summary>
	Console,
}
