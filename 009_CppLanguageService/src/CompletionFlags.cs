using System;

/// <summary>
/// Options of a code completion request to the engine.
/// </summary>
[Flags]
public enum CompletionFlags
{
	None = 0,
	/// <summary>Preprocessor macros are suggested.</summary>
	IncludeMacros = 0x1,
	/// <summary>Code patterns (e.g. "for (...)") are suggested.</summary>
	IncludeCodePatterns = 0x2,
	/// <summary>Each suggestion carries the brief comment of its declaration.</summary>
	IncludeBriefComments = 0x4,
	/// <summary>Names from the global scope are suggested, not only members and locals.</summary>
	IncludeGlobals = 0x8,
	/// <summary>Language keywords are suggested.</summary>
	IncludeKeywords = 0x10,
	/// <summary>Only suggestions that start with the text typed before the point are kept.</summary>
	ExactMatch = 0x20,
	/// <summary>Template arguments may be completed after the expression before "." or "->".</summary>
	TemplateBrackets = 0x40,
	/// <summary>The request is for the tooltip of one suggestion.</summary>
	TooltipMode = 0x80,
	/// <summary>The request is for the type of a declaration.</summary>
	DeclarationInfo = 0x100,
}
