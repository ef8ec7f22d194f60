using System;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The debug service of an ESP-IDF project: the FLASH memory is programmed outside GDB, by
/// building the project's "flash" target (esptool.py through the COM port set on the ESP-IDF
/// settings page). RunWithErrorWindow runs such a programming tool for any project kind, showing
/// its progress and failing with its output when it exits with an unexpected code.
/// </summary>
class AdvancedDebugService : IExternallyProgrammedProjectDebugService, IAdvancedProjectDebugService
{
	readonly GdbDebugSession _Session;

	public AdvancedDebugService(GdbDebugSession session)
	{
		_Session = session;
	}

	CMakeBuildSubsystemSettings.ESPIDFSettings IDFSettings => (((ProjectInfo2)_Session.project)?.ProjectConfiguration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;

	/// <summary>
	/// Disabled never programs; Auto skips programming while the FLASH memory holds the current
	/// build; Enabled always programs.
	/// </summary>
	public void ProgramFLASHMemoryUsingExternalTool(ProgramMode mode)
	{
		switch (mode)
		{
			case ProgramMode.Disabled:
				return;
			case ProgramMode.Auto:
				if (_Session.IsUpToDate())
					return;
				break;
		}

		var context = _Session.project;
		var cmake = context.GetBuildSubsystemAs<CMakeBuildSubsystem>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
		var port = TryGetProgrammingCOMPortIfKnown(true);

		var cmd = cmake.Settings.MakeCommandTemplate.Clone();
		cmd.AppendArguments("flash");
		cmd.WorkingDirectory = context.BuildDirectory;
		var env = context.Toolchain2?.ComputedToolchain?.Environment?.Clone() ?? new ModifiedEnvirionment();
		env.Records.Add(new ModifiedEnvirionment.Record("ESPPORT", port));
		string baud = IDFSettings?.BaudRate;
		if (!string.IsNullOrEmpty(baud))
			env.Records.Add(new ModifiedEnvirionment.Record("ESPBAUD", baud));
		cmd.Environment = env;
		cmd = context.CommandTransformer.ConfigureCommandLineAction(cmd, true);

		// esptool.py reports its progress as "Writing at 0x00010000... (42 %)".
		RunWithErrorWindow(RemoteContext.ConvertToLaunchInfo(cmd), _Session, new Regex(@"\(([0-9]+) *%\)"), 1, 0);
		_Session.RecordBuildStamp();
	}

	/// <summary>
	/// The COM port set on the ESP-IDF settings page. When none is set, asking with
	/// showGUIIfUndefined tells the user where to set it; otherwise null is returned.
	/// </summary>
	public string TryGetProgrammingCOMPortIfKnown(bool showGUIIfUndefined)
	{
		string port = IDFSettings?.COMPort;
		if (string.IsNullOrEmpty(port))
		{
			if (showGUIIfUndefined)
				throw new Exception("No COM port is set for programming the FLASH memory. " + new EspToolDebugContext().ExternalProgrammingOptionHint);
			return null;
		}
		return port;
	}

	/// <summary>
	/// Runs a programming tool under the debug session, with its output and progress in a progress
	/// window: the first match of progressRegex on each line gives the percentage in the group
	/// progressGroup. The user may abort it; an exit code other than expectedExitCode fails with
	/// the tool's output.
	/// </summary>
	public static void RunWithErrorWindow(CommandLineToolLaunchInfo info, GdbDebugSession session, Regex progressRegex, int progressGroup, int expectedExitCode)
	{
		using (var reporter = session.CreateProgressReporter("Programming FLASH memory", new[] { "Running " + System.IO.Path.GetFileName(info.Command) }))
		{
			var tool = session.remoteContext.LaunchCommandLineTool(info);
			tool.LineReceived += (s, e) =>
			{
				reporter.AppendLogLine(e.Line);
				var m = progressRegex?.Match(e.Line ?? "");
				if (m != null && m.Success && int.TryParse(m.Groups[progressGroup].Value, out int percent))
					reporter.ReportTaskProgress(percent, 100);
			};

			while (tool.IsRunning)
			{
				if (reporter.IsAborted)
				{
					tool.TerminateProgram();
					throw new OperationCanceledException();
				}
				Thread.Sleep(100);
			}

			if (tool.ExitCode != expectedExitCode)
			{
				reporter.ReportTaskCompletion(false);
				throw new Exception($"{info.Command} exited with code {tool.ExitCode}:\r\n{tool.AllText}");
			}
			reporter.ReportTaskCompletion(true);
		}
	}
}
