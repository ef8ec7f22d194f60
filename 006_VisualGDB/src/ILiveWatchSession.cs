/*
 * A disposable live-watch session holding top-level pinned variables, adding new ones from
 * expressions and raising ValueChanged.
 */
using System;
using VisualGDBExtensibility.LiveWatch;

public interface ILiveWatchSession : IDisposable
{
	ILiveSymbolParser SymbolParser { get; }
	IPinnedVariable[] TopLevelVariables { get; }
	IPinnedVariable AddPinnedVariable(PinnedVariableExpression expression);
	event EventHandler ValueChanged;
	MeldeTia.OperationStatusReporter StatusReporter { get; }
}
