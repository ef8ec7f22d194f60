using System;

/// <summary>
/// How a name or a piece of source text is written out for display: on one line (line breaks
/// escaped), which parts of a qualified name are kept (namespace, type, member, or only the last
/// part), the unique or short form, and whether it is shown in bold. Outline nodes get it with
/// their describe options; ScopeName's formatting helpers take it as their flags.
/// </summary>
[Flags]
public enum ContextInfo
{
	/// <summary>The text as it is, the name in full.</summary>
	Default = 0,
	/// <summary>Line breaks and other control characters are escaped so the text fits one line.</summary>
	SingleLine = 1,
	Namespace = 2,
	Type = 4,
	Member = 8,
	/// <summary>Every part of a qualified name.</summary>
	All = Namespace | Type | Member,
	/// <summary>The form that tells overloads and instantiations apart.</summary>
	Unique = 16,
	/// <summary>The name without its scope and arguments.</summary>
	Short = 32,
	/// <summary>Only the last part of a qualified name.</summary>
	Last = 64,
	Bold = 128,
}
