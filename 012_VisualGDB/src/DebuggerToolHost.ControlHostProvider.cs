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

	readonly DebugWindowSet _DebugWindows = new DebugWindowSet();

	/// <summary>The package's debug windows; one set for the host's lifetime.</summary>
	DebugWindowSet AdvancedControlHostProvider.GetDebugWindows()
	{
		return _DebugWindows;
	}

	IKeyValueStore AdvancedControlHostProvider.OpenFile(string path, int line, int column, ReportKind options)
	{
		return OpenDocumentAt(path, line, column, options);
	}
}
