/*
 * Resolves build-tool commands and runs command lines, source uploads, memory reports and custom
 * actions for a project. Commands and transfers are first normalized through CommandTransformer
 * and given a remote host; command lines and custom actions then run inside a ProjectActionRunner
 * that is disposed afterwards. ExecuteCommand and UploadSources catch failures, write them to the
 * project output, and return false or a disabled result instead of throwing.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

internal partial class ProjectContext4 : ProjectInfo2
{
	private string GetNinjaPath()
	{
		// A toolchain-supplied ninja path is converted for execution; otherwise Unix toolchains
		// use the bare name and anything else uses the bundled executable.
		string ninja = Toolchain2?.ComputedToolchain?.Ninja;
		if (ninja != null)
			return Toolchain2?.ComputedToolchain?.ConvertPathForExecution(ninja);

		if (Toolchain2?.ComputedToolchain?.UnixSystem == true)
			return "ninja";
		return "$(VISUALGDB_DIR)/ninja.exe";
	}

	private string MakeCommand
	{
		get
		{
			// Without a valid primary host the bundled make.exe is used; otherwise the plain make
			// command.
			if (!HasValidPrimaryHost)
				return "$(VISUALGDB_DIR)/make.exe";
			return "make";
		}
	}

	public bool TryVerifyToolchain()
	{
		try
		{
			// True means only that deleting the temporary test files threw nothing; any exception
			// gives false.
			PackageDownloader.DeleteTemporaryTestFiles(ProjectDirectory, PackageDownloader.TemporaryTestFile, true);
			return true;
		}
		catch
		{
			return false;
		}
	}

	public bool IsEmbeddedProject
	{
		get
		{
			return HostShortcuts.IsConnected;
		}
	}

	private string GetToolPath(BuildVariableResolver.ResolveContext context)
	{
		// A non-null cachedName bypasses resolution entirely.
		if (cachedName != null)
			return cachedName;

		// Only environment-scoped contexts turn a resolution failure into an empty string;
		// otherwise the exception propagates to the caller.
		if (context != null && context.IsEnvironmentScoped)
		{
			try
			{
				return PathResolver.ComputeCommand(HostShortcuts, context.Owner, DirectoryMapping, BuildInfo);
			}
			catch
			{
				return "";
			}
		}

		return PathResolver.ComputeCommand(HostShortcuts, context.Owner, DirectoryMapping, BuildInfo);
	}

	public TargetController DefaultHostContext
	{
		get
		{
			return GetRemoteHost(DefaultRemoteHost, true);
		}
	}

	public TargetController AlternateHostContext
	{
		get
		{
			return GetRemoteHost(AlternateRemoteHost, false);
		}
	}

	public bool ExecuteCommand(CommandLineAction action, BuildCommandKind mode, VisualGDBExtensibility.CommandFlags extraFlags = VisualGDBExtensibility.CommandFlags.None, bool forceUsingTargetHost = true)
	{
		if (action == null)
			return false;

		action = CommandTransformer.ConfigureCommandLineAction(action, true);
		// The mode picks the host only while HostShortcuts is not connected; other modes keep
		// whatever host the action already had.
		if (!HostShortcuts.IsConnected)
		{
			switch (mode)
			{
				case BuildCommandKind.OnTargetHost:
					action.RemoteHost = DefaultRemoteHost;
					break;
				case BuildCommandKind.OnAlternateHost:
					action.RemoteHost = AlternateRemoteHost;
					break;
			}
		}

		// Toolchain adjustment and common environment variables apply only when the action targets
		// the default host and forceUsingTargetHost is true.
		if (RemoteHostSettings.AreEqual(action.RemoteHost, DefaultRemoteHost) && forceUsingTargetHost)
		{
			if (Toolchain2 != null)
				Toolchain2.AdjustCommandLineAction(action, default(CygwinShellMode?));

			// With no remote host the transport falls back to its default value.
			ToolchainDefinition.AddCommonEnvironmentVariables(ref action.Environment, action.RemoteHost?.Transport ?? default(TransportType));
		}

		try
		{
			using (var runner = new ProjectActionRunner(this, default(ProjectSettingsKeys?), false, false, true, null))
			{
				runner.RunCommandLine(action, extraFlags);
			}
			return true;
		}
		catch (Exception ex)
		{
			// The exception is reported to the output instead of being rethrown, so callers see
			// only false.
			MessageDialogs.GetErrorMessage(ex);
			WriteLine(ex.Message, VisualGDB.Backend.OutputLineType.Error);
			return false;
		}
	}

	public VisualGDB.Backend.Subsystems.Build.MemoryUtilizationReport GetMemoryUtilizationReport(string elfPath, VisualGDB.Backend.Subsystems.LinkerScriptInfo scriptInfo)
	{
		// Only host shortcuts implementing IBspBuildContext can supply the MCU and memory map.
		var context = HostShortcuts as IBspBuildContext;
		if (context == null)
			throw new Exception("Cannot produce memory utilization reports for non-embedded projects");

		BSPEngine.LoadedBSP.ConfiguredMCU mcu = context.GetConfiguredMcu(this, null);
		// A null MCU or memory map passes null through to the report generator.
		return MemoryReportGenerator.GenerateMemoryReport(elfPath, mcu?.MCU, context.LoadMemoryMap(mcu, scriptInfo, this)?.Memories);
	}

	public ParsedOption UploadSources(SourceTransferAction action, bool andSyncTheRest)
	{
		action = CommandTransformer.CreateTransferAction(action);
		if (action.RemoteHost == null)
			action.RemoteHost = DefaultRemoteHost;

		// The synchronizer lock, keyed by host name and a local=>remote description, is held for
		// the whole sync and the writability check.
		using (HostHelpers.AppServices.Synchronizer.Acquire(action.RemoteHost?.HostName, CancellationSignal, action.LocalDirectory + "=>" + action.RemoteDirectory))
		{
			var host = GetRemoteHost(action.RemoteHost, false);
			try
			{
				var syncMode = ITransferOptionsSource.TransferAction.None;
				if (andSyncTheRest)
					syncMode |= ITransferOptionsSource.TransferAction.SendRemainingLocalFiles;

				var report = host.SyncWithReport(new DeploymentPlan[] { action.ToQuickSyncRequest(ProjectName) }, GetOutputWriter(), SyncCache, syncMode, null);
				var msg = action.LocalDirectory + " => " + action.RemoteDirectory + ": " + report.Item.ToString();
				if (report.Index > 0)
					msg += string.Format(" ({0} warnings)", report.Index);
				WriteLine(msg, VisualGDB.Backend.OutputLineType.Info);

				// Warnings trigger a remote "test -w" check; backslashes, quotes and backticks are
				// escaped so the path survives double quoting, e.g. a"b becomes a\"b.
				if (report.Index > 0)
				{
					string escapedDirectory = (action.RemoteDirectory ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`");
					if (!host.Succeeds("test", "-w \"" + escapedDirectory + "\"", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
						WriteLine(action.RemoteDirectory + " is not writable. Please check the permissions on " + host.RemoteSettings?.UserFriendlyHostName + ".", VisualGDB.Backend.OutputLineType.Error);
				}

				// Priority carries the failed-file count; IsEnabled is true only when the sync
				// produced zero warnings.
				var result = default(ParsedOption);
				result.Priority = report.Item.FailedFiles;
				result.IsEnabled = report.Index == 0;
				return result;
			}
			catch (Exception ex)
			{
				WriteLine("Failed to upload source files: " + ex.Message, VisualGDB.Backend.OutputLineType.Error);
				return new ParsedOption { IsEnabled = false };
			}
		}
	}

	public bool RunCustomActions(List<CustomActionBase> actions, bool preBuildMode)
	{
		// preBuildMode is forwarded to the runner, and the runner's result is returned directly.
		using (var runner = new ProjectActionRunner(this, default(ProjectSettingsKeys?), preBuildMode, true, true, null))
			return runner.RunActions(actions);
	}
}
