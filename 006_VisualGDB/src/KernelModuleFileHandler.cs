using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// Keeps a kernel module project's Makefile in step with file adds, renames, removals and module
/// renames, and records those edits so the next parse can be patched before the Makefile is
/// re-read.
/// </summary>
class KernelModuleFileHandler : ITargetWriter<ItemNode>
{
	/// <summary>
	/// Files added since the last refresh. ApplyPendingChanges inserts them into a freshly parsed
	/// model so they show up without waiting for a rebuild.
	/// </summary>
	private List<ChildItemNode> AddedFiles = new List<ChildItemNode>();
	/// <summary>
	/// Keyed by the old full path. A null NewPath marks a deletion, and any other value is the
	/// renamed path.
	/// </summary>
	private Dictionary<string, PathOverride> ModifiedPaths = new Dictionary<string, PathOverride>();
	private string NewModuleName;
	private bool ProjectIsBeingRefreshed;
	private readonly KernelProject ParentHandler;

	class PathOverride
	{
		public string NewPath;
	}

	/// <summary>
	/// Wraps a single variable assignment from the Makefile. Every write is pushed straight back
	/// into the editor lines it came from.
	/// </summary>
	private class MakefileAssignment
	{
		private ConfigEditorOptions _Line;
		private Makefile.VariableLine _Assignment;

		public MakefileAssignment(ConfigEditorOptions line, Makefile.VariableLine assignment)
		{
			_Line = line;
			_Assignment = assignment;
		}

		public string Value
		{
			get { return _Assignment.GetRawValue(); }
			set { _Assignment.SetValue(value); Invalidate(); }
		}

		public List<string> GetItems() { return _Assignment.GetValueList(); }

		public void SetItems(IEnumerable<string> items)
		{
			_Assignment.SetValue(MakefileFormatter.JoinItems(items, MaxMakefileItemsPerLine));
			Invalidate();
		}

		/// <summary>
		/// Splits on '\n' and trims a trailing '\r', so CRLF and LF Makefiles both give one clean
		/// entry per line.
		/// </summary>
		void Invalidate()
		{
			_Line.CommitModifiedLines(_Assignment.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray());
		}
	}

	/// <summary>
	/// Read from the registry on every access, so a changed setting takes effect without a restart.
	/// It defaults to 0 when unset.
	/// </summary>
	static int MaxMakefileItemsPerLine { get { return new RegistryStore("Settings").GetIntValue("MaxMakefileItemsPerLine", 0); } }

	public KernelModuleFileHandler(KernelProject parentHandler)
	{
		ParentHandler = parentHandler;
	}

	/// <summary>
	/// Throws when the variable is missing, because edits can only be made to a Makefile that keeps
	/// the generated structure. Only the first assignment of the name is used.
	/// </summary>
	MakefileAssignment FindComponent(string makefilePath, string variableName)
	{
		var backend = ParentHandler.FileLoader;
		var changes = backend.GetFileState(ParentHandler.GetFilePath(makefilePath).ToLocation(), true);
		string[] lines = changes.Lines;

		Makefile makefile = new Makefile(makefilePath, lines);
		var item = makefile.Lines.FirstOrDefault(f => (f as Makefile.VariableLine)?.Name == variableName) as Makefile.VariableLine;
		if (item == null)
			throw new Exception("Failed to locate a line assigning " + variableName + " in " + makefilePath + ". Please ensure your Makefile follows the VisualKernel-created structure.");
		// Takes the whole span of the assignment, since it may run over several continuation
		// lines. The end column is the length of the last line.
		var line = changes.GetEditRange(new TextRange(new SourceCoordinates(item.StartLine, 0), new SourceCoordinates(item.Endline, lines[item.Endline].Length)));
		// The text is parsed again on its own, so -1 line numbers mark it as detached from the
		// file.
		var assignment = new Makefile.VariableLine(string.Join("\n", line.ReadLines()), -1, -1);
		return new MakefileAssignment(line, assignment);
	}

	/// <summary>
	/// Returns null for non-module items, for a missing variable, and for any failure while reading
	/// the Makefile.
	/// </summary>
	public string GetModuleName(ItemNode project)
	{
		try
		{
			var makefile = PathHelper.CombinePaths(PathHelper.GetDirectoryName(project.ProjectFilePath), "Makefile");
			if (project is ItemNode.KernelModuleItem)
			{
				string text = ParentHandler.FileLoader.GetName(ParentHandler.GetFilePath(makefile).ToLocation());
				var line = new Makefile(makefile, text.Split('\n')).Lines.FirstOrDefault(l => (l as Makefile.VariableLine)?.Name == "KERNEL_MODULE_NAME") as Makefile.VariableLine;
				return line?.GetRawValue();
			}
		}
		catch
		{
		}
		return null;
	}

