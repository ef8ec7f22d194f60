/// <summary>
/// The log an operation of the language service writes to.
/// </summary>
public enum LogCategory
{
	/// <summary>The language service's own log window.</summary>
	Console,
}
