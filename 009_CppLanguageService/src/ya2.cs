/// <summary>
/// How long the engine keeps a precompiled preamble of a file.
/// </summary>
public enum ya2
{
	/// <summary>Until the file is parsed again.</summary>
	UntilReparse,
}