	public string SetModuleName(ItemNode project, string value)
	{
		var makefile = PathHelper.CombinePaths(PathHelper.GetDirectoryName(project.ProjectFilePath), "Makefile");
		var module = project as ItemNode.KernelModuleItem;
		if (module != null)
		{
			FindComponent(makefile, "KERNEL_MODULE_NAME").Value = value;
			// The extension is stripped, so a value like "hello.ko" gives the target path "hello".
			NewModuleName = PathHelper.GetFileNameWithoutExtension(value);
			ChildItemNode target;
			module.Model.Output = target = module.Model.Output.WithPath(NewModuleName);
			if (target == null)
				return null;
			return target.RelativePath;
		}

		return null;
	}

	/// <summary>
	/// An empty arg2 means the file is being removed, and any other value is its new file name.
	/// Only module projects get their object list edited; for other projects the user is asked to
	/// edit the Makefile by hand.
	/// </summary>
	public FileOperation ChangeObjectFile(ItemNode project, SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode item, string arg2)
	{
		if (ProjectIsBeingRefreshed)
			throw new Exception("This project is currently being refreshed and cannot be edited");
		var makefile = PathHelper.CombinePaths(PathHelper.GetDirectoryName(project.ProjectFilePath), "Makefile");
		string relativePath = item.RelativePath;

		if (project is ItemNode.KernelModuleItem)
		{
			var listSetting = FindComponent(makefile, "KERNEL_MODULE_OBJECT_FILE_LIST");

			// Entries are matched as object files, so "src/foo.c" is looked up as "src/foo.o".
			string objectFile = PathHelper.ChangeExtension(relativePath, ".o");

			var items = listSetting.GetItems();
			int index = items.IndexOf(objectFile);
			if (index == -1)
				throw new Exception("Could not find " + relativePath + " in KERNEL_MODULE_OBJECT_FILE_LIST.");

			if (String.IsNullOrEmpty(arg2))
				items.RemoveAt(index);
			else
				items[index] = PathHelper.CombinePaths(PathHelper.GetDirectoryName(items[index]), PathHelper.ChangeExtension(arg2, ".o"));
			listSetting.SetItems(items);
		}
		else
		{
			ReloadMakefiles(project, item.RelativePath);
			MessageDialogs.ShowInfo("Solution Explorer updated. Please edit the Makefile to reflect the changes.");
		}

		FileOperation op;
		if (!arg2.IsNullOrEmpty())
		{
			var newPath = new ProjectPath(relativePath, null) { FileName = arg2 };
			op = default(FileOperation);
			op.Source = ParentHandler.GetFilePath(project.BaseDirectory + "/" + relativePath);
			op.Target = ParentHandler.GetFilePath(project.BaseDirectory + "/" + newPath.ToString());
			// A rename scope is opened only when no transaction is already pending, so nested
			// operations share the outer one.
			if (ParentHandler.PendingTransaction == null)
				op.Scope = ParentHandler.CreateRenameScope(op.Source.DisplayPath, op.Target.DisplayPath);
			ModifiedPaths.GetOrInsertNew(op.Source.Path).NewPath = newPath.ToString();
			item.ExtendPath(newPath.ToString(), true);
			return op;
		}

		op = default(FileOperation);
		op.Source = ParentHandler.GetFilePath(project.BaseDirectory + "/" + relativePath);
		op.Target = default(FilePath);
		if (ParentHandler.PendingTransaction == null)
			op.Scope = ParentHandler.CreatePathScope(PathTransform.Delete, new string[] { op.Source.DisplayPath });
		// A null NewPath records the deletion, and ApplyPendingChanges then drops this input from
		// the parsed model.
		ModifiedPaths.GetOrInsertNew(op.Source.Path).NewPath = null;
		ParentHandler.ReconfigureSafely();
		return op;
	}

	/// <summary>
	/// Falls back to the project location when the project file path has no directory part.
	/// </summary>
	private string GetProjectFolderOrCurrent(ItemNode project)
	{
		string dir = PathHelper.GetDirectoryName(project.ProjectFilePath);
		if (string.IsNullOrEmpty(dir))
			return ParentHandler.ProjectLocation.Path;
		return dir;
	}

