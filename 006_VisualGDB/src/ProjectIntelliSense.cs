using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio.CppEngine;

/// <summary>
/// The link between a project and the C++ IntelliSense engine: the project hands it the source
/// of its code model (Update) each time a load gives a new one, and the engine reads the source
/// files and compiler flags from it and is told through IntelliSenseConfigurationChanged when
/// they change.
/// </summary>
internal class ProjectIntelliSense : IClangJalsaVioCompatibleProject
{
	readonly ProjectBase _Project;
	readonly object _Lock = new object();
	CodeModelBuilderBase _Source;
	CFLAGSFilters _Filters;
	Dictionary<string, bool> _SupportedExtensions;
	IntelliSenseSetupProgressObject _SetupStatus;
	bool _ChangedSinceLastCheck;
	bool _Disposed;

	public ProjectIntelliSense(ProjectBase project)
	{
		_Project = project ?? throw new ArgumentNullException(nameof(project));
	}

	public event EventHandler<ConfigurationInvalidatedProjectArgs> IntelliSenseConfigurationChanged;

	public event Action<IntelliSenseSetupProgressObject> BackgroundSetupStatusUpdated;

	/// <summary>True while the code model last handed in comes from a load that is still running.</summary>
	public bool IsPartial { get; private set; }

	/// <summary>The source of the code model last handed in; null before the first load.</summary>
	public CodeModelBuilderBase Source
	{
		get
		{
			lock (_Lock)
				return _Source;
		}
	}

	/// <summary>
	/// Takes the code model of a (possibly still running) load. Once the engine has initialized
	/// the project, the new model is built at once and the engine is told to take it.
	/// </summary>
	public void Update(CodeModelBuilderBase source, bool isPartial)
	{
		CFLAGSFilters filters;
		lock (_Lock)
		{
			if (_Disposed)
				return;
			_Source = source;
			IsPartial = isPartial;
			_ChangedSinceLastCheck = true;
			filters = _Filters;
		}
		// Before Initialize the engine has not read anything yet; it reads the new model when it
		// starts.
		if (filters == null)
			return;
		RaiseConfigurationChanged(ExistingFileReattachingMode.IfFilesChanged);
	}

	/// <summary>The code model is stale (e.g. settings that change the flags were edited): the engine reads it again.</summary>
	public void Invalidate()
	{
		lock (_Lock)
		{
			if (_Disposed || _Filters == null)
				return;
			_ChangedSinceLastCheck = true;
		}
		RaiseConfigurationChanged(ExistingFileReattachingMode.Always);
	}

	void RaiseConfigurationChanged(ExistingFileReattachingMode defaultMode)
	{
		var files = GetAllSourceFiles();
		var profile = BuildProfile(files, out var result);
		var args = new ConfigurationInvalidatedProjectArgs
		{
			Profile = profile,
			AllFiles = files,
			ActionForPreviouslyOpenedFiles = result?.ReattachingMode ?? defaultMode,
		};
		_Project.OnConfigurationInvalidated(args);
		IntelliSenseConfigurationChanged?.Invoke(this, args);
	}

	public void Initialize(CFLAGSFilters filters, Dictionary<string, bool> supportedExtensions)
	{
		lock (_Lock)
		{
			_Filters = filters ?? throw new ArgumentNullException(nameof(filters));
			_SupportedExtensions = supportedExtensions;
		}
	}

	/// <summary>The code database of the project lives in a subdirectory of the solution's database folder named after the project.</summary>
	public string GetCodeDatabaseDirectory(string solutionDir, string suggestedDirectoryName)
	{
		string baseDir = solutionDir ?? _Project.ProjectDirectory;
		string projectName = Path.GetFileNameWithoutExtension(_Project.ProjectFilePath ?? "project");
		return Path.Combine(Path.Combine(baseDir, suggestedDirectoryName ?? "CodeDB"), projectName);
	}

