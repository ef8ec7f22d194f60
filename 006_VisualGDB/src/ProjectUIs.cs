/*
 * Defines the group nodes of the CMake project tree and the folder nodes whose command handlers
 * depend on their content. Each GroupItemBase node takes a title, closed and open icons and an
 * underlying object, and supplies a label through GetLabel and children through GetChildren;
 * ItemFactory turns those children into nodes. ReferenceGroup merges the target's references with
 * changes recorded through ayv.c2.h1, so references recorded as removed are hidden and recorded
 * additions are shown. NatvisGroup keeps natvis paths in ayu.b. After each add or remove it passes
 * the list to ayv.SetExtraFiles and rebuilds its children, while a rename saves without
 * rebuilding.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using Microsoft.Win32;
using VisualGDB.Common_GUI.WPF;
using ImageIndex = ProjectHost.ImageIndex;
using TreeFileItem = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem;
using SourceGroup = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.SourceGroup;
using TreeNodeInfo = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeNodeInfo;
using BuildTarget = BuildRequest3;

/// <summary>
/// Base for the group nodes below; it passes the title, both icons and the underlying object to the
/// generic base together with a new ItemFactory.
/// </summary>
internal abstract class GroupItemBase<_UnderlyingType> : FileItemBase<_UnderlyingType, CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target> where _UnderlyingType : class
{
	protected GroupItemBase(CMakeProject project, string title, ImageIndex closedIcon, ImageIndex openIcon, _UnderlyingType item) : base(project, title, closedIcon, openIcon, new ItemFactory(), item)
	{
	}
}

internal class ArtifactListGroup : GroupItemBase<CMakeServerClient.Message.Reply.CodeModel.ArtifactList>
{
	public ArtifactListGroup(CMakeProject project, CMakeServerClient.Message.Reply.CodeModel.ArtifactList artifacts) : base(project, "Additional Outputs", ImageIndex.Folder_Output_Closed, ImageIndex.Folder_Output_Open, artifacts)
	{
		k = new FilePath(string.Format("cmake://{0}/outputs", artifacts.RelatedTarget?.FullPath));
	}

	protected override string GetLabel(CMakeServerClient.Message.Reply.CodeModel.ArtifactList artifacts)
	{
		return artifacts.RelatedTarget?.name;
	}

	protected override IEnumerable<BuildTarget> GetChildren(CMakeServerClient.Message.Reply.CodeModel.ArtifactList artifacts)
	{
		// Only non-primary artifacts are listed; each one becomes an ArtifactItem through
		// ItemFactory.
		return artifacts.Artifacts.Where(x => !x.IsPrimary).Cast<BuildTarget>();
	}
}

internal class ReferenceGroup : GroupItemBase<CMakeServerClient.Message.Reply.CodeModel.ReferenceList>, CommandHandlerBase
{
	public ReferenceGroup(CMakeProject project, CMakeServerClient.Message.Reply.CodeModel.ReferenceList references) : base(project, "References", ImageIndex.Reference, ImageIndex.Reference, references)
	{
		// Assigning this to b1 connects the group to its own HandleCommand and QueryCommandState.
		k = new FilePath(string.Format("cmake://{0}/references", references.RelatedTarget?.FullPath));
		b1 = this;
	}

	public int Flags => 4112;

	public void HandleCommand(CommandContext context, object command)
	{
		// Only CommandId.a is acted on; it calls ayv.c2.l for the group's related target, and
		// every other command is ignored.
		if (command is CommandId id && id == CommandId.a)
			ayv.c2.l(ayu.RelatedTarget);
	}

	/// <summary>
	/// Reports true only for CommandId.a and null for anything else.
	/// </summary>
	public bool? QueryCommandState(object command)
	{
		if (command is CommandId id && id == CommandId.a)
			return true;
		return null;
	}

	protected override string GetLabel(CMakeServerClient.Message.Reply.CodeModel.ReferenceList references)
	{
		return references.RelatedTarget?.name;
	}

	protected override IEnumerable<BuildTarget> GetChildren(CMakeServerClient.Message.Reply.CodeModel.ReferenceList references)
	{
		// With no changes collection, the references are returned as they are, or null when the
		// list or its References member is null.
		zx.s1 changes = ayv.c2.h1(references.RelatedTarget);
		if (changes == null)
			return references?.References?.ToArray();

		// Drops every reference whose FullPath is in changes.h and appends the values of
		// changes.c. For example, references A and B with B's path in changes.h and C in changes.c
		// give A, C.
		return (references?.References).EnsureNotNull()
			.Where(x => !changes.h.Contains(x.FullPath))
			.Concat(changes.c.Values)
			.ToArray();
	}
}

/// <summary>
/// Node listing natvis files; it assigns itself to both f1 and b1, so the same object handles its
/// commands and item operations.
/// </summary>
internal class NatvisGroup : GroupItemBase<CMakeProject.SettingsFileList>, CommandHandlerBase, IItemCommands, AddNewProjectItemWindow.INewProjectWindowItemCallbacks, IFolderItem
{
	public int SortOrder => 0;

	public NatvisGroup(CMakeProject project, CMakeProject.SettingsFileList files) : base(project, "Natvis Files", ImageIndex.Folder_Filter_Closed, ImageIndex.Folder_Filter_Open, files)
	{
		f1 = this;
		b1 = this;
		k = new FilePath("cmake://natvis_files");
	}

	protected override string GetLabel(CMakeProject.SettingsFileList files)
	{
		return ayv.TargetTree?.d;
	}

	protected override IEnumerable<BuildTarget> GetChildren(CMakeProject.SettingsFileList files)
	{
		return files.e(this).ToArray();
	}

	public bool? QueryCommandState(object command)
	{
		// Only ItemActionKind.ob and e5 report true; they are the two kinds HandleCommand acts on.
		if (command is ItemActionKind kind && (kind == ItemActionKind.ob || kind == ItemActionKind.e5))
			return true;
		return null;
	}

	public void HandleCommand(CommandContext context, object command)
	{
		if (!(command is ItemActionKind kind))
			return;

		if (kind == ItemActionKind.ob)
		{
			AddNewProjectItemWindow.Item[] items = new[]
			{
				new AddNewProjectItemWindow.Item { Name = "Debugger Visualization File", FileNameBase = "natvis.natvis", Type = AddNewProjectItemWindow.ItemType.GenericFile }
			};
			// Offers a single generic-file template named natvis.natvis in the directory of
			// ayv.j2, and writes the chosen file through CreateNatvisFile.
			CreateNatvisFile(AddNewProjectItemWindow.Run(items, Path.GetDirectoryName(ayv.j2), this));
		}
		else if (kind == ItemActionKind.e5)
		{
			OpenFileDialog ofd = new OpenFileDialog() { Filter = "Natvis files (*.natvis)|*.natvis", InitialDirectory = Path.GetDirectoryName(ayv.j2), Title = "Add Natvis files", Multiselect = true };
			if (ofd.ShowDialog() == true)
				AddNativisFilesToProject(ofd.FileNames);
		}
	}

	/// <summary>
	/// Each selected path is passed through PathDisplayHelper.i with the directory of ayv.j2, and
	/// paths already in ayu.b are skipped. The list is saved through SetExtraFiles before Refresh
	/// rebuilds the children from it.
	/// </summary>
	private void AddNativisFilesToProject(string[] files)
	{
		string baseDir = Path.GetDirectoryName(ayv.j2);
		ayu.b.AddRange(files.Select(file => PathDisplayHelper.i(baseDir, file, false)).Where(x => !ayu.b.Contains(x)));
		ayv.SetExtraFiles(ayu);
		Refresh(ayu);
	}

	private void CreateNatvisFile(AddNewProjectItemWindow.RunResult a)
	{
		string fullPath = Path.Combine(a.Location, a.FinalName);
		// WriteAllText creates or overwrites the file with an empty AutoVisualizer element before
		// it is added to the list.
		File.WriteAllText(fullPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AutoVisualizer xmlns=\"http://schemas.microsoft.com/vstudio/debugger/natvis/2010\">\n</AutoVisualizer>");
		AddNativisFilesToProject(new[] { fullPath });
	}

	public void RemoveItem(TreeFileItem item)
	{
		// Removes every entry equal to item.e under invariant-culture comparison; saving and
		// refreshing happen only if at least one entry was removed.
		if (ayu.b.RemoveAll(x => StringComparer.InvariantCulture.Compare(x, item.e) == 0) > 0)
		{
			ayv.SetExtraFiles(ayu);
			Refresh(ayu);
		}
	}

	/// <summary>
	/// Renames the first matching entry in place and keeps its directory part: "vis/old.natvis"
	/// renamed to "new.natvis" becomes "vis/new.natvis", and "old.natvis" becomes "new.natvis". The
	/// returned pair holds both paths combined with ayu.c. The list is saved but not refreshed.
	/// When nothing matches, default(TreeNode) is returned.
	/// </summary>
	public TreeNode RenameItem(TreeFileItem item, string newName)
	{
		for (int i = 0; i < ayu.b.Count; i++)
		{
			if (!(StringComparer.InvariantCulture.Compare(ayu.b[i], item.e) == 0))
				continue;

			string sourcePath = ayu.b[i];
			string targetPath;
			int pathSplitIndex = sourcePath.LastIndexOfAny(new[] { '\\', '/' });
			if (pathSplitIndex == -1)
				targetPath = newName;
			else
				targetPath = sourcePath.Substring(0, pathSplitIndex + 1) + newName;
			ayu.b[i] = targetPath;
			item.c(targetPath);
			ayv.SetExtraFiles(ayu);
			return new TreeNode()
			{
				b = FilePath.b(Path.Combine(ayu.c, sourcePath)),
				c = FilePath.b(Path.Combine(ayu.c, targetPath))
			};
		}
		return default(TreeNode);
	}

	public bool FileExists(string name)
	{
		// The name is resolved against ayu.c, the same base RenameItem uses for its returned
		// paths.
		return File.Exists(Path.Combine(ayu.c, name));
	}

	public string GetUniqueItemName(string directory, string baseName)
	{
		return ayv.n(directory, baseName, true);
	}

	public string BrowseForFolder(string initialPath)
	{
		// The initial path is passed as both of the first two FilePath arguments; the result is
		// the i member of what ayv.i1 returns.
		return ayv.i1(new FilePath(initialPath, initialPath, false)).i;
	}

	public bool CanNavigate(object item)
	{
		return true;
	}
}

internal class CMakeFilesGroup : GroupItemBase<CMakeServerClient.Message.Reply.BuildFiles>
{
	public CMakeFilesGroup(CMakeProject project, CMakeServerClient.Message.Reply.BuildFiles files) : base(project, "CMake Files", ImageIndex.Folder_CMake_Closed, ImageIndex.Folder_CMake_Open, files)
	{
		k = new FilePath("cmake://cmake_files");
	}

	protected override string GetLabel(CMakeServerClient.Message.Reply.BuildFiles files)
	{
		return ayv.TargetTree?.d;
	}

	/// <summary>
	/// Returns null when the info or its sourceDirectory is null. Otherwise it makes one
	/// TreeFileItem per source of every build-file group not flagged isCMake or isTemporary, each
	/// rooted at sourceDirectory.
	/// </summary>
	TreeFileItem[] BuildChildren(CMakeServerClient.Message.Reply.BuildFiles cmakeInfo)
	{
		return cmakeInfo?.sourceDirectory != null
			? cmakeInfo.buildFiles.EnsureNotNull().Where(x => !x.isCMake && !x.isTemporary).SelectMany(g => g.sources.Select(s => new TreeFileItem(cmakeInfo.sourceDirectory, s, this) { n = 22 })).ToArray()
			: null;
	}

	protected override IEnumerable<BuildTarget> GetChildren(CMakeServerClient.Message.Reply.BuildFiles files)
	{
		TreeFileItem[] content = BuildChildren(files);
		// A null content passes through as null; otherwise the flat items are handed to w1
		// together with cmakeRootDirectory.
		return content == null ? null : ProjectTree<CMakeProject, ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.w1(files.cmakeRootDirectory, content, null, true);
	}

	/// <summary>
	/// Builds the same flat list from the current ayu without passing it through w1.
	/// </summary>
	public TreeFileItem[] GetItems()
	{
		return BuildChildren(ayu);
	}
}

internal class FilterGroup : SourceFilterNode<CMakeProject, ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>
{
	public FilterGroup(CMakeProject project, SourceGroup group, ItemFactory factory) : base(project, group, factory, ImageIndex.Folder_Filter_Closed, ImageIndex.Folder_Filter_Open)
	{
	}

	/// <summary>
	/// Installs a command handler only when group.f is set; otherwise both handlers are cleared so
	/// a handler from an earlier update does not remain.
	/// </summary>
	protected override void UpdateChildren(SourceGroup group)
	{
		if (group.f != null)
		{
			ItemCommandHandler<CMakeProject, CMakeServerClient.Message.Reply.CodeModel.Target> handler = new ItemCommandHandler<CMakeProject, CMakeServerClient.Message.Reply.CodeModel.Target>(ayv, group.f, null);
			b1 = handler;
			f1 = handler;
			return;
		}
		b1 = null;
		f1 = null;
	}
}

internal class TargetGroup : FolderNodeBase<CMakeProject, ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>
{
	public TargetGroup(CMakeProject project, TreeNodeInfo node, ItemFactory factory) : base(project, node, factory, ImageIndex.Folder_Normal_Closed, ImageIndex.Folder_Normal_Open)
	{
	}

	protected override void UpdateFromGroup(TreeNodeInfo node)
	{
		// k must be set first because ProjectItemCreator below is built from it.
		k = ayv.t(node.d);
		// Three cases in order: node.b set gives an ItemCommandHandler built from node.b and
		// node.e; otherwise a CMake Target among node.a gives a ProjectItemCreator; otherwise both
		// handlers are cleared.
		if (node.b != null)
		{
			ItemCommandHandler<CMakeProject, CMakeServerClient.Message.Reply.CodeModel.Target> handler = new ItemCommandHandler<CMakeProject, CMakeServerClient.Message.Reply.CodeModel.Target>(ayv, node.b, node.e);
			b1 = handler;
			f1 = handler;
			return;
		}

		if (node.a.FirstOrDefault(x => x is CMakeServerClient.Message.Reply.CodeModel.Target) != null)
		{
			ProjectItemCreator creator = new ProjectItemCreator(ayv, k);
			b1 = creator;
			f1 = creator;
			return;
		}

		b1 = null;
		f1 = null;
	}
}
