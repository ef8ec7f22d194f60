using System;

/// <summary>
/// One diagnostic (error, warning, note) the engine's parser reported for a file.
/// </summary>
[Serializable]
public struct ParserDiagnostic
{
	/// <summary>The file the diagnostic is in.</summary>
	public string File;
	/// <summary>The 1-based line.</summary>
	public int Line;
	/// <summary>The 1-based column.</summary>
	public int Column;
	public DiagnosticSeverity Severity;
	/// <summary>The message text.</summary>
	public string Message;
	/// <summary>The diagnostic's code in the low 24 bits and its option flags in the high 8.</summary>
	public int Code;
	/// <summary>The warning option that controls the diagnostic (e.g. "unused-variable"), or null.</summary>
	public string WarningOption;
}
