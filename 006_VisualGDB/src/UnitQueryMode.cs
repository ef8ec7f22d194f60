using System;

/// <summary>
/// How a translation unit of the native code index is asked for its parsed state
/// (IVersionControlService.Query): whether it must be up to date, may be stale, may not trigger a
/// parse, is held locked while read, runs in the background, or carries metadata options.
/// Passed to the native engine as a 4-byte integer.
/// </summary>
[Flags]
public enum UnitQueryMode : int
{
	/// <summary>The unit as it is, parsed when it has not been yet.</summary>
	Default = 0,
	/// <summary>The unit is reparsed first when any of its files changed.</summary>
	UpToDate = 1,
	/// <summary>A unit parsed from older file contents is accepted.</summary>
	AllowStale = 2,
	/// <summary>The query never starts a parse; an unparsed unit gives no result.</summary>
	NoParsing = 4,
	/// <summary>The unit stays locked against reparsing while the result is read.</summary>
	Locked = 8,
	/// <summary>The query is served at background priority.</summary>
	Background = 16,
	/// <summary>The options passed with the query select metadata to collect.</summary>
	Metadata = 32,
}
