/*
 * Adds a name, filter matching and statistics to a navigable code location for one traced symbol.
 */
namespace VisualGDB.Backend.Embedded.Tracing
{
	public interface ITracedEmbeddedSymbol : INavigableCodeLocation
	{
		string Name { get; }
		bool MatchesFilter(string filter);
		SymbolStatistics Statistics { get; }
	}
}
