using System;
using System.IO;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The project as the package's project hierarchy shows it: its file, its tree (the current root
/// node, shown through ProjectNodeItem), its configurations and how far it has loaded; its
/// source control binding and the save of its settings file, which the hierarchy asks for.
/// </summary>
internal abstract partial class ProjectBase : HierarchyItemInfo, ISccInfoProvider, IPersistableProject
{
	ProjectNodeItem _RootItem;
	ProjectConfigurationList _ConfigurationList;

	/// <summary>Raised when the load status changes (and with it, often, the root node of the tree).</summary>
	public event EventHandler LoadStatusChanged;

	/// <summary>Points the shown tree at the current root node and tells the hierarchy that the load status changed.</summary>
	internal void NotifyLoadStatusChanged()
	{
		_RootItem?.SetNode(RootNode);
		LoadStatusChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The projects of this engine have no language-service handle of their own; the hierarchy's users fall back to its automation object.</summary>
	public ProjectHandle GetProjectHandle() => null;

	public string GetProjectFile() => ProjectFilePath;

	/// <summary>The GUID the project keeps in its settings; projects not opened as projects of their own keep none.</summary>
	public virtual Guid GetProjectGuid() => throw new NotSupportedException(GetType().Name + " is not opened as a project of its own");

	public ProjectItem2 GetRootItem() => _RootItem ?? (_RootItem = new ProjectNodeItem(RootNode));

	/// <summary>The icons of the extension the project belongs to.</summary>
	public virtual ImageList GetImageList() => Extension?.IconList;

	/// <summary>The project's sources are reached through its context (RemoteFileSystem), not copied by the hierarchy.</summary>
	public IRemoteFileAccessManager GetRemoteFileAccessManager() => null;

	/// <summary>The editor factory of the project's designer; null when its settings are edited item by item.</summary>
	public virtual Type GetPropertyPageType() => null;

	public virtual ProjectLoadStatus GetLoadStatus() => new ProjectLoadStatus(Status.IsFinal, Status.State == BuildState.Failed, Status.Message);

	public ConfigurationManager2 k2_2() => _ConfigurationList ?? (_ConfigurationList = new ProjectConfigurationList(this));

	/// <summary>The project's configuration that the hierarchy lists as <paramref name="configuration"/>.</summary>
	protected IFileSource GetConfiguration(BuildConfiguration configuration) => ((ProjectConfigurationList)k2_2()).GetSource(configuration);

	SccInformation ISccInfoProvider.GetSccInformation() => SourceControlInfo;

	void ISccInfoProvider.SetSccInformation(SccInformation information) => SourceControlInfo = information;

	bool IPersistableProject.HasUnsavedChanges() => HasUnsavedChanges;

	/// <summary>The factory opened the project from its file; the IDE's load reads its code model again unless a load runs.</summary>
	void IPersistableProject.Load(string path) => RefreshIfNotReady();

	/// <summary>Writes the settings file (to another file when a path is given); CMake projects first copy in the tree settings they keep in memory.</summary>
	void IPersistableProject.Save(string path, bool remember)
	{
		if (this is IProjectFeature feature)
			feature.SaveProjectSettings(path ?? ProjectFilePath, remember);
		else if (path == null)
			RequestConfigurationFileUpdate();
		else
			ProjectSettings2.SaveAsOrThrow(path, remember);
		HasUnsavedChanges = false;
	}

	/// <summary>The projects of this engine edit their settings through their designer or their items' property pages.</summary>
	public void o_6(BuildConfiguration configuration)
	{
		throw new NotSupportedException("The settings of " + Path.GetFileName(ProjectFilePath) + " are edited through its designer or the Properties window of its items");
	}
}
