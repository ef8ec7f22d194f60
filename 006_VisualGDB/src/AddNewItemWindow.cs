/*
 * Adds, deletes and renames source files in a project tree. ItemCommandHandler carries out the
 * add-item, add-existing, folder-import and virtual-folder commands against the project, and
 * CanHandleCommand reports the enabled state for the same commands. Each add command marks the
 * target as added, collects the item nodes, then writes them inside a path scope and a
 * BuildSession. SourceFileItemBase is one file node: it resolves its path, binds itself to
 * matching FileNode data, and wraps each file operation between a subclass Prepare call and
 * disposal of the returned scope. ProjectPath splits a path into a directory and a file name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;
using Microsoft.Win32;

/// <summary>
/// Callbacks for AddNewProjectItemWindow that answer through the wrapped project, for unique names
/// and folder browsing.
/// </summary>
class ProjectItemCallbacks<ProjectType> : AddNewProjectItemWindow.INewProjectWindowItemCallbacks where ProjectType : ProjectBase
{
	protected readonly ProjectType project;
	public ProjectItemCallbacks(ProjectType project)
	{
		this.project = project;
	}

	/// <summary>
	/// The extension is appended before the uniqueness check, so baseName should come without it:
	/// "main" and ".cpp" are checked as "main.cpp" in ProjectDirectory.
	/// </summary>
	public virtual string GetUniqueItemName(string baseName, string extension)
	{
		return project.MakeUniqueFileName(project.ProjectDirectory, baseName + extension, false);
	}

	public string BrowseForFolder(string initialPath)
	{
		return project.BrowseForFolder(project.GetFilePath(initialPath)).Path;
	}
}

public struct FileOperation
{
	public FilePath Source;
	public FilePath Target;
	public IDisposable Scope;

	/// <summary>
	/// The target is resolved next to the source, so source "C:\src\a.c" with newName "b.c" gives
	/// "C:\src\b.c". A null newName leaves Target at its default, and Scope is always left null for
	/// the caller to set.
	/// </summary>
	public static FileOperation Create(string sourcePath, string newName)
	{
		FileOperation operation = default(FileOperation);
		operation.Source = FilePath.FromRaw(sourcePath);
		if (newName != null)
			operation.Target = FilePath.FromRaw(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourcePath), newName)));
		else
			operation.Target = default(FilePath);
		return operation;
	}
}

internal struct ProjectPath
{
	public string Directory;
	public string FileName;
	public string Tag;

	public ProjectPath(string path, string tag = null)
	{
		int index = path.LastIndexOfAny(new char[] { '\\', '/' });
		if (index == -1)
		{
			FileName = path;
			Directory = null;
		}
		else
		{
			FileName = path.Substring(index + 1);
			Directory = path.Substring(0, index).Replace('\\', '/');
		}
		Tag = tag;
	}

	public override string ToString()
	{
		if (string.IsNullOrEmpty(Directory))
			return FileName;
		return Directory + "/" + FileName;
	}

	/// <summary>
	/// Moves the last directory segment into the file name. Directory "a/b" with FileName "c.c"
	/// becomes Directory "a" and FileName "b/c.c". Tag is not carried over.
	/// </summary>
	public ProjectPath Flatten()
	{
		if (string.IsNullOrEmpty(Directory))
			return this;
		ProjectPath result = new ProjectPath(Directory, null);
		result.FileName = result.FileName + "/" + FileName;
		return result;
	}
}

class ItemCommandHandler<ProjectType, TargetType> : ProjectItemCallbacks<ProjectType>, CommandHandlerBase, Decoration
	where TargetType : INamedResource
	where ProjectType : ProjectBase, ITargetAdapter<TargetType>
{
	protected readonly TargetType target;
	/// <summary>
	/// Name given to the virtual folder created by the RegisterId commands, so it must be set
	/// before HandleCommand runs.
	/// </summary>
	public string itemName;
	protected readonly string initialFolder;

	public ItemCommandHandler(ProjectType project, TargetType target, string initialFolder = null) : base(project)
	{
		this.target = target;
		this.initialFolder = initialFolder;
	}

	public object State { get; protected set; }

	public string FileFilter => project.SourceFileFilter + "|All Files|*.*";

	/// <summary>
	/// Start folder for dialogs, built from the target and initialFolder.
	/// </summary>
	protected string DefaultFolder => project.GetTargetName(target, initialFolder, true);

	/// <summary>
	/// Null unless a subclass overrides it. It is passed to every WriteFolders call below.
	/// </summary>
	protected virtual VirtualSourceFolder VirtualFolder => null;

	public virtual void HandleCommand(CommandContext context, object command)
	{
		if (command is ResultCode)
		{
			var code = (ResultCode)command;
			if (code == ResultCode.AddNewItem)
			{
				string startFolder;
				// A remote project uses the target name as is, while a local one converts it to a
				// display path.
				if (project.RemoteFileSystem != null)
					startFolder = DefaultFolder;
				else
					startFolder = project.GetFilePath(DefaultFolder).DisplayPath;

				((ITargetAdapter<TargetType>)project).Handler.WriteTarget(target, ChangeInfo.Added);

				List<AddNewProjectItemWindow.Item> items = new List<AddNewProjectItemWindow.Item>();
				project.AddNewItemTemplates(target, items);
				AddNewProjectItemWindow.RunResult addItemsResult = AddNewProjectItemWindow.Run(items.ToArray(), startFolder, this);
				// Joined with "/" to form the item path that WriteFolders registers.
				var resultPath = addItemsResult.Location + "/" + addItemsResult.FinalName;

				string baseFolder = project.GetTargetName(target, null, false);
				IDisposable fileCopier = null;
				FilePath folder = project.GetFilePath(addItemsResult.Location);
				FilePath newFile = folder.Combine(addItemsResult.FinalName);
				DebugContext itemContext;
				// Only local projects get a ToRemote scope over the new file. For remote projects
				// fileCopier stays null, which the using statement accepts.
				if (project.RemoteFileSystem == null)
				{
					baseFolder = project.GetFilePath(baseFolder).DisplayPath;
					itemContext = new DebugContext(baseFolder, ItemSortOrder.NewFile);
					fileCopier = project.CreatePathScope(PathTransform.ToRemote, new string[] { newFile.DisplayPath });
				}
				else
					itemContext = new DebugContext(baseFolder, ItemSortOrder.NewFile);

				using (fileCopier)
				using (BuildSession session = new BuildSession())
				{
					// The template stays empty unless Tag is a string or a NameHolder whose Name
					// is not null.
					string template = "";
					if (addItemsResult.Item.Tag is string templateName)
						template = templateName;
					else if (addItemsResult.Item.Tag is NameHolder holder && holder.Name != null)
						template = holder.Name;

					// The file is created before it is registered with the target and before it is
					// opened.
					project.CreateFileFromTemplate(folder, addItemsResult.FinalName, template, true, false);
					((ITargetAdapter<TargetType>)project).Handler.WriteFolders(target, new ChildItemNode[] { itemContext.CreateItem(resultPath) }, session, VirtualFolder, AddOptions.Target);
					project.OpenFile(newFile.ToLocation(), false);
				}
			}
			else if (code == ResultCode.AddExistingItem)
			{
				((ITargetAdapter<TargetType>)project).Handler.WriteTarget(target, ChangeInfo.Added);

				string[] filesToCopy;
				// The out array lists files that need copying. A scope is created only when that
				// array is non-empty.
				ChildItemNode[] items = project.BrowseForExistingFiles(project.GetFilePath(DefaultFolder), FileFilter, project.GetFilePath(project.GetTargetName(target, null, false)), out filesToCopy);
				IDisposable fileCopier = null;
				if (filesToCopy != null && filesToCopy.Length != 0)
					fileCopier = project.CreatePathScope(PathTransform.ToRemote, filesToCopy);

				using (fileCopier)
				using (BuildSession session = new BuildSession())
				{
					((ITargetAdapter<TargetType>)project).Handler.WriteFolders(target, items, session, VirtualFolder, AddOptions.Target);
				}
			}
		}
		else if (command is RegisterId)
		{
			// RegisterId values other than Folder and Project2 are ignored.
			switch ((RegisterId)command)
			{
			case RegisterId.Folder:
				project.AddVirtualFolder(target, ProjectBase.FolderType.Folder, null, itemName);
				break;
			case RegisterId.Project2:
				project.AddVirtualFolder(target, ProjectBase.FolderType.Project, null, itemName);
				break;
			}
		}
		else if (command is ActionValue && (ActionValue)command == ActionValue.FolderImport)
		{
			((ITargetAdapter<TargetType>)project).Handler.WriteTarget(target, ChangeInfo.Added);

			FolderImportWindow.CMakeContext cmakeContext = new FolderImportWindow.CMakeContext { CreateNewTarget = false, HideIncludeSetting = true };
			FolderImportWindow.Parameters parameters = FolderImportWindow.Run((project as ProjectBase)?.RemoteHost, DefaultFolder, null, cmakeContext);

			// Every file found under the imported folder becomes a node relative to DefaultFolder,
			// using the ImportedFolder order.
			string[] files = parameters.Contents.AllFilesRecursively;
			DebugContext itemContext = new DebugContext(DefaultFolder, ItemSortOrder.ImportedFolder);
			ChildItemNode[] items = DataExtensions.ArraySelect<string, ChildItemNode>(files, itemContext.CreateItem);
			IDisposable fileCopier = null;
			if (files != null && files.Length != 0)
				fileCopier = project.CreatePathScope(PathTransform.ToRemote, files);

			using (fileCopier)
			using (BuildSession session = new BuildSession())
			{
				((ITargetAdapter<TargetType>)project).Handler.WriteFolders(target, items, session, VirtualFolder, AddOptions.Target);
			}
		}
	}

	bool? CommandHandlerBase.QueryCommandState(object command) => CanHandleCommand(command);

	/// <summary>
	/// Returns null for any command outside the five handled ones, so the result is a bool only for
	/// recognized commands.
	/// </summary>
	public virtual bool? CanHandleCommand(object command)
	{
		if (command is ResultCode)
		{
			var code = (ResultCode)command;
			if (code == ResultCode.AddNewItem || code == ResultCode.AddExistingItem)
				return project.IsTargetEditable(target);
			return null;
		}

		if (command is RegisterId)
		{
			var id = (RegisterId)command;
			// The Folder and Project2 states are whatever TryGetVirtualFolder returns for that
			// folder type.
			if (id == RegisterId.Folder)
				return project.TryGetVirtualFolder(target, ProjectBase.FolderType.Folder, out _, false);
			if (id == RegisterId.Project2)
				return project.TryGetVirtualFolder(target, ProjectBase.FolderType.Project, out _, false);
			return null;
		}

		if (command is ActionValue)
		{
			// Folder import also requires the Admin feature flag, not just an editable target.
			if ((ActionValue)command == ActionValue.FolderImport)
				return project.IsTargetEditable(target) && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
			return null;
		}

		return null;
	}
}

abstract class SourceFileItemBase<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, IBrowsable
	where _TargetType: INamedResource
	where _IconIndexType: struct
	where _ProjectType: ProjectBase
{
	/// <summary>
	/// Replaced on each successful MatchesSource call.
	/// </summary>
	protected FileNode projectItem;

	protected abstract bool CanEdit { get; }
	/// <summary>
	/// The returned Scope is disposed by Delete and Rename after the file operation finishes.
	/// </summary>
	protected abstract FileOperation PrepareDelete(FileNode item, bool permanent);
	protected abstract FileOperation PrepareRename(FileNode item, string newName);

	public FileNode Item => projectItem;
	public object ParentObject => null;

	public SourceFileItemBase(_ProjectType project, FileNode item, IProjectBuilder<_ProjectType> projectTreeCommands) : base(project, projectTreeCommands, false)
	{
		Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers.IItemContext itemContext = item.Category as Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers.IItemContext;
		// For items with a native path, forward slashes are turned into backslashes for the
		// display path. Other items are mapped by the project.
		if (itemContext != null && itemContext.HasNativePath(item))
		{
			string nativePath = item.FullPath.Replace('/', '\\');
			ItemPath = new FilePath(item.FullPath, nativePath, false);
		}
		else
			ItemPath = project.GetFilePath(item.FullPath);

		Source = ItemCategory.Normal;
		// Called to set Metadata and projectItem from the constructor's item. Its result is
		// ignored here.
		MatchesSource(item);
	}

	public override bool MatchesSource(object item)
	{
		var data = item as FileNode;
		FilePath thisPath = ItemPath;
		if (!thisPath.IsSamePath(data?.FullPath))
			return false;

		// Order is unboxed into _IconIndexType, so its runtime type must be exactly that type, or
		// the cast throws InvalidCastException.
		Metadata = (_IconIndexType)(object)data.Order;
		projectItem = data;
		return true;
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "Source File Properties");
	}

	/// <summary>
	/// Applies only to .ui files, and returns true only when the designer process was started.
	/// </summary>
	public override bool Validate2()
	{
		if (ItemPath.DisplayPath?.EndsWith(".ui", StringComparison.InvariantCultureIgnoreCase) ?? false)
		{
			// The prompt appears only when no designer location is stored; if the user answers No,
			// the designer is not launched.
			if (string.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.Common.Tools.QtDesignerLocation) &&
				MessageDialogs.AskYesNo("In order to edit the .ui files, please install Qt Designer. Would you like to specify its location now?", new object[0]))
			{
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.Filter = "Qt Designer|designer.exe";
				ofd.Title = "Locate Qt Designer";
				// Cancelling the dialog returns false without saving a location.
				if (ofd.ShowDialog() != true)
					return false;
				HostHelpers.AppServices.AppSettings.Common.Tools.QtDesignerLocation = ofd.FileName;
				HostHelpers.AppServices.AppSettings.Save();
			}
			// Checked again because a No answer leaves the setting empty.
			if (string.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.Common.Tools.QtDesignerLocation))
				return false;
			// The path is quoted so that spaces survive as a single argument.
			Process.Start(HostHelpers.AppServices.AppSettings.Common.Tools.QtDesignerLocation, "\"" + ItemPath.DisplayPath + "\"");
			return true;
		}
		return false;
	}

	public virtual ConfigureResult ItemKind
	{
		get
		{
			if (!CanEdit)
				return ConfigureResult.ReadOnly;
			return ConfigureResult.Editable;
		}
	}

	public bool Toolchain => CanEdit;
	public string Items => null;

	/// <summary>
	/// PrepareDelete runs first and the scope is disposed last. A non-permanent delete only goes
	/// through those two steps.
	/// </summary>
	public void Delete(bool permanent)
	{
		FileOperation fileRemoval = PrepareDelete(projectItem, permanent);

		if (permanent)
		{
			FilePath osPath = Project.GetFilePath(projectItem.FullPath);
			// The local file system is used when the path is local or the project has no remote
			// file system.
			if (osPath.Kind == PathKind.Local || Project.RemoteFileSystem == null)
			{
				if (File.Exists(osPath.DisplayPath))
				{
					// Attributes are reset so that a read-only file can still be deleted.
					File.SetAttributes(osPath.DisplayPath, FileAttributes.Normal);
					File.Delete(osPath.DisplayPath);
				}
			}
			else
				Project.RemoteFileSystem.DeleteFile(osPath.DisplayPath);
		}

		fileRemoval.Scope?.Dispose();
	}

	/// <summary>
	/// ItemPath is refreshed from projectItem.FullPath after the scope is disposed, so it reflects
	/// any update made during the rename.
	/// </summary>
	public void Rename(string name)
	{
		FileOperation renameData = PrepareRename(projectItem, name);

		if (renameData.Source.Kind == PathKind.Local || Project.RemoteFileSystem == null)
			File.Move(renameData.Source.DisplayPath, renameData.Target.DisplayPath);
		else
			Project.RemoteFileSystem.WriteText(renameData.Source.DisplayPath, renameData.Target.DisplayPath);

		renameData.Scope?.Dispose();

		ItemPath = Project.GetFilePath(projectItem.FullPath);
	}

	public virtual void OnRenamed(string name)
	{
	}

	/// <summary>
	/// Exposes the node's name, type and paths as browsable properties.
	/// </summary>
	public class BrowseObject
	{
		SourceFileItemBase<_ProjectType, _IconIndexType, _TargetType> _Item;

		public BrowseObject(SourceFileItemBase<_ProjectType, _IconIndexType, _TargetType> sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => ((IProjectNode2)_Item).Label;
		public string Type => "Source File";
		public string FullPath => _Item.ItemPath.Path;
		public string LocalPath => _Item.ItemPath.DisplayPath;
		/// <summary>
		/// Null when no FileNode has been bound yet.
		/// </summary>
		public string RelativePath => _Item.projectItem?.RelativePath;
	}
}
