/// <summary>
/// Base of the data a file override set caches for one of its users (BuildGraph.FileOverrides
/// keeps a single cached object and replaces it when a user asks for another type).
/// </summary>
public abstract class FileOverridesCache
{
}
