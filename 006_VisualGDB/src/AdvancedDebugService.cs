using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;

/// <summary>
/// The advanced debug service of a project whose device is programmed by the debugger itself
/// (it only holds the session). Its static helper runs a programming tool of a debug session (an
/// upload tool) under a progress window: the tool's lines go to the window's log, and a line
/// matching the progress expression moves the progress bar (the given group holds the
/// percentage). When the tool exits with another code than the one that means success, its
/// output is shown in an error window and the debug start is cancelled.
/// </summary>
internal class AdvancedDebugService : BSPEngine.IAdvancedProjectDebugService
{
	public readonly GdbDebugSession Session;

	public AdvancedDebugService(GdbDebugSession session)
	{
		Session = session;
	}

	public static void RunWithErrorWindow(CommandLineToolLaunchInfo info, GdbDebugSession session, Regex progressRegex, int progressGroup, int successExitCode)
	{
		string toolName = Path.GetFileName(info.Command ?? "");
		var tool = session.remoteContext.LaunchCommandLineTool(info);
		var lines = new List<string>();

		int exitCode = HostHelpers.AppServices.ExecuteSafe<int>(task =>
		{
			tool.LineReceived += (s, e) =>
			{
				if (e.Line == null)
					return;
				lock (lines)
					lines.Add(e.Line);
				task.AppendLogLine(e.Line);
				var match = progressRegex?.Match(e.Line);
				if (match != null && match.Success && int.TryParse(match.Groups[progressGroup].Value, out int percent))
					task.ReportTaskProgress(Math.Min(percent, 100), 100, e.Line);
			};

			while (tool.IsRunning)
			{
				if (task.IsAborted)
				{
					tool.TerminateProgram();
					throw new OperationCanceledException();
				}
				Thread.Sleep(100);
			}
			return tool.ExitCode;
		}, "Programming the device", 0, "Running " + toolName);

		if (exitCode == successExitCode)
			return;

		List<string> details;
		lock (lines)
			details = lines.Count > 0 ? new List<string>(lines) : new List<string>((tool.AllText ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		MessageDialogs.ShowErrorWithDetails(toolName + " exited with code " + exitCode, details);
		throw new OperationCanceledException(toolName + " failed with code " + exitCode);
	}
}
