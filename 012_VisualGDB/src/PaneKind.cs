/// <summary>
/// The add-in's output panes.
/// </summary>
public enum PaneKind
{
	/// <summary>General messages of the add-in.</summary>
	General,
	/// <summary>Diagnostic log of the add-in itself.</summary>
	Diagnostics,
	/// <summary>Output of the current debug session.</summary>
	Session,
}
