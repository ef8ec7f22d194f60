/*
 * Builds JalsaVio profiles (compiler flag chunks plus per-file settings) for C++ projects in the
 * IDE, and provides settings accessors that edit include directories and apply suggested fixes.
 * BuildProfileForSupportedCppProject picks one of three paths by configuration type. Android-style
 * non-makefile configurations go through the Android providers. Other non-makefile configurations
 * read a settings file named by a macro, and makefile configurations read one named by the main
 * executable; both of these end in applyVisualGDBJalsaVioConfiguration. The settings file path
 * carried in ProviderSpecificTag is read back by CanAccessJalsaVioSettings, AccessJalsaVioSettings
 * and OnMultiFileSearchOperationStarting, while ProjectSettingsAccessor builds its
 * ProjectContextInfo lazily and owns it until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio.CppEngine;
using EnvDTE;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using VisualGDB.Backend.Subsystems;
using Dravidor;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel.Subsystems;
using BSPEngine;
using Microsoft.VisualStudio.ProjectSystem;

public partial class CppProjectArgumentExtractor : IProjectArgumentExtractor
{
	/// <summary>
	/// Host that supplies the kernel add-in used to wrap DTE projects; assigned once by the
	/// constructor.
	/// </summary>
	VisualKernelHost _Owner;

	internal CppProjectArgumentExtractor(VisualKernelHost owner)
	{
		_Owner = owner;
	}

	/// <summary>
	/// Returns null when no profile should be built (disabled, unsupported settings file, no
	/// settings macro). Throws when the add-in can't be created, the object isn't a DTE Project, or
	/// a named settings file is missing. configName is a persisted configuration key name.
	/// </summary>
	public JalsaVioProfile BuildProfileForSupportedCppProject(object projectObject, string configName, ICppLanguageService loader)
	{
		if(projectObject is Project)
		{
			Project p = projectObject as Project;
			// The add-in is needed to wrap the project, so a null result is fatal rather than a
			// plain "no profile" null.
			var addIn = _Owner.EnsureKernel(false);
			if(addIn == null)
				throw new Exception("Failed to create add-in instance");

			var pi = addIn.WrapProject(p, true);
			var vcp = pi.GetVcProject();
			var cfg = pi.GetConfigOptions(ConfigurationKey.ParseFromPersistedName(configName), true);
			var config = cfg.Settings;

			// Every configuration that isn't a makefile configuration is handled here; makefile
			// configurations fall through to the .vkrnlsettings check below.
			if(!(config is IMakeConfiguration) || !config.IsMakefileConfiguration)
			{
				JalsaVioProfile result = null;
				string platformName = config.NameIncludingPlatform;
				// Android is recognised two ways: a platform name ending in "|Android" (e.g.
				// "Debug|Android") selects the VS Android provider, while an ApplicationType macro
				// of "Android" on another platform selects the MS Android provider.
				bool android = platformName != null && platformName.EndsWith("|Android");
				bool androidApplicationType = config.ExpandMacros("$(ApplicationType)") == "Android";
				if (android || androidApplicationType)
				{
					if (!ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault)
						return null;

					result = android ? VSAndroidJalsaVioProvider.BuildJalsaVioProfile(vcp, config) : MSAndroidJalsaVioProvider.BuildJalsaVioProfile(vcp, config);
					if (result == null)
						return null;

					// The settings file is optional here. Any exception while reading it is
					// swallowed so the provider-built profile is still returned, but an explicit
					// null return inside the block still drops the profile.
					try
					{
						var vgdbSettingsFile = LaunchSettings.GetSettingsFileInfo(ProjectSettingsLocator.GetLaunchSettings(p, false, null));
						if (vgdbSettingsFile.SettingsFileExists)
						{
							result.ProviderSpecificTag = vgdbSettingsFile.SettingsFile;
							var projectSettings = ProjectSettingsLoader.GetFileContents(vgdbSettingsFile);
							using (var macroProvider = new ProjectContextInfo(projectSettings, null, null, false, null, ContextFlags.None, null))
								macroProvider.UpdateJalsaVioProfileMacros(result);
							// The file's own setting wins; Unknown defers to the global default,
							// the same rule applyVisualGDBJalsaVioConfiguration uses.
							TriState platformDefinesMode = projectSettings.JalsaVio.Enabled;
							if (platformDefinesMode == TriState.False || (platformDefinesMode == TriState.Unknown && !ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault))
								return null;

							// Adds the settings file name, without directory, to the profile's
							// dependency list; a null list stays null rather than being created.
							if (result.DependenciesRelativeToProject != null)
							{
								Array.Resize(ref result.DependenciesRelativeToProject, result.DependenciesRelativeToProject.Length + 1);
								result.DependenciesRelativeToProject[result.DependenciesRelativeToProject.Length - 1] = Path.GetFileName(vgdbSettingsFile.SettingsFile);
							}
						}
						else if (!ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault)
							return null;
					}
					catch
					{
					}

					// Only the marker define is wrapped around the existing flags here; no extra
					// CFLAGS/CXXFLAGS are read from the settings file on this path.
					var newFlags= new string[] { "-D__DRAVIDOR_JALSAVIO__" };
					result.DefaultCFLAGS = new CompilerFlagChunkForJalsaVio(newFlags, result.DefaultCFLAGS);
					result.DefaultCXXFLAGS = new CompilerFlagChunkForJalsaVio(newFlags, result.DefaultCXXFLAGS);
					return result;
				}

				var settingsFile = config.ExpandMacros("$(VisualGDBSettingsFile)");
				if (string.IsNullOrEmpty(settingsFile))
					return null;
				// A relative macro value is resolved against the project file's directory, e.g.
				// "x.set" for a project in proj\dir becomes proj\dir\x.set.
				if (!Path.IsPathRooted(settingsFile))
					settingsFile = Path.Combine(Path.GetDirectoryName(p.FullName), settingsFile);

				// Passing true requests the debug agent settings path, which also lets the helper
				// keep a disabled profile under its version check.
				return applyVisualGDBJalsaVioConfiguration(pi, cfg, settingsFile, p, loader, true);
			}

			// For makefile configurations the main executable field names the settings file,
			// possibly with macros; only values ending in .vkrnlsettings (any case) are handled,
			// and they are expanded after the suffix test.
			var settingsFileMacro = (config as IMakeConfiguration).MainExecutable;
			if (!settingsFileMacro.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
				return null;
			var vgdbSettingsPath = config.ExpandMacros(settingsFileMacro);

			return applyVisualGDBJalsaVioConfiguration(pi, cfg, vgdbSettingsPath, p, loader);
		}

		throw new ArgumentException("Unexpected project object type");
	}

	/// <summary>
	/// Throws if the settings file is missing. Enablement comes from the file's TriState, with
	/// Unknown falling back to the global default. The profile is built through ProjectContextInfo,
	/// and the marker define plus the file's extra flags are added to the defaults and to per-file
	/// overrides. Platform fixes and macro updates are then applied.
	/// </summary>
	private JalsaVioProfile applyVisualGDBJalsaVioConfiguration(ProjectHandle projectHandle, IProjectConfigurationView configuration, string vgdbSettingsPath, Project project, ICppLanguageService loader, bool requireDebugAgentSettingsPath = false)
	{
		if (!File.Exists(vgdbSettingsPath))
			throw new Exception("Cannot find " + vgdbSettingsPath);
		var vgdbProps = ProjectSettingsLoader.GetFileContents(new ProjectSettingsFileInfo(vgdbSettingsPath, project.FullName));
		bool isEnabled;
		switch (vgdbProps.JalsaVio.Enabled)
		{
			case TriState.False:
				isEnabled = false;
				break;
			case TriState.True:
				isEnabled = true;
				break;
			default:
				isEnabled = ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault;
				break;
		}

		if (!isEnabled)
		{
			// Before VS2015 a custom MSBuild platform cannot use native IntelliSense, so when the
			// caller requires the debug agent settings path the Clang profile is still built even
			// though JalsaVio is disabled.
			if (requireDebugAgentSettingsPath && ServiceLocator.Instance.GetVisualStudioMajorVersion() < 14)
				loader.ReportLogLine(false, "Native VS IntelliSense only supports custom MSBuild platforms starting from VS2015. Using Clang IntelliSense for " + project.Name + " instead.");
			else
				return null;
		}

		using (var macroProvider = new ProjectContextInfo(vgdbProps, null, LaunchConfigFactory.CreatePropertyEditingInfo(projectHandle, false), false, null, ContextFlags.None, null))
		{
			var profile = macroProvider.BuildJalsaVioProfile(configuration, loader, requireDebugAgentSettingsPath);
			if (profile == null)
				return null;

			// Empty or missing JalsaVio flags split into a single empty string, so the flag list
			// always contains at least the marker define plus one entry.
			var newFlags = new string[] { "-D__DRAVIDOR_JALSAVIO__" }.Concat((vgdbProps.JalsaVio.CFLAGS ?? "").Split(' ')).ToArray();
			var newFlagsCXX = new string[] { "-D__DRAVIDOR_JALSAVIO__" }.Concat((vgdbProps.JalsaVio.CXXFLAGS ?? "").Split(' ')).ToArray();

			profile.DefaultCFLAGS = new CompilerFlagChunkForJalsaVio(newFlags, profile.DefaultCFLAGS);
			profile.DefaultCXXFLAGS = new CompilerFlagChunkForJalsaVio(newFlagsCXX, profile.DefaultCXXFLAGS);

			// Files with an argument override get the extra flags appended to that override; files
			// without one are left unchanged.
			if (profile.PerFileConfigurations != null)
			{
				var msvcDefaults = new CompilerFlagChunkForJalsaVio(newFlags);
				var msvcDefaultsCxx = new CompilerFlagChunkForJalsaVio(newFlagsCXX);

				foreach (var fc in profile.PerFileConfigurations)
				{
					if (fc.CompilerArgumentsOverride != null)
					{
						//We need different flags for pure C files and for C++ files
						bool isNormalCXXFile = fc.FilePathRelativeToProject?.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase) == false;
						fc.CompilerArgumentsOverride = fc.CompilerArgumentsOverride.Concat(isNormalCXXFile ? msvcDefaultsCxx : msvcDefaults);
					}
				}
			}

			// Runs on the finished profile, after all flag changes, while macroProvider is still
			// alive; it is disposed when the using block ends.
			macroProvider.ApplyPlatformFixes(profile, loader);
			macroProvider.UpdateJalsaVioProfileMacros(profile);
			return profile;
		}
	}

	public bool CanAccessJalsaVioSettings(JalsaVioProfile profile)
	{
		// ProviderSpecificTag holds the settings file path when one was found; it must be set and
		// still exist on disk.
		return !string.IsNullOrEmpty(profile.ProviderSpecificTag) && File.Exists(profile.ProviderSpecificTag);
	}

	public IProjectSettingsAccessor AccessJalsaVioSettings(JalsaVioProfile profile, object projectObject)
	{
		if (!CanAccessJalsaVioSettings(profile))
			return null;
		return new ProjectSettingsAccessor(new ProjectSettingsFileInfo(profile.ProviderSpecificTag, profile.ProjectPath), projectObject);
	}

	/// <summary>
	/// Does nothing if the profile has no settings file, the build settings are not kernel-module
	/// settings, or a custom kernel project reference is set. Otherwise it may prompt the user and
	/// refresh kernel release projects. isHandled is set only when a refresh is requested or the
	/// user says yes.
	/// </summary>
	public void OnMultiFileSearchOperationStarting(object requestProcessor, JalsaVioProfile profile, IMultiProjectInformationProvider multiProjectInformationProvider, bool userApproval, ref bool isHandled)
	{
		if (profile.ProviderSpecificTag == null)
			return;

		KernelDTEProjectInfo projInfo = null;
		VisualGDBProjectSettings2 projectSettings;
		// A project hierarchy backed by KernelDTEProjectInfo supplies live settings that aren't
		// saved here; otherwise settings are read from the file and saved after a prompt.
		if (((requestProcessor as ProjectHierarchy)?.ItemInfo) is KernelDTEProjectInfo pi)
		{
			if (multiProjectInformationProvider.HasKernelReleaseProjects)
				return;
			projectSettings = pi.GetSettingsObject();
			projInfo = pi;
		}
		else
			projectSettings = ProjectSettingsLoader.GetFileContents(new ProjectSettingsFileInfo(profile.ProviderSpecificTag, profile.ProjectPath));

		if (!(projectSettings.Build is LinuxKernelModuleBuildSubsystemSettings bs))
			return;

		if (!string.IsNullOrEmpty(bs.CustomKernelProjectReference))
			return;

		// With userApproval set and mode Ask, neither branch runs and nothing changes.
		if (bs.IntelliSenseMode == KernelIntelliSenseMode.Ask && !userApproval)
		{
			// The answer is stored as Enabled or Disabled, so the mode is no longer Ask for these
			// settings.
			if (ErrorReporter2.AskYesNo("Do you want to search for definitions/references in Linux Kernel sources?"))
			{
				(projectSettings.Build as LinuxKernelModuleBuildSubsystemSettings).IntelliSenseMode = KernelIntelliSenseMode.Enabled;
				isHandled = true;
				projInfo?.RefreshKernelReleaseProjects(bs.KernelVersion);
			}
			else
				(projectSettings.Build as LinuxKernelModuleBuildSubsystemSettings).IntelliSenseMode = KernelIntelliSenseMode.Disabled;
			if (projInfo == null)
				projectSettings.TrySave();
		}
		else if (bs.IntelliSenseMode == KernelIntelliSenseMode.Enabled && projInfo != null)
		{
			projInfo.RefreshKernelReleaseProjects(bs.KernelVersion);
			isHandled = true;
		}
	}

	private partial class ProjectSettingsAccessor : IProjectSettingsAccessor, IDisposable, IBuildSettingsAccesor
	{
		/// <summary>
		/// Created on first use by _ensureInitialized and released by Dispose; a call after Dispose
		/// creates it again.
		/// </summary>
		ProjectContextInfo mps;
		readonly ProjectSettingsFileInfo psfi;
		readonly object projectObject;
		/// <summary>
		/// The project's own accessor, if its C++ project object implements one;
		/// BuildSettingsAccessor prefers it over this instance, and it may be null.
		/// </summary>
		IBuildSettingsAccesor _customAccessor;
		/// <summary>
		/// Set before loading, so a failed load is not retried and _symbolFixDatabase stays null.
		/// </summary>
		bool _symbolFixDatabaseLoaded;
		FrameworkFixer.FixDatabase _symbolFixDatabase;

		public ProjectSettingsAccessor(ProjectSettingsFileInfo psfi, object projectObject)
		{
			this.psfi = psfi;
			this.projectObject = projectObject;
		}

		void _ensureInitialized()
		{
			if(mps == null)
			{
				var settings = ProjectSettingsLoader.GetFileContents(psfi);
				mps = new ProjectContextInfo(settings, null, projectObject as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.None, null);
				var info = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath);
				_customAccessor = info?.GetCppProject() as IBuildSettingsAccesor;
			}
		}

		public IBuildSettingsAccesor BuildSettingsAccessor
		{
			get { _ensureInitialized(); return _customAccessor ?? this; }
		}

		public void Dispose()
		{
			mps?.Dispose();
			mps = null;
		}

		public AutoDiscoveredDirectory MapDirectoryPath(string location)
		{
			_ensureInitialized();
			return mps.MapDirectoryPath(location);
		}

		/// <summary>
		/// A standalone makefile project is offered only the build-and-IntelliSense context; other
		/// projects also get IntelliSense-only.
		/// </summary>
		public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string location)
		{
			_ensureInitialized();
			if(mps?.IsUsingStandaloneMakefile() == true)
			{
				return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense() };
			}
			return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense(), new DiscoveredHeaderDirectoryAddContext.IntelliSense() };
		}

		public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> locations, DiscoveredHeaderDirectoryAddContext addContext)
		{
			_ensureInitialized();

			ProjectHandle crp = null;
			// Only the IntelliSense-only context writes include directories, against the active
			// configuration, then commits the pending changes.
			if(addContext is DiscoveredHeaderDirectoryAddContext.IntelliSense)
			{
				crp = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath);
				mps.AddIncludeDirectories(locations, crp.GetConfigOptions(crp.GetActiveConfigurationName(), true), addContext is DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense);
				mps.FinishPendingChanges(crp, null);
			}
			ServiceLocator.Instance.GetAddIn().ReportProjectFilesChanged(crp.GetProjectName());
		}

		/// <summary>
		/// Prefers include paths from the active configuration. If there are none, it falls back to
		/// the makefile configuration's semicolon-separated IncludePaths, e.g. "a;b" becomes
		/// {"a","b"}; the final flag passed differs between the two paths. Any exception is logged
		/// and yields null.
		/// </summary>
		public IRemoteFileLocator TryCreateRemoteFileLocator()
		{
			try
			{
				_ensureInitialized();
				var pi = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath) ?? throw new Exception("Could not find the project for " + psfi.ProjectFilePath);
				var cfg = pi.GetConfigOptions(pi.GetActiveConfigurationName(), true) ?? throw new Exception("Could not find active configuration for " + psfi.ProjectFilePath);
				string[] includePaths = cfg.GetIncludePaths();
				if (includePaths == null || includePaths.Length == 0)
				{
					IMakeConfiguration config = cfg.Settings as IMakeConfiguration;
					if (config == null || config.IncludePaths == null)
					{
						return null;
					}

					var discoveredDirectories = mps.GetRemoteIncludeDirectories(config.IncludePaths.Split(new char[1]
					{
						';'
					}), out var commandInfo, true);

					if (discoveredDirectories == null || commandInfo == null)
					{
						return null;
					}

					return new MissingHeaderLocator(commandInfo, discoveredDirectories, mps);
				}
				else
				{
					var discoveredDirectories = mps.GetRemoteIncludeDirectories(includePaths, out var commandInfo, false);
					if (discoveredDirectories == null || commandInfo == null)
					{
						return null;
					}
					return new MissingHeaderLocator(commandInfo, discoveredDirectories, mps);
				}
			}
			catch (Exception E)
			{
				Diagnostics2.Log.ReportException(E, "failed to create the remote file locator");
				return null;
			}
		}

		private void _loadSymbolFixDatabaseIfNeeded()
		{
			_ensureInitialized();
			if (_symbolFixDatabaseLoaded)
				return;
			_symbolFixDatabaseLoaded = true;
			try
			{
				var bspContext = mps?.GetBackendAs<EmbeddedProjectSubsystem>();
				_symbolFixDatabase = FrameworkFixer.FixDatabase.LoadFor(bspContext, mps);
			}
			catch (Exception E)
			{
				Diagnostics2.Log.ReportException(E, "failed to load automatic fix database");
			}
		}

		/// <summary>
		/// Walks the list backwards so that RemoveAt never shifts entries not yet visited, e.g.
		/// [a,b,c] with b known leaves [a,c]. Recognised directories are removed from the caller's
		/// list, leaving only unresolved ones. The FixKey set merges directories that map to the
		/// same fix.
		/// </summary>
		public SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(List<string> detectedMissingDirs)
		{
			if (detectedMissingDirs.IsNullOrEmpty())
				return null;
			_loadSymbolFixDatabaseIfNeeded();
			if (_symbolFixDatabase == null)
				return null;

			HashSet<FrameworkFixer.FixKey> fixes = new HashSet<FrameworkFixer.FixKey>();
			for (int i = detectedMissingDirs.Count - 1; i >= 0; i--)
				if (_symbolFixDatabase.IncludeDirectoriesByName.TryGetValue(Path.GetFullPath(detectedMissingDirs[i]), out var newFix))
				{
					fixes.Add(new FrameworkFixer.FixKey(newFix));
					detectedMissingDirs.RemoveAt(i);
				}
			if (fixes.Count == 0)
				return null;

			return _symbolFixDatabase.CreateFixActions(fixes)?.ArraySelect(f => new FixConfigurationChange(f));
		}

		public void ApplyConfigurationChanges(IEnumerable<SuggestedConfigurationChange> changes)
		{
			// Taking First() on each pass, instead of a foreach, keeps the loop valid when Apply,
			// which receives the pending set, changes it; the loop ends once the set is empty.
			var pendingFixActions = changes.OfType<FixConfigurationChange>().Select(f => f.Fix).Cast<FixableBuildErrors.FixAction>().ToHashSet(null);
			var pi = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath) ?? throw new Exception("Could not find the project object");
			while(pendingFixActions.Count > 0)
			{
				var fixAction = pendingFixActions.First();
				fixAction.Apply(mps, pi, pendingFixActions);
				pendingFixActions.Remove(fixAction);
			}
		}

		partial class FixConfigurationChange : SuggestedConfigurationChange
		{
			public readonly FrameworkFixer.FrameworkFix Fix;

			/// <summary>
			/// Two changes match when their fixes share the same key, regardless of instance.
			/// </summary>
			public override bool IsMatch(SuggestedConfigurationChange other)
			{
				return other is FixConfigurationChange o && o.Fix.Key.Equals(Fix.Key);
			}
		}

		/// <summary>
		/// Collects one include suggestion for each known header that provides the symbol; the
		/// break stops after the first match per header. It also adds a custom action for each
		/// configuration file entry providing the symbol.
		/// </summary>
		public MissingSymbolFix[] LookupFixesForMissingSymbol(string name)
		{
			List<MissingSymbolFix> result = new List<MissingSymbolFix>();
			foreach(var h in KnownHeaderStore.Instance.Load().KnownHeaders.EnsureNotNull())
				foreach(var s in h.ProvidedSymbols.EnsureNotNull())
					if(s.Name == name)
					{
						result.Add(new MissingSymbolFix.Include(h.IncludePath));
						break;
					}

			_loadSymbolFixDatabaseIfNeeded();
			HashSet<string> filesInProject = null;

			foreach(var cf in _symbolFixDatabase?.Database?.ConfigurationFileEntries ?? new ConfigurationFixDatabase.ConfigurationFileEntry[0])
				if (cf.ProvidedSymbols?.Contains(name) == true)
				{
					// Project headers are fetched lazily, only once a matching entry appears, and
					// normalised so the case-insensitive set can match cf.File.
					if (filesInProject == null)
						filesInProject = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath)?.GetFilesForProject(".h")?.Select(PathUtils.NormalizePath)?.ToHashSet2(StringComparer.InvariantCultureIgnoreCase);
					// Using != false also accepts null, so when the project or its file list can't
					// be retrieved the fix is still offered.
					if (filesInProject?.Contains(cf.File) != false)
						result.Add(new MissingSymbolFix.Custom { Text = $"Enable {cf.Name} to resolve {name}", FixAction = () => _applyConfigurationFileEntry(psfi, projectObject, cf) });
				}
			return result.ToArray();
		}

		/// <summary>
		/// Runs later from the fix action with its own short-lived ProjectContextInfo. It finds the
		/// template targeting the entry's file and the project header with that name
		/// (case-insensitive), then sets the entry's value and saves. A missing project, template
		/// list or header throws.
		/// </summary>
		static void _applyConfigurationFileEntry(ProjectSettingsFileInfo psfi, object projectObject, ConfigurationFixDatabase.ConfigurationFileEntry entry)
		{
			VisualGDBProjectSettings2 ps = ProjectSettingsLoader.GetFileContents(psfi);
			using (ProjectContextInfo mps = new ProjectContextInfo(ps, null, projectObject as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.None, null))
			{
				var pi = ServiceLocator.Instance.GetAddIn().GetProjectInfo(psfi.ProjectFilePath) ?? throw new Exception("Failed to locate the project object");
				var currentMacroSet = mps.BuildContext as IBspSession;
				var cft = (currentMacroSet.GetConfigurationFiles() ?? throw new Exception("Failed to locate a configuration file template for " + entry.File)).FirstOrDefault(t => t.TargetFileName == entry.File);
				var files = pi.GetFilesForProject(".h") ?? new string[0];
				string sourceFile = (from f in files where StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(f), cft.TargetFileName) == 0 select f).FirstOrDefault() ?? throw new Exception("Could not locate " + cft.TargetFileName);
				HeaderModel root = new HeaderModel(sourceFile, cft);
				root.Values[entry.Name] = entry.Value;
				root.Save();

				ErrorReporter2.ShowInfo("Successfully updated " + Path.GetFileName(sourceFile) + ". Please save all files to apply the changes.");
			}
		}
	}
}
