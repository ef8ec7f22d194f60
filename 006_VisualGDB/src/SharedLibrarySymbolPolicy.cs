/// <summary>
/// Decides for each loaded shared library whether the session loads its symbols.
/// </summary>
public interface SharedLibrarySymbolPolicy
{
	bool ShouldLoadSymbols(string libraryPath);
}
