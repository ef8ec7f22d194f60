/// <summary>
/// Turns a text string into its formatted form through Format.
/// </summary>
public interface IStringFormatter
{
	string Format(string text);
}
