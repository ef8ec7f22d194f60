/// <summary>
/// Base of the per-file caches a source file handler exposes to the editor (the annotation cache
/// of an open file).
/// </summary>
public abstract class CacheBase
{
	protected CacheBase()
	{
	}
}
