using GalleRio.IntelliSense;
using VisualGDB.Add_In.Tool_Windows.WPF;

/// <summary>
/// The IDE-side host of the add-in's tool windows and panes, as the package and the kernel host
/// reach it: the control host for embedded controls (ControlHost), the docked progress strip of
/// the session window (u1), the debug events of the session manager (v), output to a command's
/// pane (h1) and opening files in the editor (OpenFile).
/// </summary>
internal interface AdvancedControlHostProvider
{
	IAdvancedControlHost ControlHost { get; }

	DockedProgressPresenter u1();

	DebugEventsBase v { get; }

	void h1(DebuggerToolHost.CommandDescriptor target, string text, bool newLine);

	/// <summary>The package's debug windows (their stack model follows the starting session).</summary>
	DebugWindowSet GetDebugWindows();

	/// <summary>Opens the file in the editor, scrolled to the line and column when they are not -1.</summary>
	IKeyValueStore OpenFile(string path, int line, int column, ReportKind options);
}
