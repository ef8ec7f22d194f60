/*
 * Wraps a remote debugging configuration so the host can deploy and debug a project:
 * RemoteDebugSession keeps only the settings it is constructed with and uses them to build a
 * source path mapper, launch a GDB session controller, register property pages and supply summary
 * text. DeployedItemsException pairs a failure with the summaries of items already deployed.
 * ResolveDebugSymbolPath picks where a binary's debug symbols should live on the target, trying
 * the build ID first and then the debug-link name.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Debug;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

/// <summary>
/// Reuses the inner exception's message, so callers see the original error text while still
/// receiving the deployed-item summaries.
/// </summary>
public class DeployedItemsException : Exception
{
	internal readonly GdbDebugSession2.DeployedItemSummary[] DeployedItems;

	internal DeployedItemsException(Exception innerException, GdbDebugSession2.DeployedItemSummary[] deployedItems) : base(innerException.Message, innerException)
	{
		DeployedItems = deployedItems;
	}
}

internal class RemoteDebugSession : DebugSubsystem, IProjectDeployer, IResourceHolder, IDisposable
{
	/// <summary>
	/// The only state the session keeps; the project, remote session and build host given to the
	/// constructor are not stored.
	/// </summary>
	RemoteDebugSubsystemSettings _Settings;

	public void MapSourceDirectory(SourceDirMapping mapping)
	{
	}

	public RemoteDebugSession(ProjectInfo2 project, RemoteDebugSubsystemSettings settings, IRemoteSession session, IBuildStepHost buildHost) : base(settings)
	{
		_Settings = settings;
	}

	public SourcePathMapper CreateSourceMapper(VariableManager variables)
	{
		// Only Python launch parameters with a deployed script directory produce a mapper; any
		// other launch settings type, or a null directory, yields null.
		if ((_Settings.LaunchGDBSettings as GDBLaunchParametersPython)?.DeployedScriptDirectory != null)
			return new DeployedScriptMappers.ScriptDirectoryMapper((_Settings.LaunchGDBSettings as GDBLaunchParametersPython)?.DeployedScriptDirectory);
		return null;
	}

	public ISessionController CreateDebugSession(ProjectContext4 context, GDBSessionLaunchOptions options)
	{
		// When the Writer feature flag is off, the user sees an error and the
		// OperationCanceledException aborts the launch instead of returning a controller.
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Writer, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Linux projects.", new object[0]);
			throw new OperationCanceledException();
		}

		VisualKernelConstants.IncrementUsageCounter("dbgRemote");
		return new RemoteGdbDebugSubsystem(context, _Settings, options);
	}

	public void Dispose()
	{
	}

	public string InfoText => _Settings.DeploymentTargetPath;

	/// <summary>
	/// Falls back to the default report directory when there are no coverage settings, and also
	/// when CoverageReportDirectory was set to null.
	/// </summary>
	public string ExtraInfo => _Settings.CodeCoverage?.CoverageReportDirectory ?? RemoteDebugSubsystemSettings.CodeCoverageSettings.DefaultCoverageReportDirectory;

	public void Apply(IDataSink propertyPages)
	{
		SubsystemRegistrar.RegisterGdbPages(propertyPages);
		propertyPages.Add(new RemoteDebugPropertyPage.Stub());
		// These pages are added after the common GDB pages and the remote debug page, so they
		// always follow them.
		if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
		{
			propertyPages.Add(new LinuxDynamicAnalysisSettingsPage.Stub());
			propertyPages.Add(new CodeCoverageSettingsPage.Stub());
		}

		if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			propertyPages.Add(new DebugSymbolsPropertyPage.Stub());
	}

	public ProjectSettingsContext CreateSettingsPage(ProjectContext3 project, IBuildContext2 buildContext, IToolchainConfigurator toolchain, object source)
	{
		return null;
	}

	public static string ResolveDebugSymbolPath(TargetController target, string directory, ObjectFile.DebugLink debugLink, string buildID)
	{
		string path;
		// The first two characters of the build ID form a subdirectory and the rest the file name,
		// e.g. "abcdef12" gives /usr/lib/debug/.build-id/ab/cdef12.debug; IDs of two characters or
		// fewer skip this step.
		if (buildID != null && buildID.Length > 2)
		{
			path = "/usr/lib/debug/.build-id/" + buildID.Substring(0, 2) + "/" + buildID.Substring(2) + ".debug";
			if (target.PathExists(path))
				return path;
		}

		// Mirrors the binary's directory under /usr/lib/debug, e.g. directory "/usr/bin" with link
		// "foo.debug" gives /usr/lib/debug/usr/bin/foo.debug, and this path is returned whatever
		// PathExists reports.
		path = "/usr/lib/debug" + PathHelper.NormalizeUnixPath(directory) + "/" + debugLink.FileName;
		target.PathExists(path);
		return path;
	}

	/// <summary>
	/// The result does not depend on forTarget.
	/// </summary>
	public static string GetSymbolCacheDirectory(bool forTarget)
	{
		return "$(TargetDir)/GDBSymbolCache";
	}
}
