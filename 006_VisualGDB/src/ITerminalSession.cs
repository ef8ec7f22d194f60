/*
 * A disposable terminal session contract: text goes in through SendText, output, running state and
 * exit code come back, and listeners attach.
 */
using System;

public interface ITerminalSession : IDisposable
{
	string OutputText { get; }
	bool HasInput { get; }
	void SendText(string text);
	void TerminateProgram();
	bool SendBreak();
	bool IsRunning { get; }
	string AllText { get; }
	int ExitCode { get; }
	int OutputLimit { get; set; }
	void AddListener(IConsoleListener listener);
	void RemoveListener(IConsoleListener listener);
}
