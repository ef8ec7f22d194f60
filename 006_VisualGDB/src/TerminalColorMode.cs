/// <summary>
/// Which colors the output of a terminal channel may use: the 16 ANSI colors (escape sequences
/// for 256 or 24-bit colors are turned into the nearest of them), or all 24-bit colors.
/// </summary>
public enum TerminalColorMode
{
	Default,
	TrueColor,
	/// <summary>The output passes as it is; the same as TrueColor.</summary>
	Transfer = TrueColor,
}