	public SourceFileCollection GetAllSourceFiles()
	{
		var files = new SourceFileCollection();
		CodeModelBuilderBase source;
		Dictionary<string, bool> extensions;
		lock (_Lock)
		{
			source = _Source;
			extensions = _SupportedExtensions;
		}
		source?.CollectSourceFiles(files, extensions);
		return files;
	}

	public JalsaVioProfile BuildInitialJalsaVioProfile() => BuildProfile(GetAllSourceFiles(), out _);

	JalsaVioProfile BuildProfile(SourceFileCollection files, out CodeModelBuildResult result)
	{
		CodeModelBuilderBase source;
		CFLAGSFilters filters;
		Dictionary<string, bool> extensions;
		lock (_Lock)
		{
			source = _Source;
			filters = _Filters;
			extensions = _SupportedExtensions;
		}
		var profile = new JalsaVioProfile
		{
			ProjectPath = _Project.ProjectFilePath,
			ConfigurationAndPlatform = _Project.SelectedConfiguration?.Title,
			Timestamp = DateTime.Now,
			ProviderSpecificTag = _Project.ProjectFilePath,
			DependenciesRelativeToProject = _Project.ProjectFilePath == null ? new string[0] : new[] { Path.GetFileName(_Project.ProjectFilePath) },
		};
		result = null;
		if (source == null || filters == null)
			return profile;

		var progress = new IntelliSenseSetupProgressObject();
		lock (_Lock)
			_SetupStatus = progress;
		BackgroundSetupStatusUpdated?.Invoke(progress);
		try
		{
			result = source.BuildCodeModel(filters, files, extensions, progress, profile);
		}
		finally
		{
			progress.Dispose();
			lock (_Lock)
			{
				if (_SetupStatus == progress)
					_SetupStatus = null;
			}
			BackgroundSetupStatusUpdated?.Invoke(null);
		}

		if (result?.FilesByPath != null)
		{
			profile.PerFileConfigurations = result.FilesByPath
				.Where(kv => kv.Value?.JalsaVioFlags != null && kv.Value.IsEnabled != false)
				.Select(kv => new JalsaVioProfile.PerFileConfiguration { FilePathRelativeToProject = kv.Key, CompilerArgumentsOverride = kv.Value.JalsaVioFlags })
				.ToArray();
		}
		return profile;
	}

	public IntelliSenseSetupProgressObject IntelliSenseSetupStatus
	{
		get
		{
			lock (_Lock)
				return _SetupStatus;
		}
	}

	/// <summary>
	/// Asked by the engine from time to time: a model handed in since the last check that was not
	/// announced yet (the engine was not initialized then) is announced now.
	/// </summary>
	public void CheckForChanges(bool foundHighLevelChanges)
	{
		bool changed;
		lock (_Lock)
		{
			changed = _ChangedSinceLastCheck && _Filters != null && !_Disposed;
			_ChangedSinceLastCheck = false;
		}
		if (foundHighLevelChanges)
			_Project.OnSourceChanged();
		else if (changed)
			RaiseConfigurationChanged(ExistingFileReattachingMode.IfFilesChanged);
	}

	/// <summary>Remote projects reach their files through the file system of their build machine.</summary>
	public object RemoteFSAccessor => _Project.RemoteFileSystem;

	public object TryCollectIDELevelInfo()
	{
		try
		{
			return _Project.GetProjectInfoForPropertyEditing(null);
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "Failed to collect the IDE-level info of " + _Project.ProjectFilePath);
			return null;
		}
	}

	public DomainSpecificLanguageExtension LanguageExtension => _Project.LanguageExtension;

	public ITopSourceBarModel TopSourceBarModel => _Project.TopSourceBarModel;

	public void Dispose()
	{
		lock (_Lock)
		{
			_Disposed = true;
			_Source = null;
		}
		IntelliSenseConfigurationChanged = null;
		BackgroundSetupStatusUpdated = null;
	}
}
