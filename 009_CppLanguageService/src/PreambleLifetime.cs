/// <summary>
/// How long the engine keeps a precompiled preamble of a file.
/// </summary>
public enum PreambleLifetime
{
	/// <summary>Until the file is parsed again.</summary>
	UntilReparse,
}
