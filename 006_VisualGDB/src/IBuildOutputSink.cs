/*
 * Disposable build output that runs commands, gives a completion wait handle and sets build mode
 * and cancelability.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.ProjectEngine;

public interface IBuildOutputSink : IDisposable
{
	/// <summary>
	/// A line written without a type is written as Raw.
	/// </summary>
	void WriteLine(string s, OutputLineType type = OutputLineType.Raw);
	void RunCommand(string command, CommandLineAction action);
	System.Threading.EventWaitHandle GetCompletionHandle();
	void SetBuildMode(VirtualProjectBuildType buildType, bool canCancel);
}
