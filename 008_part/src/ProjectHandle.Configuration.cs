using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;

/// <summary>
/// The project handle as the session host's project configuration: each member looks up the
/// project currently loaded under the handle's unique name, and reaches its VC++ project, its
/// hierarchy (properties, load state) and its VisualGDB settings.
/// </summary>
partial class ProjectHandle
{
	IVsHierarchy TryGetHierarchy()
	{
		IVsHierarchy hierarchy;
		if (_VsSolution.GetProjectOfUniqueName(_projectUniqueName, out hierarchy) != 0)
			return null;
		return hierarchy;
	}

	Guid GetProjectGuid()
	{
		IVsHierarchy hierarchy = TryGetHierarchy() ?? throw new Exception("Failed to get IVsProject for " + _projectUniqueName);
		Guid guid;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_VsSolution.GetGuidOfProject(hierarchy, out guid));
		return guid;
	}

	/// <summary>The VC++ configuration that is active in the solution, or null for a project without one.</summary>
	IVCConfiguration GetActiveVCConfiguration()
	{
		ConfigurationId active = Kind;
		return GetConfiguration(active, false)?.Settings;
	}

	/// <summary>The full path of the project file.</summary>
	public string GetFullPath() => ProjectFullName;

	/// <summary>The IDE's automation object of the project currently loaded.</summary>
	public EnvDTE.Project GetProject() => GetDteProject();

	/// <summary>The project's name as the solution shows it.</summary>
	public string GetProjectName() => GetDteProject().Name;

	/// <summary>The project's configuration (and platform) that is active in the solution.</summary>
	public ConfigurationKey GetActiveConfigurationName()
	{
		ConfigurationId active = Kind;
		return new ConfigurationKey(active.Name, active.Platform);
	}

	public bool IsLoaded => TryGetHierarchy() != null;

	public string DisplayName => GetDteProject().Name;

	public string FullPath => ProjectFullName;

	/// <summary>The settings file of the view's configuration; without a view, of the active one.</summary>
	public ProjectSettingsFileInfo GetSettingsFile(IProjectConfigurationView view = null)
	{
		LaunchSettings launch = ProjectSettingsLocator.GetLaunchSettings(GetDteProject(), true, view?.Name);
		return LaunchSettings.GetSettingsFileInfo(launch);
	}

	public void Reload()
	{
		Guid guid = GetProjectGuid();
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(((IVsSolution4)_VsSolution).ReloadProject(ref guid));
	}

	public IVCProject NativeProject => GetVcProject();

	/// <summary>
	/// The projects this one references (loaded in the solution); recursive also walks their own
	/// references, each project once.
	/// </summary>
	public IEnumerable<IProjectConfiguration> GetChildren(bool recursive)
	{
		var result = new List<IProjectConfiguration>();
		var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ProjectFullName };
		CollectReferences(this, recursive, visited, result);
		return result;
	}

	void CollectReferences(ProjectHandle project, bool recursive, HashSet<string> visited, List<IProjectConfiguration> result)
	{
		string[] references = project.NativeProject?.ReferencedProjectFullPaths ?? new string[0];
		foreach (string path in references)
		{
			if (string.IsNullOrEmpty(path) || !visited.Add(path))
				continue;
			EnvDTE.Project referenced = ProjectSettingsLocator.FindProjectByFullPath(_DTE, path);
			if (referenced == null)
				continue;
			var child = new ProjectHandle(_MainComponent, _VsSolution, referenced);
			result.Add(child);
			if (recursive)
				CollectReferences(child, true, visited, result);
		}
	}

	/// <summary>The IDE's automation object of the project.</summary>
	public object Tag => GetDteProject();

	/// <summary>
	/// The project file: the settings editor names the project by it, and wizards and build
	/// subsystems take the project's directory and name from it.
	/// </summary>
	public string OutputPath => ProjectFullName;

	public string IntermediatePath => GetActiveVCConfiguration()?.ExpandMacros("$(IntDir)");

	/// <summary>The project's configuration that is active in the solution.</summary>
	public ConfigurationId Kind
	{
		get
		{
			EnvDTE.Configuration active = GetDteProject().ConfigurationManager?.ActiveConfiguration;
			if (active == null)
				return default(ConfigurationId);
			return new ConfigurationId(active.ConfigurationName, active.PlatformName);
		}
	}

	public int ConfigurationCount => NativeProject?.Configurations?.Length ?? 0;

	/// <summary>Writes a property to the project file (all configurations).</summary>
	public void SetProperty(string name, string value)
	{
		var storage = (TryGetHierarchy() as IVsBuildPropertyStorage) ?? throw new Exception("The project does not store build properties: " + _projectUniqueName);
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(storage.SetPropertyValue(name, null, (uint)_PersistStorageType.PST_PROJECT_FILE, value));
	}

	/// <summary>Reads a property from the project file; a property it does not define gives null.</summary>
	public string GetProperty(string name)
	{
		var storage = TryGetHierarchy() as IVsBuildPropertyStorage;
		string value;
		if (storage == null || storage.GetPropertyValue(name, null, (uint)_PersistStorageType.PST_PROJECT_FILE, out value) != 0)
			return null;
		return value;
	}

	/// <summary>The full paths of the project's files with the given extension (".natvis", ".h").</summary>
	public string[] GetPropertyValues(string name)
	{
		IProjectFile[] files = NativeProject?.AllFileObjects ?? new IProjectFile[0];
		return files.Select(f => f.FullPath).Where(p => p != null && p.EndsWith(name, StringComparison.OrdinalIgnoreCase)).ToArray();
	}

	/// <summary>
	/// Ends an edit of the project's settings: the project is saved, so what was changed through
	/// its configurations is written to the project file.
	/// </summary>
	public void Close()
	{
		EnvDTE.Project project = GetDteProject();
		if (!project.Saved)
			project.Save();
	}

	public void Unload()
	{
		Guid guid = GetProjectGuid();
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(((IVsSolution4)_VsSolution).UnloadProject(ref guid, (uint)_VSProjectUnloadStatus.UNLOADSTATUS_UnloadedByUser));
	}

	/// <summary>An edit session on the project's files, through the VC++ project wrapper that the edit context works on.</summary>
	public IProjectEditContext GetEditContext(string configuration = null)
	{
		return new ProjectEditContext(new ProjectWrapper(this), ProjectFullName);
	}

	public IProjectConfigurationView[] ConfigurationList
	{
		get
		{
			IVCConfiguration[] configurations = NativeProject?.Configurations ?? new IVCConfiguration[0];
			return configurations.Select(c => (IProjectConfigurationView)new ConfigurationView(this, c)).ToArray();
		}
	}

	/// <summary>
	/// The configuration with the name and platform of id (a null platform matches any); with
	/// create, a missing one is added to the project.
	/// </summary>
	public IProjectConfigurationView GetConfiguration(ConfigurationId id, bool create = true)
	{
		IVCProject project = NativeProject;
		IVCConfiguration found = project?.Configurations?.FirstOrDefault(c => string.Equals(c.Name, id.Name, StringComparison.OrdinalIgnoreCase)
			&& (id.Platform == null || string.Equals(c.PlatformName, id.Platform, StringComparison.OrdinalIgnoreCase)));
		if (found == null && create && project != null && id.Name != null)
			found = project.AddMSBuildConfiguration(id.ToString());
		return found == null ? null : new ConfigurationView(this, found);
	}

	/// <summary>The project object the IDE loaded for this project.</summary>
	public IAsyncLifecycle GetReport()
	{
		return GetDteProject().Object as IAsyncLifecycle;
	}

	/// <summary>The configuration named by the key, for the settings editor; with create a missing one is added.</summary>
	public IProjectConfigurationView GetConfigOptions(ConfigurationKey key, bool create)
	{
		return GetConfiguration(new ConfigurationId(key.Name, key.Platform), create);
	}

	/// <summary>The project's VisualGDB settings; with load they are read in at once.</summary>
	public IProjectSettingsHolder GetOptions(bool load = true)
	{
		return new SettingsHolder(OpenSettings(true), load);
	}

	public bool IsDirty()
	{
		return !GetDteProject().Saved;
	}

	/// <summary>The project's settings through a writable handle, saved when disposed.</summary>
	sealed class SettingsHolder : IProjectSettingsHolder
	{
		readonly ProjectSettingsHandle _Handle;

		public SettingsHolder(ProjectSettingsHandle handle, bool load)
		{
			_Handle = handle;
			if (load)
				_Handle.GetSettings();
		}

		public VisualGDBProjectSettings2 ProjectSettings => _Handle.GetSettings();

		public void Save()
		{
			_Handle.GetSettings().SaveOrThrow();
		}

		public void Dispose()
		{
			_Handle.Dispose();
		}
	}

	/// <summary>One VC++ configuration of the project.</summary>
	sealed class ConfigurationView : IProjectConfigurationView
	{
		readonly ProjectHandle _Owner;
		readonly IVCConfiguration _Configuration;

		public ConfigurationView(ProjectHandle owner, IVCConfiguration configuration)
		{
			_Owner = owner;
			_Configuration = configuration;
		}

		public ConfigurationId Project => new ConfigurationId(_Configuration.Name, _Configuration.PlatformName);

		/// <summary>The names (with platform) of all configurations of the project.</summary>
		public string[] GetNames()
		{
			return (_Owner.NativeProject?.Configurations ?? new IVCConfiguration[0]).Select(c => c.NameIncludingPlatform).ToArray();
		}

		public string Name => _Configuration.NameIncludingPlatform;

		public IVCConfiguration Settings => _Configuration;

		/// <summary>
		/// The compiler's additional include directories (expanded), without inherited-value
		/// placeholders such as %(AdditionalIncludeDirectories); empty for configurations that set
		/// none (a makefile configuration keeps its own list in IncludePaths).
		/// </summary>
		public string[] GetIncludePaths()
		{
			string value = _Configuration.GetCustomPropertyValue("CL", "AdditionalIncludeDirectories", true);
			if (string.IsNullOrEmpty(value))
				return new string[0];
			return value.Split(';').Select(d => d.Trim()).Where(d => d.Length > 0 && !d.StartsWith("%(")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		}

		public IProjectConfiguration Item => _Owner;

		/// <summary>A VC++ project configuration has no toolchain source of its own.</summary>
		public IFileSource Toolchain => null;

		public void Save()
		{
			_Owner.GetDteProject().Save();
		}
	}
}
