using System;

/// <summary>
/// Attributes of a source file as exchanged with the native engine. The low bits (KindMask) hold
/// the kind of file: a regular file on disk, a file known under another path (aliased), or a
/// virtual file that exists only in the engine.
/// </summary>
[Flags]
public enum SourceFileAttributes
{
	Regular = 0,
	Aliased = 1,
	Virtual = 2,
	KindMask = 3,
}
