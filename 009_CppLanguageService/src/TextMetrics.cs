/// <summary>
/// Measures completion text the way the completion filter compares it: by the number of
/// characters of the name, an absent name measuring zero.
/// </summary>
static class TextMetrics
{
	public static int Measure(string text)
	{
		return string.IsNullOrEmpty(text) ? 0 : text.Length;
	}
}
