/*
 * Builds the nodes of a CMake project tree. ItemFactory looks at the type of each child object and
 * creates the matching node. Every node built on FileItemBase gets its own new ItemFactory, so its
 * children are created the same way. FolderItem lists a directory on disk and returns subfolders
 * as new FolderDescriptor objects and files as TreeFileItem objects, which the factory turns into
 * FolderItem and TargetNode nodes. ArtifactItem and ReferenceItem are built with isContainer set
 * to false. ReferenceItem can also remove its reference from the owning target's
 * target_link_libraries statement, recording the change in the collection that ReferenceGroup
 * reads when it lists its children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImageIndex = ProjectHost.ImageIndex;
using TreeFileItem = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem;
using SourceGroup = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.SourceGroup;
using TreeNodeInfo = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeNodeInfo;
using BuildTarget = BuildRequest3;

/// <summary>
/// Common base for the nodes in this file; it fixes the tree's type arguments and gives each node a
/// fresh ItemFactory for building its children.
/// </summary>
internal abstract class FileItemBase : ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>
{
	protected FileItemBase(CMakeProject project, bool isContainer = true) : base(project, new ItemFactory(), isContainer)
	{
	}
}

/// <summary>
/// Node that mirrors a directory on disk one level at a time; each subdirectory becomes another
/// FolderDescriptor, so deeper levels are listed only when their own FolderItem is built.
/// </summary>
internal class FolderItem : FileItemBase
{
	readonly FolderDescriptor _Descriptor;

	public FolderItem(CMakeProject project, FolderDescriptor descriptor) : base(project, true)
	{
		_Descriptor = descriptor;
		// A custom icon replaces only y1; o1 is set only in the default branch, so a folder with a
		// custom icon gets no separate open image from this constructor.
		if (descriptor.CustomIcon.HasValue)
			y1 = descriptor.CustomIcon.Value;
		else
		{
			y1 = ImageIndex.Folder_Normal_Closed;
			o1 = ImageIndex.Folder_Normal_Open;
		}
		k = project.t(descriptor.Location);
		ayw = descriptor.DisplayName;
		// Called with the node's own descriptor, so the location check in Refresh passes and the
		// children are filled at construction.
		Refresh(_Descriptor);
	}

	public override bool Refresh(object _item)
	{
		// Any object that is not a FolderDescriptor gives null here, which differs from a non-null
		// Location, so the call is rejected and false is returned.
		if ((_item as FolderDescriptor)?.Location != _Descriptor.Location)
			return false;

		List<BuildTarget> childFolders = new List<BuildTarget>();
		// Directories and files are listed in separate try blocks. If the directory cannot be
		// read, the exception is swallowed and that part of the list stays empty instead of
		// failing the refresh.
		try
		{
			foreach (string path in System.IO.Directory.GetDirectories(_Descriptor.Location))
			{
				// The null-conditional compare accepts an entry unless a filter exists and returns
				// false. With no filter, null != false is true and the entry is kept; a filter
				// returning true also keeps it. Each child folder inherits the same filter.
				if (_Descriptor.Filter?.Invoke(new FolderEntryInfo { IsDirectory = true, Name = System.IO.Path.GetFileName(path) }) != false)
					childFolders.Add(new FolderDescriptor { Filter = _Descriptor.Filter, Location = path, DisplayName = System.IO.Path.GetFileName(path) });
			}
		}
		catch { }

		try
		{
			foreach (string path in System.IO.Directory.GetFiles(_Descriptor.Location))
			{
				// Files pass through the same filter with IsDirectory false and are appended after
				// all folders, so the list handed on below holds folders first, then files.
				if (_Descriptor.Filter?.Invoke(new FolderEntryInfo { IsDirectory = false, Name = System.IO.Path.GetFileName(path) }) != false)
					childFolders.Add(new TreeFileItem(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path), null) { n = 15 });
			}
		}
		catch { }

		// The combined list of descriptors and file items is handed to o; each entry is later
		// turned into a node by ItemFactory.
		o(childFolders);
		return true;
	}

	public override IBrowseable GetProperties()
	{
		return new BrowsePage(new BrowseObject(this), k1, "Folder Properties");
	}

	public class BrowseObject
	{
		readonly FolderItem _Item;

		public BrowseObject(FolderItem sourceFileItem)
		{
			this._Item = sourceFileItem;
		}

		public string Path => _Item._Descriptor.Location;
	}

	/// <summary>
	/// FolderPath and UniqueID both return Location, so two descriptors for the same path are
	/// indistinguishable by these members.
	/// </summary>
	public class FolderDescriptor : BuildTarget
	{
		public string Location;
		public Predicate<FolderEntryInfo> Filter;
		public string DisplayName;
		public ImageIndex? CustomIcon;

		public string FolderPath => Location;

		public string UniqueID => Location;

		public FolderDescriptor()
		{
		}
	}

	public class FolderEntryInfo
	{
		public bool IsDirectory;
		public string Name;
	}
}

/// <summary>
/// Leaf node for one build artifact, keyed through project.t on the artifact's FullPath.
/// </summary>
internal class ArtifactItem : FileItemBase
{
	readonly CMakeServerClient.Message.Reply.CodeModel.Artifact _Artifact;

	public ArtifactItem(CMakeProject project, CMakeServerClient.Message.Reply.CodeModel.Artifact item) : base(project, false)
	{
		n1 = ItemKind.c;
		y1 = ImageIndex.File_Gear;
		k = project.t(item.FullPath);
		_Artifact = item;
		Refresh(item);
	}

	/// <summary>
	/// Accepts only an Artifact with the same FullPath as the one given at construction; nothing is
	/// updated, the result only reports whether the object matches.
	/// </summary>
	public override bool Refresh(object _item)
	{
		if (!(_item is CMakeServerClient.Message.Reply.CodeModel.Artifact item) || item.FullPath != _Artifact.FullPath)
			return false;
		return true;
	}

	public override IBrowseable GetProperties()
	{
		return new BrowsePage(new BrowseObject(this), k1, "Additional Output");
	}

	public class BrowseObject
	{
		readonly ArtifactItem _Item;

		public BrowseObject(ArtifactItem sourceFileItem)
		{
			this._Item = sourceFileItem;
		}

		public string FullPath => _Item._Artifact?.FullPath;
	}
}

internal class ReferenceItem : FileItemBase, IPropertySource
{
	readonly CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference _Reference;

	public ReferenceItem(CMakeProject project, CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference item) : base(project, false)
	{
		n1 = ItemKind.c;
		ayw = item.ShortName;
		y1 = ImageIndex.Reference;
		_Reference = item;
		Refresh(item);
	}

	/// <summary>
	/// Unlike ArtifactItem, any ReconstructedReference is accepted, with no comparison against the
	/// stored reference.
	/// </summary>
	public override bool Refresh(object _item)
	{
		if (!(_item is CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference))
			return false;
		return true;
	}

	public override IBrowseable GetProperties()
	{
		return new BrowsePage(new BrowseObject(this), k1, "CMake Reference");
	}

	public ConfigureResult Kind => ConfigureResult.a;

	public string Description => null;

	public bool IsExpandable => false;

	/// <summary>
	/// Looks up the owning target's PRIVATE target_link_libraries statement and finds the entry
	/// naming the related target. After the user confirms, it edits that entry and records the
	/// removal in the target's changes collection before refreshing. Throws if the related target,
	/// the entry or the changes collection cannot be found. The confirmed parameter is not read.
	/// </summary>
	public void RemoveReference(bool confirmed)
	{
		if (_Reference.RelatedTarget == null)
			throw new Exception("Could not locate a target corresponding to " + _Reference.FullPath);

		zx.g1 targetFile = ayv.c2.d1(_Reference.OwningTarget);
		zx.x1 statement = targetFile.k("target_link_libraries", "PRIVATE");
		string targetName = _Reference.RelatedTarget.name;
		// The target's own name is tried first across all parts of the statement; only if that
		// finds nothing is the name returned by ayv.c2.n tried.
		zx.d.e entry = statement.t.SelectMany(x => x.o).FirstOrDefault(x => x.f == targetName);
		if (entry == null)
		{
			string linkName = ayv.c2.n(_Reference.RelatedTarget);
			entry = statement.t.SelectMany(x => x.o).FirstOrDefault(x => x.f == linkName);
		}

		if (entry == null)
			throw new Exception(string.Format("Unable to locate a direct reference to {0} among target_link_libraries() statements for {1}", _Reference.ShortName, _Reference.OwningTarget.name));

		// Nothing is edited unless the dialog returns true; declining leaves the statement and the
		// changes collection untouched.
		if (MessageBoxService.j(string.Format("Remove reference to {0}?", _Reference.ShortName), new object[0]))
		{
			entry.a("");
			entry.g();
			zx.s1 changes = ayv.c2.h1(_Reference.OwningTarget) ?? throw new Exception("Could not locate changes collection for target");
			// Removing ShortName from changes.c and adding FullPath to changes.h makes
			// ReferenceGroup.GetChildren drop this reference from its list when the tree
			// refreshes.
			changes.c.Remove(_Reference.ShortName);
			changes.h.Add(_Reference.RelatedTarget.FullPath);
			ayv.Refresh();
		}
	}

	public void SetValue(string value)
	{
		throw new NotSupportedException();
	}

	public void SetRawPath(string value)
	{
	}

	public class BrowseObject
	{
		readonly ReferenceItem _Item;

		public BrowseObject(ReferenceItem sourceFileItem)
		{
			this._Item = sourceFileItem;
		}

		public string FullPath => _Item._Reference?.FullPath;

		public string RawPath => _Item._Reference?.RawPath;
	}
}

internal class ItemFactory
{
	/// <summary>
	/// Maps a model object to its tree node by pattern matching. The first matching case wins, so
	/// an object that matches several cases gets the node of the earlier one. Any unlisted type
	/// gives null.
	/// </summary>
	public IChildItem CreateItem(CMakeProject project, BuildTarget item)
	{
		switch (item)
		{
			case TreeFileItem file:
				return new TargetNode(project, file, this);
			case SourceGroup group:
				return new FilterGroup(project, group, this);
			case TreeNodeInfo node:
				return new TargetGroup(project, node, this);
			case CMakeServerClient.Message.Reply.CodeModel.Project cmakeProject:
				return new ProjectPropertiesNode(project, cmakeProject);
			case CMakeServerClient.Message.Reply.CodeModel.Target target:
				return new CMakeTargetItem(project, target);
			case CMakeServerClient.Message.Reply.CodeModel.ReferenceList references:
				return new ReferenceGroup(project, references);
			case CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference reference:
				return new ReferenceItem(project, reference);
			case CMakeServerClient.Message.Reply.CodeModel.ArtifactList artifacts:
				return new ArtifactListGroup(project, artifacts);
			case CMakeServerClient.Message.Reply.CodeModel.Artifact artifact:
				return new ArtifactItem(project, artifact);
			case CMakeProject.SettingsFileList files:
				return new NatvisGroup(project, files);
			case CMakeServerClient.Message.Reply.BuildFiles buildFiles:
				return new CMakeFilesGroup(project, buildFiles);
			case SourceFilterItem.VirtualFolderModel virtualFolder:
				return new SourceFilterItem(project, virtualFolder);
			case FolderItem.FolderDescriptor folder:
				return new FolderItem(project, folder);
			default:
				return null;
		}
	}
}
