/// <summary>
/// A drop-down entry that acts on the text when chosen (for example "&lt;Edit...&gt;"), rather
/// than being a value itself; ApplyText returns the resulting text.
/// </summary>
public interface SuggestedValue
{
	string ApplyText(string text);
}
