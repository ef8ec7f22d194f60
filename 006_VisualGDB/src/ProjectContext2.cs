/*
 * Wraps one project so that update checks can run against it and report repair actions to a shared
 * ProjectUpdateManager. CreateFor picks the variant: a CMakeProject whose report is a ProjectBase
 * gets a ProjectItemContext, any other CMakeProject gets null, and every other configuration gets
 * a ProjectFileContext that reads its settings file. Project loads settings lazily and builds one
 * ProjectContext4, cached until Dispose. RunUpdateActions reloads the settings, gathers the checks
 * and passes each one to the manager with this context, while Initialize and Create forward to
 * that same manager.
 */
using System;
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using MeldeTia.API.Errors;
using MeldeTia.Tools;
using System.IO;
using VisualGDB.DeviceGroups;
using System.Diagnostics;
using System.Security.Cryptography;
using Dravidor;
using VisualGDB.Backend.ProjectLoadChecks;
using System.Windows.Automation;

abstract class ProjectContext2 : IDisposable, IComponentHost, IDetailsHost
{
	public class ProjectFileContext : ProjectContext2
	{
		public readonly IProjectConfiguration SourceInfo;
		public ProjectFileContext(IProjectConfiguration sourceInfo, ProjectUpdateManager manager) : base(manager) { SourceInfo = sourceInfo; }

		protected override IDELevelProjectInfoForBuilding GetBuildProjectInfo() => ProjectInfoFactory.CreatePropertyEditingInfo(SourceInfo, false);

		/// <summary>
		/// Returns null because this variant has only a settings file, not a loaded project object.
		/// </summary>
		public override ProjectBase Settings => null;

		protected override VisualGDBProjectSettings2 LoadSettings()
		{
			var info = SourceInfo.GetSettingsFile(null);
			// A missing path or file yields null, so RunUpdateActions does nothing and Project
			// throws.
			if (info.SettingsFile == null || !File.Exists(info.SettingsFile))
				return null;
			return SettingsSerializers.LoadProjectSettings(info);
		}

		public override IProjectConfiguration Owner => SourceInfo;

		public override string ProjectName => SourceInfo.OutputPath;
	}

	public class ProjectItemContext : ProjectContext2
	{
		public readonly ProjectBase Item;
		public ProjectItemContext(ProjectBase item, ProjectUpdateManager manager) : base(manager) { Item = item; }

		protected override IDELevelProjectInfoForBuilding GetBuildProjectInfo() => Item.GetProjectInfoForPropertyEditing(null);

		/// <summary>
		/// Uses the settings already held by the loaded project rather than reading a file.
		/// </summary>
		protected override VisualGDBProjectSettings2 LoadSettings() => Item.ProjectSettings2;

		public override ProjectBase Settings => Item;

		public override IProjectConfiguration Owner => null;

		public override string ProjectName => Item.ProjectFilePath;
	}

	private readonly ProjectUpdateManager _Manager;

	/// <summary>
	/// Filled on first access to Project and overwritten on every RunUpdateActions call.
	/// </summary>
	private VisualGDBProjectSettings2 _ProjectSettings;

	/// <summary>
	/// Created on first access to Project and disposed by Dispose.
	/// </summary>
	private ProjectContext4 _Selection;

	protected abstract VisualGDBProjectSettings2 LoadSettings();

	protected abstract IDELevelProjectInfoForBuilding GetBuildProjectInfo();

	public abstract ProjectBase Settings { get; }

	public abstract IProjectConfiguration Owner { get; }

	public abstract string ProjectName { get; }

	protected ProjectContext2(ProjectUpdateManager manager) { _Manager = manager; }
	public void Dispose()
	{
		_Selection?.Dispose();
	}

	public static ProjectContext2 CreateFor(IProjectConfiguration project, ProjectUpdateManager manager)
	{
		// A CMake project is only usable through its full ProjectBase report, so callers must
		// handle a null result when the report is something else.
		if (project is CMakeProject q)
		{
			if (project.GetReport() is ProjectBase fullProject)
				return new ProjectItemContext(fullProject, manager);
			else
				return null;
		}
		return new ProjectFileContext(project, manager);
	}

	public ProjectContext4 Project
	{
		get
		{
			// Built once, so later reloads of _ProjectSettings by RunUpdateActions don't reach the
			// cached instance.
			if (_Selection == null)
			{
				if (_ProjectSettings == null)
					_ProjectSettings = LoadSettings();
				// If settings are unavailable this throws and leaves _Selection null, so the next
				// access tries LoadSettings again.
				_Selection = new ProjectContext4(_ProjectSettings ?? throw new Exception("Project settings not available"), HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, GetBuildProjectInfo(), null);
			}
			return _Selection;
		}
	}

	public ExplorerViewModel ViewModel => _Manager.ViewModel;

	/// <summary>The package catalog as last downloaded; the checks look missing packages up in it.</summary>
	public VisualGDB.Backend.DownloadablePackageCatalog CCHost => PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.None);

	public void RunUpdateActions()
	{
		// Always reloads, so checks see the current settings even if Project loaded them
		// earlier.
		_ProjectSettings = LoadSettings();
		if (_ProjectSettings == null)
			return;
		// The two fixed checks run first, followed by those supplied per settings section.
		List<IPathMapper2> updateChecks = new List<IPathMapper2>();
		updateChecks.Add(new SyncDirectoriesCheck());
		updateChecks.Add(new MissingToolchainCheck());
		// Each section is asked for a settings provider; a section without one, or a provider
		// returning null, adds nothing, and null entries are dropped.
		foreach (var source in new object[] { _ProjectSettings.Project, _ProjectSettings.Build, _ProjectSettings.Debug })
		{
			var components = SettingsSerializers.GetSubsystem<IProjectSettingsProvider>(source, true)?.GetSettings(_ProjectSettings);
			if (components != null)
				updateChecks.AddRange(components.WhereNotNull());
		}
		foreach (var ch in updateChecks)
			_Manager.RunCheck(this, ch, out _);
	}

	public void Initialize(object source, ErrorCode2 code, IRepairable repairable, ToggleState3 state)
	{
		// Registers the action with this context as its project, so the manager can group actions
		// by project.
		_Manager.AddAction(source, code, repairable, state, this);
	}

	public T Create<T>() where T : IProjectSource2, new()
	{
		// Returns the manager's shared instance for T rather than constructing one here.
		return _Manager.GetSharedSource<T>();
	}
}
