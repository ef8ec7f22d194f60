/// <summary>
/// Turns an input string into another string through one Transform call.
/// </summary>
public interface IStringTransformer
{
	string Transform(string input);
}
