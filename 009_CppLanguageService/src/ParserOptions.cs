using System;

/// <summary>
/// How the structure of a file is read from its parse data: what counts as a foldable region and
/// how preprocessor-excluded code is treated.
/// </summary>
[Serializable]
public class ParserOptions
{
	/// <summary>Blocks shorter than this many lines are not made foldable.</summary>
	public int MinimumFoldedLines = 2;
}
