/*
 * Presents one resource directory from the project model as a group node named after its
 * definition. Its children are generic file records, one for each virtual file. The property
 * browser reads and writes the definition's name, relative path, file masks and subdirectory flag.
 * Every setter then saves the subsystem configuration and requests a project refresh. Removal
 * takes the definition out of the per-target settings found by the item's configuration path and
 * ends with the same save and refresh.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using VisualGDB.Core.CMakeClient;
using v01 = CMakeServerClient;

partial class ResourceDirectoryItem : GroupItem<ProjectModel.ResourceDirectory>, IProjectNodeExtension
{
	public ResourceDirectoryItem(ze1 owner, ProjectModel.ResourceDirectory vsf) : base(owner, vsf.Definition?.Name, ProjectHost.ImageIndex.Folder_Resource_Closed, ProjectHost.ImageIndex.Folder_Resource_Open, vsf)
	{
		AccessStrategy = new ProjectPath(vsf.UniqueID);
	}

	/// <summary>
	/// A state whose definition name differs from the current Text is rejected before the base
	/// check runs.
	/// </summary>
	public override bool MatchesState(object state)
	{
		if (!(state is ProjectModel.ResourceDirectory retained))
			return false;

		if (Text != retained.Definition.Name)
			return false;

		return base.MatchesState(state);
	}

	public ResourceDirectoryReference ResourceDirectory => _RepresentedItem.Definition;
	public ItemEditPolicy CommandGroup => ItemEditPolicy.b;
	public string Label => null;
	public bool IsReadOnly => false;

	protected override string GetProjectLabel(ProjectModel.ResourceDirectory list) => list.Definition.Name;

	protected override FileItemBase<ProjectModel.ResourceDirectory, ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.BrowseObject CreateBrowseObject() => new BrowseObject(this);

	TreeItemRecord[] PopulateItems(ProjectModel.ResourceDirectory ri)
	{
		// Each virtual file path becomes a record owned by this node, so the result is an array
		// even when the directory has no files.
		return ri.VirtualFiles.Select(f => new TreeItemRecord(f, this) {Image = ProjectHost.ImageIndex.File_Generic}).ToArray();
	}

	protected override IEnumerable<BuildRequest3> GetChildItems(ProjectModel.ResourceDirectory ri)
	{
		var array = PopulateItems(ri);
		if (array == null)
			return null;

		return Map(array, null, _owner.SyncManager, null);
	}

	public TreeItemRecord[] GetFileEntryArray()
	{
		return PopulateItems(_RepresentedItem);
	}

	public partial class BrowseObject : FileItemBase<ProjectModel.ResourceDirectory, ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.BrowseObject
	{
		/// <summary>
		/// Each setter writes straight into the shared definition object and then saves and
		/// refreshes. Changing several properties therefore triggers several saves.
		/// </summary>
		public string Name
		{
			get => _Item.ResourceDirectory.Name;
			set
			{
				_Item.ResourceDirectory.Name = value;
				_Item.SaveConfigAndRefresh();
			}
		}

		public string RelativePath
		{
			get => _Item.ResourceDirectory.RelativePath;
			set
			{
				_Item.ResourceDirectory.RelativePath = value;
				_Item.SaveConfigAndRefresh();
			}
		}

		public string FileMasks
		{
			get => _Item.ResourceDirectory.FileMasks;
			set
			{
				_Item.ResourceDirectory.FileMasks = value;
				_Item.SaveConfigAndRefresh();
			}
		}

		public bool IncludeSubdirectories
		{
			get => _Item.ResourceDirectory.IncludeSubdirectories;
			set
			{
				_Item.ResourceDirectory.IncludeSubdirectories = value;
				_Item.SaveConfigAndRefresh();
			}
		}

		public BrowseObject(ResourceDirectoryItem item) : base(item)
		{
			_Item = item;
		}
	}

	public void RemoveResourceDirectory(bool removeOnlyInManager)
	{
		// Settings are keyed by the item's full configuration path. With no entry or no resource
		// directory list, nothing is removed and nothing is saved.
		var perTgt = _owner.TargetSpecificSettings.GetOrDefault(qj1.GetSettingsKey(_RepresentedItem.FullConfigurationPath));
		if (perTgt?.ResourceDirectories != null)
		{
			perTgt.ResourceDirectories.Remove(ResourceDirectory);
			SaveConfigAndRefresh();
		}
	}

	/// <summary>
	/// The configuration is saved before the refresh is requested with true. All browse-object
	/// setters and removal end here.
	/// </summary>
	void SaveConfigAndRefresh()
	{
		_owner.SaveSubsystemConfiguration();
		_owner.RequestProjectRefresh(true);
	}

	public void RenameUnsupported(string absolutePath)
	{
		// Renaming is refused by always throwing NotSupportedException.
		throw new System.NotSupportedException();
	}

	public void NotifyRenamed(string changesDescription)
	{
	}
}
