namespace VisualGDB.Backend.Embedded.Tracing
{
	/// <summary>
	/// What tracing recorded about one symbol.
	/// </summary>
	public class SymbolStatistics
	{
	}
}
