/// <summary>A parser of a language service that may ask for its sources to be parsed again.</summary>
internal partial interface TokenParser
{
	/// <summary>True when the parser's capabilities changed (for instance its engine finished loading) and open sources must be parsed again.</summary>
	bool w();
}