	/// <summary>
	/// Only .c files go into the object list, but every file not already listed is still tracked
	/// for the tree. Errors are shown to the user and not rethrown.
	/// </summary>
	public void WriteFolders(ItemNode project, ChildItemNode[] files, BuildSession undoAction, VirtualSourceFolder fldr, AddOptions options = AddOptions.Default)
	{
		if (ProjectIsBeingRefreshed)
			throw new Exception("This project is currently being refreshed and cannot be edited");

		var baseFolder = GetProjectFolderOrCurrent(project);

		var workingProperties = new DebugContext(baseFolder, ItemSortOrder.NotIntercepted);

		var makefile = PathHelper.CombinePaths(baseFolder, "Makefile");

		try
		{
			if (project is ItemNode.KernelModuleItem)
			{
				var listSetting = FindComponent(makefile, "KERNEL_MODULE_OBJECT_FILE_LIST");
				var items = listSetting.GetItems();

				foreach (var f in files)
				{
					var item = PathHelper.ChangeExtension(f.RelativePath, ".o");

					if (!items.Contains(item))
					{
						AddedFiles.Add(workingProperties.Create(f.RelativePath));
						if (f.RelativePath.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase))
							items.Add(item);
					}
				}

				listSetting.SetItems(items);

				ParentHandler.ReconfigureSafely();
			}
			else
			{
				foreach (var f in files)
					AddedFiles.Add(workingProperties.Create(f.RelativePath));

				// Deferred until source parsing starts, so the Makefiles are re-read after the
				// files exist on disk.
				undoAction.StartParsingSourceFiles += () =>
				{
					ReloadMakefiles(project, files.Select(f => f.FullPath).ToArray());
					MessageDialogs.ShowInfo("File(s) added to Solution Explorer. Please edit the corresponding Makefile manually to include them in build.");
				};
				ParentHandler.ReconfigureSafely();
			}
		}
		catch (Exception ex)
		{
			MessageDialogs.ShowException("{0}.\nPlease try adding the source file manually.", ex, MessageBoxButtons.OK);
		}
	}

	/// <summary>
	/// Re-reads each distinct Makefile beside the given files, so several files in one folder
	/// reload it only once. All failures are ignored.
	/// </summary>
	private void ReloadMakefiles(ItemNode project, params string[] item)
	{
		try
		{
			var baseFolder = GetProjectFolderOrCurrent(project);

			HashSet<string> makefiles = new HashSet<string>();

			foreach (var i in item)
			{
				var f = PathHelper.CombinePaths(baseFolder, i);
				makefiles.Add(PathHelper.CombinePaths(PathHelper.GetDirectoryName(f), "Makefile"));
			}

			foreach (var f in makefiles)
			{
				try
				{
					ParentHandler.FileLoader.GetFileState(ParentHandler.GetFilePath(f).ToLocation(), true);
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
	}

	public void WriteTarget(ItemNode project, ChangeInfo changes)
	{
	}

	/// <summary>
	/// Pending edits are discarded only once a refresh has begun, because the refreshed parse will
	/// then reflect the Makefile itself.
	/// </summary>
	internal void ResetPendingState()
	{
		if (ProjectIsBeingRefreshed)
		{
			ProjectIsBeingRefreshed = false;
			AddedFiles.Clear();
			ModifiedPaths.Clear();
			NewModuleName = null;
		}
	}

	/// <summary>
	/// Returns the input unchanged when nothing is pending. Otherwise it works on a clone, so the
	/// cached model is never altered.
	/// </summary>
	internal ItemNode.CodeModelHolder ApplyPendingChanges(ItemNode.CodeModelHolder parsed)
	{
		if (parsed == null || (AddedFiles.Count == 0 && ModifiedPaths.Count == 0 && NewModuleName == null))
			return parsed;
		else
		{
			parsed = parsed.Clone();
			if (parsed.Model != null)
			{
				// New inputs borrow the argument sets of the first existing rule, or use none when
				// the model has no inputs.
				IEnumerable<BuildGraph.CommandArgumentSet> target = parsed.Model.Inputs.FirstOrDefault().Rule?.ArgumentSets ?? new BuildGraph.CommandArgumentSet[0];
				for (int i = 0; i < parsed.Model.Inputs.Count; i++)
				{
					PathOverride mr;
					if (ModifiedPaths.TryGetValue(parsed.Model.Inputs[i].Rule?.Input?.FullPath ?? "", out mr))
					{
						if (mr.NewPath == null)
							parsed.Model.Inputs.RemoveAt(i--);
						else
							parsed.Model.Inputs[i].Rule.Input = parsed.Model.Inputs[i].Rule.Input.WithPath(mr.NewPath);
					}
				}

				foreach (var f in AddedFiles)
					if (parsed.Model.Inputs.FirstOrDefault(r => r.Rule?.Input?.MatchesPath(f.FullPath) == true).Input == null)
						parsed.Model.Inputs.Add(new BuildGraph.BuildInput(new BuildGraph.BuildCommand(f, f, target)));

				if (NewModuleName != null)
					parsed.Model.Output = parsed.Model.Output.WithPath(NewModuleName);
			}

			return parsed;
		}
	}

	/// <summary>
	/// While this is set, file add and rename or remove operations throw until ResetPendingState
	/// clears it.
	/// </summary>
	public void BeginRefresh()
	{
		ProjectIsBeingRefreshed = true;
	}
}
