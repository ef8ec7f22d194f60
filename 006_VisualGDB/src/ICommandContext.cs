/*
 * Declares a disposable context for running commands and tools. It can run a tool with uploaded
 * files and entries, run or resolve a single command, start sessions and processes, read bytes
 * from a path, and reset. Results come back through bool returns, out parameters and the handler
 * callbacks passed in.
 */
using System;
using System.Collections.Generic;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using VisualGDB.Backend;

public interface ICommandContext : IDisposable
{
	/// <summary>
	/// The progress and error handlers default to null, so callers may leave them out; the output
	/// handler must always be given.
	/// </summary>
	bool ExecuteTool(string targetDirectory, IEnumerable<LocalUploadFile> uploadFiles, IEnumerable<FileEntry2> entries, OutputLineHandler2 outputHandler, TransferProgressHandler progressHandler = null, ErrorHandler errorHandler = null);
	/// <summary>
	/// Uses the Try pattern: the bool reports success and the captured text comes back through the
	/// out parameter.
	/// </summary>
	bool TryExecute(string command, string arguments, out string output, SimpleProgressHandler progressHandler = null);
	bool TryResolve(string command, string arguments, string directory, out string result, OutputLineHandler2 outputHandler);
	string ToolName { get; }
	ExpectedEnvironmentStyle Style { get; }
	/// <summary>
	/// Unlike CreateSession, this overload also returns an error message through its out parameter.
	/// </summary>
	ISession CreateCommand(IPipeEventListener listener, out string error);
	ISession CreateSession(IPipeEventListener listener, string name);
	/// <summary>
	/// StartProcess returns an IConnection and is tied to a controller, while LaunchCommand takes
	/// the same command inputs but returns an ISession bound to a listener.
	/// </summary>
	IConnection StartProcess(ControllerBase controller, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags);
	ISession LaunchCommand(IPipeEventListener listener, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags);
	byte[] ExportBytes(string path, int maxSize);
	void Reset();
}
