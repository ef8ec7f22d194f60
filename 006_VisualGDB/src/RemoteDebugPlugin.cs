/*
 * Plugs the remote debug settings type into the host: it names the type, builds a
 * RemoteDebugSession from a project's configuration, and turns upgraded settings into a fresh
 * default object. For debugging, ApplyProjectInfo walks each referenced project, describes where
 * its output is built and deployed as a DependentArtifact, and gathers its debug-triggered
 * synchronized directories. Problems with one reference are logged and skipped so the others are
 * still processed.
 */
using System;
using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;
using MeldeTia.Tools;

internal class RemoteDebugPlugin : IAddressResolver2, IValueConverter2, IDebugProjectSink
{
	/// <summary>
	/// Same string as the XmlType name on RemoteDebugSubsystemSettings, and returned as the plugin
	/// Name.
	/// </summary>
	public const string RemoteDebugSettingsTypeName = "com.visualgdb.debug.remote";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		var settings = parameters.ProjectConfiguration.Debug as RemoteDebugSubsystemSettings;
		// The as cast yields null for any other debug settings type, so a mismatched configuration
		// fails here with a message naming the expected type.
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(RemoteDebugSubsystemSettings).Name}");

		return new RemoteDebugSession(parameters, settings, session, buildHost);
	}

	public string Name => RemoteDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(RemoteDebugSubsystemSettings) };
	public Type TargetType => null;
	/// <summary>
	/// The upgrader argument is ignored; conversion always produces default settings.
	/// </summary>
	public object Convert(object upgrader) => new RemoteDebugSubsystemSettings();

	public static DependentArtifact CreateDependentArtifact(ProjectContext4 a)
	{
		// BuildPath is taken from StackUsageDatabasePath and the deployment host from the
		// alternate remote host; DeploymentCondition is null when the project does not use remote
		// debug settings.
		var result = new DependentArtifact()
		{
			BuildHost = a.DefaultRemoteHost,
			DeploymentHost = a.AlternateRemoteHost,
			BuildPath = a.StackUsageDatabasePath,
			DeploymentPath = a.TargetOutputPath,
			DeploymentCondition = (a.ProjectConfiguration.Debug as RemoteDebugSubsystemSettings)?.DeploymentMode,
			MachineToRunGDBServer = a.EffectiveHostSettings,
			ShortProjectName = a.ProjectName,
			ContainsDebugSymbols = true
		};

		// Three checks in order each log and return null: missing build path, missing deployment
		// path, invalid deployment host; callers treat null as "skip this reference".
		if (result.BuildPath.IsNullOrEmpty())
		{
			Logger.Instance.WriteLine($"Main project output undefined for {Path.GetFileNameWithoutExtension(a.ProjectSettings2.SavedFileName)}. Skipping...");
			return null;
		}

		if (result.DeploymentPath.IsNullOrEmpty())
		{
			Logger.Instance.WriteLine($"No deployment path specified for {result.BuildPath}. Skipping...");
			return null;
		}

		if(!RemoteHostSettings.IsValid(result.DeploymentHost))
		{
			Logger.Instance.WriteLine($"No deployment host specified for {result.BuildPath}. Skipping...");
			return null;
		}

		return result;
	}

	public void ApplyProjectInfo(DebugInfoCollector deps, IDELevelProjectInfoForDebugging rslt)
	{
		Logger.Instance.WriteLine($"Locating deployed dependencies for project...");

		foreach (ProjectContext4 d in deps.ReferencedProjectContexts)
		{
			try
			{
				var artifact = CreateDependentArtifact(d);
				if (artifact == null)
					continue;
				// The artifact is added before directories are read, so if
				// GetSynchronizedDirectories throws, the artifact stays in the result without its
				// directories.
				rslt.DependentArtifacts.Add(artifact);

				var syncDirs = d.GetSynchronizedDirectories(DirectorySyncTriggers.Debug);
				foreach (var sync in syncDirs.EnsureNotNull())
					if (sync.TransferAction != null)
					{
						// Overwrites each transfer's host with the referenced project's default
						// host; entries without a transfer action are not collected.
						sync.TransferAction.RemoteHost = d.DefaultRemoteHost;
						rslt.SynchronizedDirectoriesFromReferences.Add(sync);
					}
			}
			catch(Exception ex)
			{
				// Caught per reference so one broken dependency does not stop the loop.
				Logger.Instance.WriteException(ex, "failed to extract deployment settings for a dependency");
			}
		}
	}
}
