/// <summary>
/// Tells the listeners of a session that its symbols were loaded or reloaded, so what was looked
/// up in them (function locations, tracepoint lines) must be looked up again.
/// </summary>
public class SymbolsChangedEventArgs : SessionEventArgs
{
}
