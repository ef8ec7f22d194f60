using VisualGDB.Add_In.Tool_Windows.WPF;

internal partial class DebuggerToolHost
{
	/// <summary>The session window's docked progress strip, or null while that window has none.</summary>
	DockedProgressPresenter AdvancedControlHostProvider.u1()
	{
		return ProgressPresenter as DockedProgressPresenter;
	}

	DebugEventsBase AdvancedControlHostProvider.v
	{
		get { return Session; }
	}

	void AdvancedControlHostProvider.h1(CommandDescriptor target, string text, bool newLine)
	{
		WriteToPane(target, text, newLine);
	}

	IKeyValueStore AdvancedControlHostProvider.OpenFile(string path, int line, int column, ReportKind options)
	{
		return OpenDocumentAt(path, line, column, options);
	}
}
