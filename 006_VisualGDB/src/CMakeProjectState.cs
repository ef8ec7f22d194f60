/*
 * Provides the solution-tree items for user-defined virtual folders in a CMake project, and the
 * command handling for adding new targets. SourceFilterItem wraps a VirtualFolderNode, which pairs
 * a persisted VirtualProjectItemFolder with its parent and child nodes. Each edit (remove, rename,
 * drop targets, create subfolder) changes the settings objects first, then calls
 * RequestConfigurationFileUpdate, and most also call RefreshProject so the tree is rebuilt from
 * those settings. Commands reach a NewFolderNode context, which handles NewFolder itself, disables
 * AddNewItem and passes the rest on to CMakeItemCommands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

internal partial class SourceFilterItem : SourceItemBase, IFolderActions, ICommandTarget, IRootItem
{
	/// <summary>The name a new virtual subfolder gets until the user renames it.</summary>
	public const string DefaultFolderName = "New Folder";

	/// <summary>
	/// Replaced by MatchesSource whenever a refresh produces a new node for the same settings
	/// folder.
	/// </summary>
	VirtualFolderNode _Folder;

	public ItemStyle DefaultKind => ItemStyle.Folder;

	public string Description => null;

	public bool IsAvailable => true;

	// The folder's commands are those of its command handler (a NewFolderNode).
	object ICommandTarget.CommandKey => (Context as ICommandTarget)?.CommandKey;
	void ICommandTarget.ExecuteCommand(CommandContext host, object command) => Context?.HandleCommand(host, command);
	bool? ICommandTarget.QueryCommandStatus(object command) => Context?.QueryCommandState(command);

	public SourceFilterItem(CMakeProject project, VirtualFolderNode folder) : base(project, true)
	{
		Source = ItemCategory.Folder;
		ShortName = folder.Folder.Name;
		ItemPath = new FilePath(folder.FullPath);
		Context = new NewFolderNode(project, this);
		Metadata = CMakeIcons.ImageIndex.Folder_Filter_Closed;
		ExpandedIconIndex = CMakeIcons.ImageIndex.Folder_Filter_Open;
		_Folder = folder;
		// Reused here to fill the children from the initial node.
		MatchesSource(folder);
	}

	/// <summary>
	/// A node matches only if it wraps the very same settings object, compared by reference. A
	/// renamed folder therefore still matches its item, and two folders that share a name do not.
	/// On a match, the item adopts the new node and rebuilds its children.
	/// </summary>
	public override bool MatchesSource(object obj)
	{
		VirtualFolderNode folder = obj as VirtualFolderNode;
		if (!ReferenceEquals(folder?.Folder, _Folder.Folder))
			return false;

		_Folder = folder;
		UpdateChildren(_Folder.Children.ToArray());
		return true;
	}

	public override BrowseObjectBase Validate()
	{
		return new ObjectDescriptor(new BrowseObject(this), Label, "Source Filter Properties");
	}

	/// <summary>
	/// A folder without a parent node is top-level, so it is removed from the project's list. A
	/// nested folder is removed from both its parent's settings and its parent node.
	/// </summary>
	public void RemoveFolder(bool deleteContents)
	{
		if (_Folder.ParentFolder == null)
			Project.ProjectModeSettings.VirtualFolders.Remove(_Folder.Folder);
		else
		{
			_Folder.ParentFolder.Folder.Subfolders.Remove(_Folder.Folder);
			_Folder.ParentFolder.ChildFolders.Remove(_Folder);
		}

		Project.RequestConfigurationFileUpdate();
		Project.RefreshProject(false);
	}

	/// <summary>
	/// ItemPath is recomputed because FullPath includes the folder name. Only a configuration
	/// update is requested; the tree is not refreshed.
	/// </summary>
	public void Rename(string newName)
	{
		ShortName = _Folder.Folder.Name = newName;
		ItemPath = new FilePath(_Folder.FullPath);
		Project.RequestConfigurationFileUpdate();
	}

	public void OnRenamed(string newName)
	{
	}

	public DropEffect GetDropEffect(IEnumerable<IProjectNode> nodes)
	{
		// Move is offered only for a non-empty selection made up entirely of targets; a mixed
		// selection gets None.
		if (nodes.FirstOrDefault() != null && nodes.OfType<PipelineTargetItem>().Count() == nodes.Count())
			return DropEffect.Move;

		return DropEffect.None;
	}

	/// <summary>
	/// Each target is first removed from every folder in the tree, so it ends up in exactly this
	/// one folder, and the Contains check prevents duplicate IDs.
	/// </summary>
	public void DropItems(IEnumerable<IProjectNode> nodes, DropEffect effect)
	{
		foreach (PipelineTargetItem target in nodes.OfType<PipelineTargetItem>())
		{
			RemoveFromFolders(target, Project.ProjectModeSettings.VirtualFolders);
			if (!_Folder.Folder.Contents.Contains(target.Target.IDForVirtualFolders))
				_Folder.Folder.Contents.Add(target.Target.IDForVirtualFolders);
		}

		Project.RequestConfigurationFileUpdate();
		Project.RefreshProject(false);

		PipelineTargetItem firstTarget = nodes.OfType<PipelineTargetItem>().First();
		if (firstTarget != null)
			Project.ActivateFile(firstTarget.ItemPath, false);
	}

	/// <summary>
	/// Walks the folder tree depth-first, removing the target's ID at every level.
	/// </summary>
	public static void RemoveFromFolders(PipelineTargetItem target, IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
	{
		foreach (CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder in folders)
		{
			folder.Contents.Remove(target.Target.IDForVirtualFolders);
			RemoveFromFolders(target, folder.Subfolders);
		}
	}

	public class BrowseObject
	{
		readonly SourceFilterItem _Item;

		public BrowseObject(SourceFilterItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}
	}

	public class VirtualFolderNode : BuildTarget
	{
		public readonly CMakeBuildSubsystemSettings.VirtualProjectItemFolder Folder;
		public readonly VirtualFolderNode ParentFolder;
		public readonly List<VirtualFolderNode> ChildFolders;
		public readonly List<BuildTarget> ChildTargets;

		public string FolderName => Folder.Name;

		public VirtualFolderNode(CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder, VirtualFolderNode parent)
		{
			ChildFolders = new List<VirtualFolderNode>();
			ChildTargets = new List<BuildTarget>();
			Folder = folder ?? throw new ArgumentException("folder");
			ParentFolder = parent;
		}

		public string UniqueID => "vfolder:" + Folder?.Name;
		public string FullPath => (ParentFolder?.FullPath ?? "vfolder:/") + "/" + Folder?.Name;

		/// <summary>
		/// Subfolders are listed before targets.
		/// </summary>
		public IEnumerable<BuildTarget> Children => ChildFolders.Cast<BuildTarget>().Concat(ChildTargets);
	}

	private class NewFolderNode : CMakeItemCommands
	{
		readonly SourceFilterItem _Filter;

		public NewFolderNode(CMakeProject project, SourceFilterItem filter) : base(project, default(FilePath))
		{
			_Filter = filter;
		}

		public override bool? QueryCommandState(object command)
		{
			// NewFolder is always enabled here, while AddNewItem is explicitly disabled for
			// virtual folders.
			if (command is CommandId id && id == CommandId.NewFolder)
				return true;
			if (command is CommandId projectCommand && projectCommand == CommandId.AddNewItem)
				return false;

			return base.QueryCommandState(command);
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId id && id == CommandId.NewFolder)
			{
				// The new folder is added to both the settings tree and the node tree, then
				// activated by its path with true as the second argument.
				var folder = new CMakeBuildSubsystemSettings.VirtualProjectItemFolder() { Name = SourceFilterItem.DefaultFolderName };
				var node = new VirtualFolderNode(folder, _Filter._Folder);
				_Filter._Folder.Folder.Subfolders.Add(folder);
				_Filter._Folder.ChildFolders.Add(node);
				project.RequestConfigurationFileUpdate();
				project.RefreshProject(false);
				project.ActivateFile(new FilePath(node.FullPath), true);
				return;
			}

			base.HandleCommand(context, command);
		}
	}
}

/// <summary>
/// Handles AddNewItem for a project location by offering three target templates (executable, static
/// library, shared library) and creating the chosen one through the code model. It also picks
/// target names that do not collide with existing ones.
/// </summary>
internal class CMakeItemCommands : ProjectItemCallbacks<CMakeProject>, CommandHandlerBase, ICommandTarget, Decoration
{
	readonly FilePath _Location;
	HashSet<string> _UsedNames;

	public CMakeItemCommands(CMakeProject project, FilePath location) : base(project)
	{
		_Location = location;
	}

	public virtual object DefaultTag => null;

	object ICommandTarget.CommandKey => DefaultTag;
	void ICommandTarget.ExecuteCommand(CommandContext host, object command) => HandleCommand(host, command);
	bool? ICommandTarget.QueryCommandStatus(object command) => QueryCommandState(command);

	public virtual void HandleCommand(CommandContext context, object command)
	{
		if (command is CommandId projectCommand && projectCommand == CommandId.AddNewItem)
		{
			// Starts from this node's location, or from the main source file's path when the
			// location has none. For local projects, the path is shown as a display path and the
			// chosen location is mapped back to the target path.
			string directory = _Location.Path ?? project.MainSourceFile.Path;
			if (project.RemoteFileSystem == null)
				directory = project.GetFilePath(directory).DisplayPath;

			AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(new AddNewProjectItemWindow.Item[]
			{
				new AddNewProjectItemWindow.Item
				{
					Name = "Executable",
					FileNameBase = "Executable",
					Type = AddNewProjectItemWindow.ItemType.Executable,
					Tag = new ItemTemplate { CMakeCommand = "add_executable({0} {1})", SourceText = "#include <stdio.h>\n\nint main()\n{\n\tprintf(\"Hello, World\");\n\treturn 0;\n}\n" }
				},
				new AddNewProjectItemWindow.Item
				{
					Name = "Static Library",
					FileNameBase = "StaticLibrary",
					Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
					Tag = new ItemTemplate { CMakeCommand = "add_library({0} STATIC {1})", SourceText = "#include <stdio.h>\n\nvoid StaticLibraryFunction()\n{\n\tprintf(\"Hello from static library\");\n}\n" }
				},
				new AddNewProjectItemWindow.Item
				{
					Name = "Shared Library",
					FileNameBase = "SharedLibrary",
					Type = AddNewProjectItemWindow.ItemType.SharedLibrary,
					Tag = new ItemTemplate { CMakeCommand = "add_library({0} SHARED {1})", SourceText = "#include <stdio.h>\n\nvoid SharedLibraryFunction()\n{\n\tprintf(\"Hello from shared library\");\n}\n" }
				},
			}, directory, this);

			string location = result.Location;
			if (project.RemoteFileSystem == null)
				location = project.MapLocalPathToTarget(location);

			ItemTemplate template = (ItemTemplate)result.Item.Tag;
			project.CodeModelProxy.CreateTarget(project.GetFilePath(location), result.FinalName, template.CMakeCommand, template.SourceText);
		}
	}

	/// <summary>
	/// The set of used names is built on the first call and never rebuilt, so later targets are not
	/// seen. Each label is normalized, and a "lib" prefix also reserves the bare name. Example: an
	/// existing "libfoo" makes "foo" return "foo2", then "foo3" and so on; throws after "foo9999".
	/// </summary>
	public override string GetUniqueItemName(string directory, string baseName)
	{
		if (_UsedNames == null)
		{
			_UsedNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (PipelineTargetItem target in project.Targets)
			{
				string name = PathHelper.NormalizeName(target.Label);
				_UsedNames.Add(name);
				if (name.StartsWith("lib"))
					_UsedNames.Add(name.Substring(3));
			}
		}

		if (!_UsedNames.Contains(PathHelper.NormalizeName(baseName)))
			return baseName;

		for (int i = 2; i < 10000; i++)
		{
			string candidate = baseName + i;
			if (!_UsedNames.Contains(PathHelper.NormalizeName(candidate)))
				return candidate;
		}

		throw new Exception("Failed to compute a unique target name");
	}

	public virtual bool? QueryCommandState(object command)
	{
		// Returns null for every other command, leaving the decision to other handlers.
		if (command is CommandId projectCommand && projectCommand == CommandId.AddNewItem)
			return true;

		return null;
	}

	/// <summary>
	/// Kept in the dialog item's Tag and read back from the result to create the target.
	/// </summary>
	private class ItemTemplate
	{
		public string CMakeCommand;
		public string SourceText;
	}
}
