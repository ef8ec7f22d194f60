using System;

/// <summary>
/// What the native code engine keeps when it parses a translation unit: the preprocessing record
/// (macro definitions and expansions, inclusions) and the data needed for code completion.
/// </summary>
[Flags]
public enum TranslationUnitFlags
{
	None = 0,
	DetailedPreprocessingRecord = 1,
	IncludeCodeCompletionResults = 2,
}
