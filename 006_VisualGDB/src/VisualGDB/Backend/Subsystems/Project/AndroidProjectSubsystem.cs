/*
 * Provides the per-project remote-session backends for Android and Linux projects, plus the
 * factory that creates the Linux one. The Android subsystem turns nearly every operation into a
 * no-op, a null result or an error. The factory casts the project's settings to
 * LinuxProjectSubsystemSettings and wraps them in a LinuxProjectSubsystem, which does the real
 * work. Connect reconciles mounted-directory paths and may change the shared settings object in
 * place. Resolve, Deploy and Sync turn the same settings into a source-transfer handler and
 * local-to-remote directory mappings. ValidateCompilerFlags runs a compiler probe and walks the
 * user through fixing flags, gdbserver, environment and clock skew, saving host settings when the
 * user agrees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Linux_Packages;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Project
{
}

/// <summary>
/// Android backend: Resolve checks a feature flag and Build throws, while the other operations do
/// nothing or return null or false. ProjectName and SourceRootPath both come from
/// AndroidProjectPath.
/// </summary>
class AndroidProjectSubsystem : IRemoteSession, IResourceHolder, IDisposable, ISubsystemFeatures
{
	AndroidProjectSubsystemSettings _settings;

	public AndroidProjectSubsystem(ProjectInfo2 project, AndroidProjectSubsystemSettings settings)
	{
		_settings = settings;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Always reports that no paths were updated, because no mount reconciliation is done for
	/// Android.
	/// </summary>
	public void Connect(VariableManager variables, bool isCheckout, out bool pathsWereUpdated)
	{
		//No configuration needed on Android
		pathsWereUpdated = false;
	}

	public RemoteHostSettings HostSettings => null;
	public RemoteHostSettings ActiveHostSettings => null;

	/// <summary>
	/// When the Debugger feature is off, shows an error and aborts with OperationCanceledException
	/// instead of returning null. Otherwise it returns an UnsupportedSession whose members do
	/// nothing.
	/// </summary>
	public ComponentBase Resolve(ProjectContext4 context)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
			throw new OperationCanceledException();
		}

		return new UnsupportedSession();
	}

	/// <summary>
	/// TransferSources reports success without moving any files, so a transfer step on an Android
	/// project goes ahead with no changes.
	/// </summary>
	class UnsupportedSession : ComponentBase, IDisposable
	{
		public bool TransferSources(bool deepRefresh, out bool pathsWereUpdated)
		{
			//No configuration needed on Android
			pathsWereUpdated = false;
			return true;
		}

		public void Dispose()
		{
		}

		public void CleanUp()
		{
		}

		public void RemapRemotePath(string contentsDirectory, ref string deployedPath)
		{
		}
	}

	public void Deploy(RemoteHostSettings hostSettings, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping generated, VisualGDBPropertySheet[] properties)
	{
	}

	public void Sync(TestFrameworkInfo testFramework, SourceDirMapping mapping)
	{
	}

	public string ProjectName => _settings.AndroidProjectPath;
	public string ProjectPath => null;

	/// <summary>
	/// Registers the common path mapping first, then adds the Android property page provider.
	/// </summary>
	public void Apply(IDataSink sink)
	{
		SubsystemRegistrar.RegisterPathMapping(sink);
		sink.Add(new AndroidProjectPropertyPage.AndroidPageProvider());
	}

	public string SourceRootPath => _settings.AndroidProjectPath;

	/// <summary>
	/// Android projects reject toolchain registration through this path by throwing rather than
	/// registering nothing.
	/// </summary>
	public void Build(ProjectContext4 context, ProjectContext3.IToolchainRegistrar registrar, ManagedToolchain currentToolchain)
	{
		throw new ProjectOperationException("Android projects don't support changing toolchain with this mechanism");
	}

	public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 z)
	{
		return null;
	}

	public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 z)
	{
		return null;
	}

	public bool IsConnected => false;

	public IBuildContext2 Query(ProjectContext4 context, object cachedMetadata)
	{
		return null;
	}

	public bool IsBusy => false;
	public bool IsDisposed => false;
}

/// <summary>
/// Exception that carries only a message and is raised for project operations that are not allowed,
/// such as Android toolchain changes.
/// </summary>
public class ProjectOperationException : Exception
{
	public ProjectOperationException(string message) : base(message)
	{
	}
}

namespace VisualGDB.Backend.Subsystems.Project
{
}

/// <summary>
/// Pairs a set of synchronized directories with the host identity they belong to.
/// </summary>
class SynchronizedDirectoryState
{
	public SynchronizedDirectory[] Directories;
	public HostFormatter.HostIdentity HostKey;
}

namespace VisualGDB.Backend.Subsystems.Project
{
}

/// <summary>
/// Turns a project configuration into a LinuxProjectSubsystem session, and supplies default
/// settings and path-mapper plugins.
/// </summary>
class LinuxProjectSubsystemFactory : IBackendFactory, IValueConverter2, IProjectSettingsProvider
{
	public const string TypeId = "com.visualgdb.project.linux";

	public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
	{
		// Any settings type other than LinuxProjectSubsystemSettings, including null, ends in a
		// plain Exception that names the expected type.
		var settings = project.ProjectConfiguration.Project as LinuxProjectSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(LinuxProjectSubsystemSettings).Name);
		return new LinuxProjectSubsystem(project, settings);
	}

	public string Name => TypeId;

	public Type[] SupportedTypes => new Type[] { typeof(LinuxProjectSubsystemSettings) };

	public Type TargetType => null;

	/// <summary>
	/// Ignores its input and always returns new default Linux settings.
	/// </summary>
	public object Convert(object obj)
	{
		return new LinuxProjectSubsystemSettings();
	}

	public bool CanHandleRemoteBuilds(object obj)
	{
		return true;
	}

	/// <summary>
	/// Returns new LinuxBuildPlugin and TestFrameworkCheck instances on each call, whatever
	/// settings are passed.
	/// </summary>
	public IPathMapper2[] GetSettings(VisualGDBProjectSettings2 settings)
	{
		return new IPathMapper2[] { new LinuxBuildPlugin(), new TestFrameworkCheck() };
	}
}

/// <summary>
/// Linux session that takes its behaviour from the settings object. The project is used for
/// logging, the test-framework subdirectory and path-mapper access.
/// </summary>
class LinuxProjectSubsystem : IRemoteSession, IResourceHolder, IDisposable
{
	private LinuxProjectSubsystemSettings _settings;
	private ProjectInfo2 _project;

	public bool IsDisposed => RemoteHostSettings.IsValid(_settings.BuildHost) && _settings.DirectAccessDirectory != null;

	public bool IsBusy => _settings.SkipDeploymentTests;

	public LinuxProjectSubsystem(ProjectInfo2 project, LinuxProjectSubsystemSettings settings)
	{
		_project = project;
		_settings = settings;
	}

	/// <summary>
	/// Passes the settings' build host and mount info on to UpdateMountedDirectory. The flag
	/// selects case-insensitive path comparisons in the path mapper.
	/// </summary>
	public void Connect(VariableManager variables, bool makeCaseInsensitiveComparisons, out bool pathsWereUpdated)
	{
		UpdateMountedDirectory(variables, _project, _settings.BuildHost, _settings.MountInfo, makeCaseInsensitiveComparisons, out pathsWereUpdated);
	}

	/// <summary>
	/// With null mountInfo nothing happens and the flag stays false. When reconciliation reports a
	/// change, LocalDirectory is replaced with the returned, variable-expanded local path, so in
	/// the Unix case this overwrites the unexpanded value stored during reconciliation.
	/// </summary>
	public static void UpdateMountedDirectory(VariableManager variables, ProjectInfo2 project, RemoteHostSettings buildHost, MountedDirectoryEntry mountInfo, bool makeCaseInsensitiveComparisons, out bool settingsWereUpdated)
	{
		settingsWereUpdated = false;
		if (mountInfo != null)
		{
			string localDir = ResolveLocalDirectoryMismatches(project, mountInfo, variables, ref settingsWereUpdated, variables.ExpandVariables(buildHost), makeCaseInsensitiveComparisons);
			if (settingsWereUpdated)
				mountInfo.LocalDirectory = localDir;
		}
	}

	public void Dispose()
	{
	}

	public RemoteHostSettings HostSettings => _settings.BuildHost;
	public RemoteHostSettings ActiveHostSettings => _settings.DeploymentHost;

	/// <summary>
	/// Returns null when the Admin feature is off. Otherwise it starts from the project-level list
	/// and appends the entries of each sheet, setting their Source directly on the sheet's own
	/// objects. For example, two project entries and one sheet entry give three. With null sheets,
	/// the settings array is returned as is and may be null.
	/// </summary>
	public SynchronizedDirectory[] GetSynchronizedDirectories(VisualGDBPropertySheet[] sheets)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			return null;

		var result = _settings.SynchronizedDirectories;
		if (sheets != null)
		{
			// Copying into a list keeps the settings array itself from being extended.
			var all = result?.ToList() ?? new List<SynchronizedDirectory>();
			foreach (var sheet in sheets)
				foreach (var dir in sheet.SynchronizedDirectories.EnsureNotNull())
				{
					// A valid AutoHostKey tags the entry with a host-key source; otherwise the
					// entry is tagged with the sheet alone.
					if (sheet.AutoHostKey.IsValid)
						dir.Source = new SynchronizedDirectorySource.HostKeySource(sheet, sheet.AutoHostKey);
					else
						dir.Source = new SynchronizedDirectorySource.SheetSource(sheet);
					all.Add(dir);
				}
			result = all.ToArray();
		}
		return result;
	}

	/// <summary>
	/// Needs either the Writer or the Executor feature. The remote directory is removed on clean
	/// only when that option is set, no direct-access directory is configured and the context is
	/// not a VisualGdb project.
	/// </summary>
	public ComponentBase Resolve(ProjectContext4 ctx)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Writer, false) && !FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Executor, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Linux projects.", new object[0]);
			throw new NotSupportedException();
		}
		return new SourceTransferHandler(ctx, _settings.MainSourceTransferCommand, _settings.MountInfo, _settings.BuildHost, _settings.SkipBuildIfNoSourceFilesChanged, _settings.IgnoreFileTransferErrors, _settings.RemoveRemoteDirectoryOnClean && _settings.DirectAccessDirectory.IsNullOrEmpty() && !ctx.IsVisualGdbProject, GetSynchronizedDirectories(ctx.propertySheets), _settings.DirectAccessDirectory);
	}

	public void Deploy(RemoteHostSettings hostSettings, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping generated, VisualGDBPropertySheet[] properties)
	{
		// An invalid build host means a local build, so nothing is mapped.
		if (!RemoteHostSettings.IsValid(_settings.BuildHost))
			return;

		// For the Linux subsystem transport, only the path style changes and no directory entries
		// are added.
		if (_settings.BuildHost.Transport == TransportType.LinuxSubsystem)
			generated.PathStyle = GDBPathStyle.Win10LXSS;
		else
		{
			AddTransferMapping(hostSettings, variables, _settings.MainSourceTransferCommand, _settings.MountInfo, generated, VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.TransferCommand);

			var sync = GetSynchronizedDirectories(properties);

			// The main transfer mapping goes in at index 0, and the synchronized directories are
			// appended after it. Entries missing either a local or a remote directory are skipped.
			if (generated?.Directories != null && sync != null)
			{
				foreach (var d in sync)
					if (d.TransferAction?.LocalDirectory != null)
						if (d.TransferAction?.RemoteDirectory != null)
							generated.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry()
							{
								LocalDir = d.TransferAction.LocalDirectory,
								RemoteDir = d.TransferAction.RemoteDirectory,
								Source = VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.TransferCommand
							});
			}
		}
	}

	public void Sync(TestFrameworkInfo testFramework, SourceDirMapping mapping)
	{
		// Adds the test-framework mapping only when the framework has an ID, a subdirectory is
		// set, a main transfer command exists and no mount is used. For example, remote
		// "/home/u/proj" with subdirectory "tests" maps "/home/u/proj/tests" to TestFrameworksRoot
		// + "/" + ID. The mapping is inserted at index 0.
		if (testFramework != null && testFramework.Definition.ID != null && _project.CommonSettings?.TestFrameworkSubdirectory != null && _settings.MainSourceTransferCommand != null && _settings.MountInfo == null)
			mapping.Directories.Insert(0, new VisualGDBProjectHelpers.SourceDirMappingEntry()
			{
				RemoteDir = _settings.MainSourceTransferCommand.RemoteDirectory + "/" + _project.CommonSettings.TestFrameworkSubdirectory,
				LocalDir = HostHelpers.TestFrameworksRoot + "/" + testFramework.Definition.ID,
				Source = VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.TransferCommand
			});
	}

	/// <summary>
	/// Builds at most one mapping entry, and mount info takes precedence over the transfer command.
	/// The entry is inserted at the front only if no existing entry has exactly the same LocalDir
	/// string.
	/// </summary>
	public static void AddTransferMapping(RemoteHostSettings hostSettings, VariableManager variables, SourceTransferAction SourceTransferCommand, VisualGDBProjectHelpers.MountedDirectoryEntry MountInfo, VisualGDBProjectHelpers.SourceDirMapping generated, VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource source)
	{
		SourceDirMappingEntry entry = null;
		if (MountInfo != null)
		{
			// An empty local directory falls back to the unexpanded "$(ProjectDir)" macro;
			// otherwise trailing slashes of both kinds are trimmed.
			string local = MountInfo.LocalDirectory;
			if (string.IsNullOrEmpty(local))
				local = "$(ProjectDir)";
			else
				local = local.TrimEnd(new[] { '/', '\\' });

			// A mount without a remote directory yields no entry.
			if (MountInfo.RemoteDirectory != null)
			{
				var remote = MountInfo.RemoteDirectory.TrimEnd('/');
				// For shared Windows directories, the path mapper may rewrite the remote path
				// using the expanded local path. Its return value is not checked, so remote keeps
				// whatever the mapper leaves in it.
				if (MountInfo.Mode == MountMode.SharedWindowsDirectory)
					HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureWindowsMapping(hostSettings, variables.ExpandVariables(local), ref remote, false, null);
				entry = new SourceDirMappingEntry() { LocalDir = local, RemoteDir = remote, Source = source };
			}
		}
		else if (SourceTransferCommand != null)
		{
			// If TrimEnd throws, for example on a null local or remote directory, entry stays null
			// and no mapping is added.
			try
			{
				var local = SourceTransferCommand.LocalDirectory.TrimEnd(new[] { '/', '\\' });
				entry = new SourceDirMappingEntry() { LocalDir = local, RemoteDir = SourceTransferCommand.RemoteDirectory.TrimEnd('/'), Source = source };
			}
			catch { }
		}
		if (entry != null)
			if (generated?.Directories != null)
				if (CollectionUtilities.IndexOfList(generated.Directories, (SourceDirMappingEntry x) => x?.LocalDir == entry.LocalDir) == -1)
					generated.Directories.Insert(0, entry);
	}

	/// <summary>
	/// Reconciles the stored mount paths with what the path mapper finds on the host and returns
	/// the expanded local directory. In Unix mode the local side is updated from the remote; in
	/// Windows mode the remote is updated from the local. Other modes return the expanded local
	/// path unchanged.
	/// </summary>
	static string ResolveLocalDirectoryMismatches(ProjectInfo2 project, MountedDirectoryEntry dir, VariableManager variables, ref bool settingsWereUpdated, RemoteHostSettings targetHost, bool makeCaseInsensitiveComparisons)
	{
		var localDir = (dir.LocalDirectory ?? "").TrimEnd('/', '\\'); //Avoid false mismatches
		localDir = variables.ExpandVariables(localDir);

		// A null target host falls back to the mount's own RemoteHost, and if both are null the
		// method throws.
		if (targetHost == null)
		{
			var hostSettings = dir.RemoteHost;
			if (hostSettings == null)
				throw new Exception("Remote host is unknown");
			targetHost = hostSettings;
		}
		
		// Suppressing warnings also passes a null log handler, so the mapper logs nothing either.
		OutputLineHandler2 logHandler = new OutputLineHandler2(project.WriteLine);
		if (dir.SuppressPathChangeWarnings)
			logHandler = null;

		// If the mapper fails, the settings are left untouched. The comparison ignores case, so
		// "Z:\Src" and "z:\src" count as unchanged.
		if (dir.Mode == MountMode.SharedUnixDirectory)
		{
			var updated = dir.LocalDirectory;
			if (!project.connectionFactory.PathMapper.EnsureUnixMapping(targetHost, dir.RemoteDirectory, ref updated, makeCaseInsensitiveComparisons, logHandler))
			{
				if (!dir.SuppressPathChangeWarnings)
					project.WriteLine($"Cannot find a network drive corresponding to {dir.RemoteDirectory} on {targetHost.HostName}. Open VisualKernel Project Properties to fix it.", OutputLineType.Warning);
				//Don't change the default settings unless we're sure that auto-detection is avaialble.
			}
			else if (StringComparer.InvariantCultureIgnoreCase.Compare(updated, dir.LocalDirectory) != 0)
			{
				if(!dir.SuppressPathChangeWarnings)
					project.WriteLine($"The mounted path for {dir.RemoteDirectory} on {targetHost.HostName} has changed from {dir.LocalDirectory} to {updated}. Open VisualKernel Project Properties to verify the settings.", OutputLineType.Warning);
				dir.LocalDirectory = updated;
				localDir = variables.ExpandVariables(updated);
				settingsWereUpdated = true;
			}
		}
		else if (dir.Mode == MountMode.SharedWindowsDirectory)
		{
			var updated = dir.RemoteDirectory;
			// An empty local path falls back to the folder of the saved project file.
			if (string.IsNullOrEmpty(localDir))
				localDir = Path.GetDirectoryName(project.ProjectSettings2.SavedFileName);
			if (!project.connectionFactory.PathMapper.EnsureWindowsMapping(targetHost, localDir, ref updated, makeCaseInsensitiveComparisons, logHandler))
			{
				if (!dir.SuppressPathChangeWarnings)
					project.WriteLine($"Cannot find mount point on {targetHost.HostName} corresponding to {dir.RemoteDirectory}. Open VisualKernel Project Properties to fix it.", OutputLineType.Warning);
				//Don't change the default settings unless we're sure that auto-detection is avaialble.
			}
			else if (string.Compare(updated, dir.RemoteDirectory, true) != 0)
			{
				if (!dir.SuppressPathChangeWarnings)
					project.WriteLine($"The mounted path on {targetHost.HostName} for {localDir} has changed from {dir.RemoteDirectory} to {updated}. Open VisualKernel Project Properties to verify the settings.", OutputLineType.Warning);
				dir.RemoteDirectory = updated;
				settingsWereUpdated = true;
			}
		}
		return localDir;
	}

	/// <summary>
	/// Picks the local source directory in this order: local-build directory for an invalid host,
	/// then the mount (with an empty value giving "$(ProjectDir)"), then the transfer command's
	/// local directory, then the local-build directory for the Linux subsystem transport, and
	/// otherwise null.
	/// </summary>
	public string ProjectName
	{
		get
		{
			if (!RemoteHostSettings.IsValid(_settings.BuildHost))
				return _settings.MainSourceDirectoryForLocalBuilds;
			if (_settings.MountInfo != null)
			{
				if (string.IsNullOrEmpty(_settings.MountInfo.LocalDirectory))
					return "$(ProjectDir)";
				return _settings.MountInfo.LocalDirectory;
			}
			if (_settings.MainSourceTransferCommand != null)
				return _settings.MainSourceTransferCommand.LocalDirectory;
			if (_settings.BuildHost.Transport == TransportType.LinuxSubsystem)
				return _settings.MainSourceDirectoryForLocalBuilds;
			return null;
		}
	}

	/// <summary>
	/// Picks the remote side in this order: "$(ProjectDir)" for an invalid host, then
	/// DirectAccessDirectory, then the Linux-subsystem macro, then the mount's remote path, then
	/// the transfer command's remote path, and otherwise null. The Linux-subsystem check comes
	/// before the mount here but after it in ProjectName.
	/// </summary>
	public string ProjectPath
	{
		get
		{
			if (!RemoteHostSettings.IsValid(_settings.BuildHost))
				return "$(ProjectDir)";
			else if (!string.IsNullOrEmpty(_settings.DirectAccessDirectory))
				return _settings.DirectAccessDirectory;
			else if (this._settings.BuildHost.Transport == TransportType.LinuxSubsystem)
				return "$(LocalSourceDirLxssStyle)";
			else if (_settings.MountInfo != null)
				return _settings.MountInfo.RemoteDirectory;
			else if (_settings.MainSourceTransferCommand != null)
				return _settings.MainSourceTransferCommand.RemoteDirectory;
			return null;
		}
	}

	public void Apply(IDataSink sink)
	{
		SubsystemRegistrar.RegisterPathMapping(sink);
		sink.Add(new VisualGDB.Common_GUI.WPF.Property_pages.Project.LinuxProjectPropertyPage.Stub());
		// The synchronized folders page uses the same Admin gate as GetSynchronizedDirectories.
		if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			sink.Add(new VisualGDB.Common_GUI.WPF.Property_pages.SynchronizedFoldersPage.Stub());
	}

	/// <summary>
	/// When Cache is not its default value, only the specs for "c++" or "c" are parsed, and no flag
	/// fixes or dialogs run. Otherwise the probe result drives the flag removal, the gdbserver
	/// offer, the environment review and the clock-skew prompt, in that order.
	/// </summary>
	public static CompilerProbe.ToolchainTestResult ValidateCompilerFlags(ToolchainContext context)
	{
		var c = new CompilerProbe(context.LeftPackages, context.RightPackages, context.Location, context.ManagedToolchain, context.ToolFlags, context.ProjectName, context.ProjectPath, context.TestablePackages, context.Options, context.IsReadOnly);
		CompilerProbe.ToolchainTestResult bspOptions;
		if (context.Cache != default(UpdateChannel))
			return new CompilerProbe.ToolchainTestResult { Specs = c.ParseSpecs(context.Cache == UpdateChannel.CPlusPlus ? "c++" : "c") };

		// Repeats RunToolchainChecks while CompilerProbe.IsOkay asks for it, so the steps below
		// act on the final probe result.
		bspOptions = ProbeBase.RepeatWhile<CompilerProbe.ToolchainTestResult>(new IOperationCallback<CompilerProbe.ToolchainTestResult>(c.RunToolchainChecks), CompilerProbe.IsOkay);
		if (bspOptions.LogLines.Count > 0)
		{
			MessageDialogs.ShowWarning("Your compiler reported incompatibility with the following flags:\r\n{0}\r\nVisualGDB has automatically disabled them for this project.", new object[] { string.Join("\r\n", bspOptions.LogLines.ToArray()) });
			// Only "-gc-sections" and the two linker-group entries change settings; other reported
			// flags are only shown. The Replace removes just the "-Wl,-gc-sections" substring and
			// leaves surrounding spaces.
			foreach (var f in bspOptions.LogLines)
				if (f == "-gc-sections")
					context.ToolFlags.LDFLAGS = context.ToolFlags.LDFLAGS.Replace("-Wl,-gc-sections", "");
				else if (f == "--start-group" || f == "--end-group")
					context.ToolFlags.EnableLinkerGroups = false;
		}

		// The gdbserver offer needs a deployment host; with RightPackages null it is skipped even
		// when IsRemoteReady is false.
		if (context.RightPackages != null)
			if (!bspOptions.IsRemoteReady && HostHelpers.AppServices.AppSettings.Common.Debug.WarnAboutMissingGDBServer)
				if (MessageDialogs.AskWarning("The machine selected for deployment does not have gdbserver installed. You will be able to build the project, however debugging won't work. Do you want to try installing it?", new object[0]))
				{
					var mgr = new PackageInstaller(context.RightPackages.RemoteSettings, HostHelpers.AppServices.HostConnectionFactory);
					mgr.InstallPackagesInteractive(new LinuxPackage[] { LinuxPackages.GdbServer }, null);
				}

		// Local mismatches are reviewed on LeftPackages and remote ones on RightPackages.
		// Cancelling either dialog throws, so the clock-skew check does not run.
		ReviewEnvironmentMismatches(context.LeftPackages, bspOptions.LocalMismatches);
		ReviewEnvironmentMismatches(context.RightPackages, bspOptions.RemoteMismatches);
		CheckClockSkew(context.LeftPackages, bspOptions.ClockOffset);
		return bspOptions;
	}

	/// <summary>
	/// The probe's offset is added to the stored delta. For example, stored 30 and adjust 7200 give
	/// 7230, shown as "2 hours ahead" along with "(the currently configured offset is 30 seconds)".
	/// The new delta is saved only if the user answers yes, and zero adjust does nothing.
	/// </summary>
	public static void CheckClockSkew(TargetController linuxEngine, int adjust)
	{
		if (adjust != 0)
		{
			var existing = HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.GetSettings(linuxEngine.RemoteSettings.HostName);
			var newDelta = adjust + existing.TimestampDelta;
			string type = newDelta > 0 ? "ahead" : "behind";
			string msg = "The clock on " + linuxEngine.RemoteSettings.HostName + " is " + FormatSecondCount(newDelta) + " " + type + " this computer's clock";

			if (existing.TimestampDelta != 0)
				msg += " (the currently configured offset is " + FormatSecondCount(Math.Abs(existing.TimestampDelta)) + ")";

			msg += ".\nThis might affect dependency checking and file synchronization.\nWould you like VisualKernel to remember this and adjust the timestamps when synchronizing files with " + linuxEngine.RemoteSettings.HostName + "?";

			if (MessageDialogs.AskYesNo(msg, new object[0]))
			{
				existing.TimestampDelta = newDelta;
				HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.SetSettings(linuxEngine.RemoteSettings.HostName, existing);
				HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.Save();
			}
		}
	}

	/// <summary>
	/// The thresholds are strict and the sign is dropped. For example, 7201 gives "2 hours", 7200
	/// gives "120 minutes", 601 gives "10 minutes" and 600 gives "600 seconds"; division truncates.
	/// </summary>
	private static string FormatSecondCount(int count)
	{
		var seconds = Math.Abs(count);
		if (seconds > 2 * 3600)
			return $"{seconds / 3600} hours";
		if (seconds > 10 * 60)
			return $"{seconds / 60} minutes";
		return $"{seconds} seconds";
	}

	/// <summary>
	/// Does nothing for an empty list or a null controller. Any dialog result other than true
	/// cancels the whole validation. Ignored variables are appended to the global
	/// semicolon-separated list, and approved changes are merged into the host's stored
	/// environment, with both saved.
	/// </summary>
	public static void ReviewEnvironmentMismatches(TargetController linuxEngine, EnvironmentChecker.VariableMismatchRecord[] variableMismatches)
	{
		if (variableMismatches != null && variableMismatches.Length > 0 && linuxEngine != null)
		{
			var dlg = new VisualGDB.Common_GUI.WPF.EnvironmentFixWindow(variableMismatches, linuxEngine.RemoteSettings.HostName);
			if (HostHelpers.ShowWindowDialog(dlg) != true)
				throw new OperationCanceledException();

			var ignore = dlg.IgnoredVariables;
			if (!string.IsNullOrEmpty(ignore))
			{
				HostHelpers.AppServices.AppSettings.Common.SSH.IgnoredMismatchingEnvironmentVariables = string.Join(";", HostHelpers.AppServices.AppSettings.Common.SSH.IgnoredMismatchingEnvironmentVariables, ignore);
				HostHelpers.AppServices.AppSettings.Save();
			}

			var settings = HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.GetSettings(linuxEngine.RemoteSettings.HostName);
			settings.Environment = ModifiedEnvirionment.Merge(settings.Environment, dlg.ApprovedChanges, false);
			HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.SetSettings(linuxEngine.RemoteSettings.HostName, settings);
			HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.Save();
		}
	}

	/// <summary>
	/// Registers a single Linux build target on the context's default remote host. With no current
	/// toolchain, the default ToolchainKey seeds the settings.
	/// </summary>
	public void Build(ProjectContext4 ctx, ProjectContext3.IToolchainRegistrar registrar, ManagedToolchain currentToolchain)
	{
		var sourceConfiguration = currentToolchain?.Key ?? default(ToolchainKey);
		registrar.Register(new BuildTarget(ToolchainType.Linux, ctx.DefaultRemoteHost), DefaultSettings.FromKey(sourceConfiguration));
	}

	/// <summary>
	/// Returns new resolver instances on every call.
	/// </summary>
	public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 ctx)
	{
		return new ISettingsResolver[] { new LinuxToolDescriptor(), new WindowsConfigurationFactory() };
	}

	/// <summary>
	/// Returns new gdbserver, QMake and CMake resolvers on every call.
	/// </summary>
	public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 ctx)
	{
		return new IProjectTargetResolver[] { new MakeProject.InstallGdbServerAction(), new ProjectFileContext.QMakeProjectFactory(), new CMakeProjectBuilder.CMakeProjectFactory() };
	}

	public bool IsConnected => _settings.AllowChangingHostForMainCommands;

	/// <summary>
	/// Wraps the context and settings in a new ProjectContextImpl; the cached metadata is not used.
	/// </summary>
	public IBuildContext2 Query(ProjectContext4 mainSettings, object cached)
	{
		return new ProjectContextImpl(mainSettings, _settings);
	}
}
