/// <summary>
/// Turns the symbols of the program under a live watch session into watchable variables.
/// </summary>
public interface ILiveSymbolParser
{
}
