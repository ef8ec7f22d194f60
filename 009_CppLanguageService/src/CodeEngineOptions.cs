using System;

/// <summary>
/// Options of the structural engine built for a parsed file (SourceInsights.GetOrCreateEngine).
/// </summary>
[Flags]
public enum CodeEngineOptions
{
	None = 0,
	/// <summary>The outline records are refined with the type information the parser inferred.</summary>
	d1_2 = 4,
}
