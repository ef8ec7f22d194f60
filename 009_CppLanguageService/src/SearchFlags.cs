using System;

/// <summary>
/// Options of a search over the global symbol database.
/// </summary>
[Flags]
public enum SearchFlags
{
	None = 0,
	/// <summary>The search ends as soon as one match is found.</summary>
	StopAtFirstMatch = 1,
	/// <summary>The results are kept by the engine for later queries.</summary>
	Persistent = 2,
	/// <summary>Projects are searched even where their validity flags say they need a reload.</summary>
	IgnoreValidityFlags = 4,
}
