/// <summary>
/// Base of the trace viewing states that are kept in the user's preferences.
/// </summary>
public abstract class TracePreferencesBase
{
}
