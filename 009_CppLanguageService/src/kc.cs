using System;

/// <summary>
/// One diagnostic (error, warning, note) the engine's parser reported for a file.
/// </summary>
[Serializable]
public struct kc
{
	/// <summary>The file the diagnostic is in.</summary>
	public string c;
	/// <summary>The 1-based line.</summary>
	public int i;
	/// <summary>The 1-based column.</summary>
	public int h;
	public DiagnosticSeverity f;
	/// <summary>The message text.</summary>
	public string e;
	/// <summary>The diagnostic's code in the low 24 bits and its option flags in the high 8.</summary>
	public int d;
	/// <summary>The warning option that controls the diagnostic (e.g. "unused-variable"), or null.</summary>
	public string g;
}
