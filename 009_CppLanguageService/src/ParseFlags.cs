using System;

/// <summary>
/// What the engine is asked to work out when it parses a file: which parts of the semantic data
/// block (symbols, classes, functions, scopes, parse tree) to fill, and how.
/// </summary>
[Flags]
public enum ParseFlags
{
	None = 0,
	/// <summary>The symbols the file declares and refers to.</summary>
	Symbols = 0x1,
	/// <summary>The classes with their members.</summary>
	Classes = 0x2,
	/// <summary>The functions with the classes that own them.</summary>
	Functions = 0x4,
	/// <summary>The scopes (classes, functions, blocks) with their text ranges.</summary>
	Scopes = 0x8,
	/// <summary>The line ranges of the scopes.</summary>
	LineTable = 0x10,
	LineTables = LineTable,
	/// <summary>The tokens that name symbols, with their offsets.</summary>
	ParseTree = 0x20,
	/// <summary>The symbols in the order the global database knows them.</summary>
	SymbolTable = 0x40,
	/// <summary>The types the names stand for.</summary>
	NameTypes = 0x80,
	/// <summary>Where statement blocks open.</summary>
	StatementOpenBrace = 0x100,
	/// <summary>Symbols from included files as well.</summary>
	IncludeSymbols = 0x200,
	/// <summary>A cached parse may be used when the file has not changed.</summary>
	UseCache = 0x400,
	/// <summary>Slow checks (static analysis) on top of the parse.</summary>
	DetailedAnalysis = 0x800,
	/// <summary>Files are indexed on the engine's worker threads in the background.</summary>
	BackgroundIndexing = 0x1000,
	Default = Symbols | Classes | Functions | Scopes | LineTable | ParseTree,
	All = Default | SymbolTable | NameTypes | StatementOpenBrace | DetailedAnalysis,
}
