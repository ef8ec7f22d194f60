/*
 * Manages the "Natvis Files" group node, whose children come from the represented item's
 * GenerateChildItems. The node is its own selection, drag and command handler. Adding existing
 * files opens a multi-select file dialog. Adding a new item runs the new-item window and writes a
 * minimal AutoVisualizer file. Both routes end in AddNatvisFileVariableReferences. Each change to
 * the NatvisFiles list is saved through the owner. Additions and removals then call MatchesState
 * to refresh the children, while a rename changes the record's path directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Dravidor;
using VisualGDB.Common_GUI.WPF;
using v01 = CMakeServerClient;

class NatvisFilesItem: GroupItem<ze1.p3>, ICommandHandler, nj1, AddNewProjectItemWindow.INewProjectWindowItemCallbacks, IBrowsable
{
	public object CommandKey => null;

	public NatvisFilesItem(ze1 owner, ze1.p3 ri) : base(owner, "Natvis Files", ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open, ri)
	{
		_SelectionCallback = this;
		_DragCallback = this;
		AccessStrategy = new ProjectPath("cmake://natvis_files");
	}

	protected override string GetProjectLabel(ze1.p3 list) => _owner.ProjectSubsystem?.ProjectName;
	protected override IEnumerable<BuildRequest3> GetChildItems(ze1.p3 ri) => ri.GenerateChildItems(this).ToArray();

	/// <summary>
	/// Only the two add commands are claimed; every other key returns null.
	/// </summary>
	public bool? QueryCommandState(object commandKey)
	{
		switch(commandKey)
		{
			case sf2.AddExistingItem:
			case sf2.AddNewItem:
				return true;
			default:
				return null;
		}
	}

	public void ExecuteCommand(EventSender sender, object commandKey)
	{
		switch (commandKey)
		{
			case sf2.AddExistingItem:
				// The dialog starts in the project file's directory and admits only *.natvis
				// files.
				var ofd = new OpenFileDialog{Filter = "Natvis files (*.natvis)|*.natvis", InitialDirectory = Path.GetDirectoryName(_owner.ProjectPath), Title = "Add Natvis files", Multiselect = true};
				if (ofd.ShowDialog() == true)
					AddNatvisFileVariableReferences(ofd.FileNames);
				break;
			case sf2.AddNewItem:
				var result = AddNewProjectItemWindow.Run(new[] {new AddNewProjectItemWindow.Item{Name="Debugger Visualization File", FileNameBase = "natvis.natvis", Type = AddNewProjectItemWindow.ItemType.GenericFile }},  Path.GetDirectoryName(_owner.ProjectPath), this);
				AddNewProjectItem(result);
				break;
		}
	}

	void AddNatvisFileVariableReferences(string[] fileNames)
	{
		var dir = Path.GetDirectoryName(_owner.ProjectPath);
		// Selected paths are converted relative to the project directory before the Contains
		// check, so the check compares them in the same form as stored entries and skips any
		// already listed.
		_RepresentedItem.NatvisFiles.AddRange(fileNames.Select(n => uq1.ConvertPath(dir, n, false)).Where(n => !_RepresentedItem.NatvisFiles.Contains(n)));
		_owner.SaveNatvisFiles(_RepresentedItem);
		MatchesState(_RepresentedItem);
	}

	void AddNewProjectItem(AddNewProjectItemWindow.RunResult result)
	{
		var path = Path.Combine(result.Location, result.FinalName);
		// The new file holds only an empty AutoVisualizer root in the natvis namespace and is
		// written before it is referenced.
		File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AutoVisualizer xmlns=\"http://schemas.microsoft.com/vstudio/debugger/natvis/2010\">\n</AutoVisualizer>");
		AddNatvisFileVariableReferences(new[] { path });
	}

	public void RemoveNatvisFile(TreeItemRecord treeItem)
	{
		// Matching uses an invariant-culture comparison, which is case-sensitive. Saving and
		// refreshing happen only when at least one entry was removed.
		if (_RepresentedItem.NatvisFiles.RemoveAll(n => StringComparer.InvariantCulture.Compare(n, treeItem.Path) == 0) > 0)
		{
			_owner.SaveNatvisFiles(_RepresentedItem);
			MatchesState(_RepresentedItem);
		}
	}

	public FileRename RenameNatvisFile(TreeItemRecord from, string newFileName)
	{
		for(int i=0;i<_RepresentedItem.NatvisFiles.Count; i++)
			if (StringComparer.InvariantCulture.Compare(_RepresentedItem.NatvisFiles[i], from.Path) == 0)
			{
				var oldPath = _RepresentedItem.NatvisFiles[i];
				var path = oldPath;
				// Only the last segment is replaced and its separator is kept: 'vis/a.natvis'
				// renamed to 'b.natvis' becomes 'vis/b.natvis', while a bare 'a.natvis' becomes
				// 'b.natvis'.
				int idx = path.LastIndexOfAny(new[] {'\\', '/'});

				if (idx == -1)
					path = newFileName;
				else
					path = path.Substring(0, idx + 1) + newFileName;

				_RepresentedItem.NatvisFiles[i] = path;
				from.ChangePath(path);
				_owner.SaveNatvisFiles(_RepresentedItem);
				// Both the old and new stored paths are resolved through the item's references
				// before being turned into project paths.
				return new FileRename
				{
					OldRelativePath = ProjectPath.FromAbsolutePath(_RepresentedItem.References.Resolve(oldPath)),
					NewRelativePath = ProjectPath.FromAbsolutePath(_RepresentedItem.References.Resolve(path)),
				};
			}
		// With no matching entry the default FileRename is returned and nothing is saved.
		return default(FileRename);
	}

	public bool NatvisFileExists(string absolutePath)
	{
		return File.Exists(_RepresentedItem.References.Resolve(absolutePath));
	}

	public string GetUniqueItemName(string hint, string extension)
	{
		return _owner.GenerateUniqueName(hint, extension, true);
	}

	public string BrowseForFolder(string hint)
	{
		// The hint serves as both path arguments; only the chosen final file name is returned.
		return _owner.PromptForPath(new ProjectPath(hint, hint, false)).FinalFileName;
	}

	public bool AllowsDrop(object commandKey)
	{
		return true;
	}
}
