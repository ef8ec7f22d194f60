using System;

/// <summary>
/// A language service package that, besides the source folder commands, can reparse the whole
/// solution: the state of the reparse command, a notification when reparsing starts or ends, and
/// the reparse itself.
/// </summary>
internal interface CommandAction : ToolWindowHost
{
	event EventHandler IsReparsingChanged;

	CommandState ReparseMode { get; }

	void ReparseSolution();
}
