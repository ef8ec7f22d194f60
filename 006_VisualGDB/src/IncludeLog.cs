/// <summary>
/// The raw include log that the preprocessor records while it parses a file. Entries is a stream of
/// words: a marker (pop, begin or end of the auto-included PCH) or a string index plus one, each
/// followed by its operands; the string indexes point into Strings. IsValid is false when no log was
/// recorded.
/// </summary>
public class IncludeLog
{
	public uint[] Entries;
	public string[] Strings;
	public bool IsValid;
}
