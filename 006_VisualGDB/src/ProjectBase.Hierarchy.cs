using System;
using System.IO;
using System.Windows.Forms;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The project as the package's project hierarchy shows it: its file, its tree (the current root
/// node, shown through ProjectNodeItem), its configurations and how far it has loaded.
/// </summary>
internal abstract partial class ProjectBase : HierarchyItemInfo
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

	/// <summary>The projects of this engine edit their settings through their designer or their items' property pages.</summary>
	public void o_6(BuildConfiguration configuration)
	{
		throw new NotSupportedException("The settings of " + Path.GetFileName(ProjectFilePath) + " are edited through its designer or the Properties window of its items");
	}
}
