using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The project context of one build run outside the IDE (the command-line build): it
/// synchronizes the sources the build needs on the build machine, runs the custom actions
/// around the build and the clean, runs the build subsystem's own build and clean through the
/// runner the subsystem hands out, and tells through its change tracker whether any source
/// changed since the last successful build.
/// </summary>
internal class ProjectBuildContext : ProjectContext4
{
	BuildRunner _Runner;
	IVisualGDBExtensionFactory _Extension;
	bool _ExtensionLoaded;
	public readonly ProjectChangeTracker ChangeTracker;

	public ProjectBuildContext(VisualGDBProjectSettings2 settings, ConnectionFactory connectionFactory, IDELevelProjectInfoForBuilding projectInfo, IBuildOutputSink output)
		: base(settings, connectionFactory, output, ConstructionFlags.None, DeploymentStage.Build, projectInfo)
	{
		ChangeTracker = new ProjectChangeTracker(this);
	}

	/// <summary>The runner of the project's build subsystem (a make, MSBuild, CMake... build), made on first use.</summary>
	public BuildRunner Subsystem => _Runner ?? (_Runner = PathResolver.GetEnvironment(this) ?? throw new Exception("The build subsystem of " + ProjectName + " cannot run builds"));

	/// <summary>The project's settings, whose custom build actions run around the build and the clean.</summary>
	public VisualGDBProjectSettings2 _BSP => ProjectSettings2;

	/// <summary>The variables that the build commands and custom actions expand.</summary>
	public VariableManager ExpandEnvironmentVariables => CommandTransformer;

	/// <summary>The project's extension, when its settings name an extension assembly; null otherwise.</summary>
	public IVisualGDBExtensionFactory PluginListManager
	{
		get
		{
			if (!_ExtensionLoaded)
			{
				_ExtensionLoaded = true;
				_Extension = LoadExtensionFactory();
			}
			return _Extension;
		}
	}

	/// <summary>True once the sources have been synchronized for this run.</summary>
	public bool IsPrepared { get; private set; }

	/// <summary>
	/// Uploads every directory that the project synchronizes on build to the build machine
	/// (nothing for a project built where it lives). A rebuild first forgets the last successful
	/// build, so nothing counts as up to date.
	/// </summary>
	public bool PrepareBuild(bool rebuild)
	{
		if (rebuild)
			ChangeTracker.Forget();
		foreach (var directory in GetSynchronizedDirectories(DirectorySyncTriggers.Build) ?? new SynchronizedDirectory[0])
		{
			if (directory?.TransferAction == null)
				continue;
			var result = UploadSources(directory.TransferAction, true);
			if (!result.IsEnabled)
				return false;
		}
		IsPrepared = true;
		return true;
	}

	/// <summary>Runs the actions in order; no actions count as success.</summary>
	public bool ExecuteActions(List<CustomActionBase> actions, bool preBuildMode)
	{
		if (actions == null || actions.Count == 0)
			return true;
		return RunCustomActions(actions, preBuildMode);
	}

	public bool ExecuteOptionalParameterlessPreBuildActions(bool preBuildMode) => ExecuteActions(ProjectSettings2.CustomBuild?.PreBuildActions, true);

	public bool ExecuteOptionalParameterlessPostBuildActions(bool preBuildMode) => ExecuteActions(ProjectSettings2.CustomBuild?.PostBuildActions, false);

	/// <summary>
	/// Cleans the project: the pre-clean actions, the subsystem's clean and the post-clean
	/// actions, stopping at the first failure. The last build no longer counts as successful.
	/// </summary>
	public bool Clean(EventWaitHandle cancel)
	{
		ChangeTracker.Forget();
		if (!ExecuteActions(ProjectSettings2.CustomBuild?.PreCleanActions, false))
			return false;
		if (!Subsystem.Clean(cancel ?? CancellationSignal))
			return false;
		return ExecuteActions(ProjectSettings2.CustomBuild?.PostCleanActions, false);
	}

	/// <summary>
	/// Builds the project: the pre-build actions, the subsystem's build (from scratch for a
	/// rebuild) and the post-build actions, stopping at the first failure. Success is
	/// remembered for the change tracker of the next run.
	/// </summary>
	public bool RunBuildCommands(bool rebuild)
	{
		ChangeTracker.Forget();
		bool succeeded = ExecuteOptionalParameterlessPreBuildActions(false)
			&& Subsystem.Build(rebuild, CancellationSignal)
			&& ExecuteOptionalParameterlessPostBuildActions(false);
		if (succeeded)
			ChangeTracker.RecordSuccess();
		return succeeded;
	}

