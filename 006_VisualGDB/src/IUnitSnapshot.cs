/// <summary>
/// A tracked compilation unit as seen from outside the cache that loads it.
/// </summary>
public interface IUnitSnapshot
{
}
