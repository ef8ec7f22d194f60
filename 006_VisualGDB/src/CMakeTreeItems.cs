/*
 * Defines tree nodes for folders on disk and for CMake artifacts, both built on FileItemBase,
 * which hands the owner's configuration range to its base. A FolderItem rebuilds its children
 * whenever MatchesState receives a FolderData with the same path. Subdirectories become nested
 * FolderData and files become generic file records, both passed through the optional name filter.
 * An ArtifactItem matches only an artifact with the same full path. Each node offers a property
 * browser that exposes its path.
 */
using System.Collections.Generic;
using System.IO;
using Dravidor;
using MeldeTia;
using v01 = CMakeServerClient;

abstract class FileItemBase : SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>
{
	protected FileItemBase(ze1 owner, bool isContainer = true) : base(owner, owner.ConfigurationRange, isContainer)
	{
	}
}

partial class FolderItem : FileItemBase
{
	public FolderItem(ze1 owner, FolderData data) : base(owner, true)
	{
		_Data = data;
		// A preset image is used as given and the expanded image is left untouched; otherwise the
		// closed and open folder icons are set.
		if (data.Image.HasValue)
			Image = data.Image.Value;
		else
		{
			Image = ProjectHost.ImageIndex.Folder_Normal_Closed;
			ImageIfExpanded = ProjectHost.ImageIndex.Folder_Normal_Open;
		}
		AccessStrategy = owner.GetItemPath(data.Path);
		Text = data.Text;
		// Called for its side effect: given the node's own data, it fills the child list from
		// disk.
		MatchesState(_Data);
	}

	public override bool MatchesState(object state)
	{
		if ((state as FolderData)?.Path != _Data.Path)
			return false;

		var children = new List<BuildRequest3>();
		// Listing failures are swallowed, so a missing or unreadable folder yields no subfolders
		// and the file pass below still runs.
		try
		{
			foreach (var dir in Directory.GetDirectories(_Data.Path))
			{
				var filter = _Data.Filter;
				// A null filter admits every entry, and the filter sees only the entry's name,
				// never its full path.
				if (filter == null || filter(new FileSystemEntry { IsDirectory = true, Name = System.IO.Path.GetFileName(dir) }))
					children.Add(new FolderData { Filter = _Data.Filter, Path = dir });
			}
		}
		catch
		{
		}

		try
		{
			// Files are listed from the location's directory, not from the raw path, and each
			// record's path comes from that same location.
			var location = new MakefileLocation(_Data.Path, qv.a);
			foreach (var file in Directory.GetFiles(location.Directory))
			{
				var filter = _Data.Filter;
				if (filter == null || filter(new FileSystemEntry { IsDirectory = false, Name = System.IO.Path.GetFileName(file) }))
					children.Add(new TreeItemRecord(location.GetItemPath(file), null) { Image = ProjectHost.ImageIndex.File_Generic });
			}
		}
		catch
		{
		}

		// True is returned even when both listings failed, so a matching path is always accepted,
		// possibly with no children.
		SetChildItems(children);
		return true;
	}

	public override BrowseObjectBase CreatePropertiesBrowser() => new ItemSet(new BrowseObject(this), ImageList, "Folder Properties");

	public partial class BrowseObject
	{
		public BrowseObject(FolderItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Path => _Item._Data.Path;
	}

	public partial class FolderData : BuildRequest3
	{
		public string UniqueID => Path;
	}
}

partial class ArtifactItem : FileItemBase
{
	public ArtifactItem(ze1 owner, v01.Message.Reply.CodeModel.Artifact artifact) : base(owner, false)
	{
		ItemKind = mq2.c;
		Image = ProjectHost.ImageIndex.File_Gear;
		AccessStrategy = owner.GetItemPath(artifact.FullPath);
		_Artifact = artifact;
		MatchesState(artifact);
	}

	public override bool MatchesState(object state)
	{
		var artifact = state as v01.Message.Reply.CodeModel.Artifact;
		if (artifact == null)
			return false;

		if (artifact.FullPath != _Artifact.FullPath)
			return false;

		return true;
	}

	public override BrowseObjectBase CreatePropertiesBrowser() => new ItemSet(new BrowseObject(this), ImageList, "Additional Output");

	public partial class BrowseObject
	{
		public BrowseObject(ArtifactItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string FullPath => _Item._Artifact?.FullPath;
	}
}