	/// <summary>
	/// Runs <paramref name="clean"/> (a clean that needs the project loaded anew, as an MSBuild
	/// clean does) with the pre- and post-clean actions around it.
	/// </summary>
	public bool ReloadForCleaning(Func<bool> clean)
	{
		ChangeTracker.Forget();
		if (!ExecuteActions(ProjectSettings2.CustomBuild?.PreCleanActions, false))
			return false;
		if (!clean())
			return false;
		return ExecuteActions(ProjectSettings2.CustomBuild?.PostCleanActions, false);
	}

	/// <summary>Saves the project's settings file when the build changed it.</summary>
	public bool SaveIfNeeded(bool force)
	{
		if (!force && !ChangeTracker.SettingsChanged)
			return true;
		return ProjectSettings2.TrySave();
	}

	/// <summary>
	/// Makes the build commands and custom actions of a project built from a solution expand
	/// the solution's and the project's macros ($(SolutionDir), $(ProjectDir), $(Configuration),
	/// $(Platform)) as they would inside the IDE, so that the paths in the makefile and in the
	/// build output map to the project's files.
	/// </summary>
	public void ResolveMakefileLineToProjectFileMapping(string solutionRoot, string projectPath, string configuration, string platform)
	{
		if (!string.IsNullOrEmpty(solutionRoot))
			CommandTransformer.SetValue("SolutionDir", solutionRoot.TrimEnd('\\', '/') + "\\");
		if (!string.IsNullOrEmpty(projectPath))
			CommandTransformer.SetValue("ProjectDir", Path.GetDirectoryName(Path.GetFullPath(projectPath)).TrimEnd('\\', '/') + "\\");
		if (!string.IsNullOrEmpty(configuration))
			CommandTransformer.SetValue("Configuration", configuration);
		if (!string.IsNullOrEmpty(platform))
			CommandTransformer.SetValue("Platform", platform);
	}

	public override void Dispose()
	{
		_Runner?.Dispose();
		_Runner = null;
		base.Dispose();
	}

	/// <summary>
	/// Tells whether the project changed since its last successful build: a file in the
	/// project's folder, or its settings file, written after the marker that a successful build
	/// leaves. With no such marker, or for a rebuild, everything counts as changed.
	/// </summary>
	public class ProjectChangeTracker
	{
		static readonly HashSet<string> SkippedDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { ".visualgdb", ".vs", ".git", ".svn", "obj", "bin", "build", "Debug", "Release", "VisualGDB" };
		readonly ProjectBuildContext _Owner;

		public ProjectChangeTracker(ProjectBuildContext owner)
		{
			_Owner = owner;
		}

		string MarkerPath => _Owner.LastBuildStatusPath;

		/// <summary>True when the settings file was written after the last successful build.</summary>
		public bool SettingsChanged
		{
			get
			{
				DateTime? marker = MarkerTime;
				string settingsFile = _Owner.ProjectSettings2?.SavedFileName;
				return marker == null || (settingsFile != null && File.Exists(settingsFile) && File.GetLastWriteTimeUtc(settingsFile) > marker.Value);
			}
		}

		DateTime? MarkerTime
		{
			get
			{
				try
				{
					return File.Exists(MarkerPath) ? File.GetLastWriteTimeUtc(MarkerPath) : (DateTime?)null;
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Sets <paramref name="noRelevantChanges"/> when nothing changed since the last successful
		/// build (never for a rebuild). Returns false only when the project's files cannot be read.
		/// </summary>
		public bool CheckProjectForModifiedFiles(bool rebuild, out bool noRelevantChanges)
		{
			noRelevantChanges = false;
			if (rebuild)
				return true;
			DateTime? marker = MarkerTime;
			if (marker == null || SettingsChanged)
				return true;
			try
			{
				noRelevantChanges = !AnyFileNewerThan(_Owner.ProjectFolder, marker.Value);
				return true;
			}
			catch (Exception ex)
			{
				_Owner.WriteLine("Failed to check the project for modified files: " + ex.Message, OutputLineType.Error);
				return false;
			}
		}

		static bool AnyFileNewerThan(string directory, DateTime time)
		{
			if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
				return true;
			foreach (var file in Directory.GetFiles(directory))
			{
				if (File.GetLastWriteTimeUtc(file) > time)
					return true;
			}
			foreach (var subdirectory in Directory.GetDirectories(directory))
			{
				if (SkippedDirectories.Contains(Path.GetFileName(subdirectory)))
					continue;
				if (AnyFileNewerThan(subdirectory, time))
					return true;
			}
			return false;
		}

		/// <summary>Leaves the marker of a successful build.</summary>
		public void RecordSuccess()
		{
			try
			{
				File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("o"));
			}
			catch (Exception ex)
			{
				_Owner.WriteLine("Failed to record the build result: " + ex.Message, OutputLineType.Warning);
			}
		}

		/// <summary>Removes the marker, so the next build does not count as up to date before it succeeds.</summary>
		public void Forget()
		{
			try
			{
				if (File.Exists(MarkerPath))
					File.Delete(MarkerPath);
			}
			catch
			{
			}
		}
	}
}
