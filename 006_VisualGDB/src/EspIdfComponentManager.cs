/*
 * Manages the ESP-IDF components of a project by editing make variables in the top-level Makefile
 * and in each component's component.mk. Adding or removing a component rewrites SRCDIRS in the
 * Makefile and updates KnownComponentCompileDirectories, which AttachFileData copies onto each
 * IdfTargetGroup and ClearFolderData empties. Edits inside a component (deleting a file, renaming
 * or deleting a folder, adding files from new folders) go through GetComponentInfo to find its
 * component.mk and then change COMPONENT_SRCDIRS through GetMakefileVariable. All makefile
 * documents are loaded through FileDB, which CreateScope also passes to the property engine built
 * from component.prop, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

partial class EspIdfComponentManager : FolderNodeBase
{
	/// <summary>
	/// With createNew set, asks for a name and location and writes a stub .cpp plus a component.mk;
	/// otherwise lets the user pick an existing component.mk, and an empty choice throws
	/// OperationCanceledException. Either way the component's folder is then put on SRCDIRS if
	/// needed and the project is saved.
	/// </summary>
	public void AddComponent(ComponentTreeNode seed, bool createNew)
	{
		var makefile = seed.GroupData?.Context ?? throw new Exception("Failed to locate the primary makefile for the current target");
		var tg = seed.RelatedTargetGroup as IdfTargetGroup ?? throw new Exception("Not an ESP-IDF target group");
		// Reference comparison: the seed's group data must be the very object at the root of its
		// IdfTargetGroup, so components can only be added from the main target node.
		if ((object)seed.GroupData != (object)tg.RootNode?.Data)
			throw new Exception("Can only add new components to the main target");
		var mk = GetMakefile(Host.FindRelative(makefile.FindRelative("Makefile")));
		var varValue = ((ConfigEditorContext)mk).GetValue("EXTRA_COMPONENT_DIRS");
		// The EXTRA_COMPONENT_DIRS entries serve twice: to choose the default destination folder
		// and, further down, to decide whether SRCDIRS needs a new entry.
		var folders = varValue.ToPaths();
		string FixupLocation(string s)
		{
			return Host.FindRelative(makefile.FindRelative(s)).DisplayPath;
		}

		ChildItemNode targetFile;
		if (createNew)
		{
			// The default destination is the first EXTRA_COMPONENT_DIRS entry that contains no "$"
			// and exists on disk, where a Directory.Exists exception counts as missing. If no
			// entry qualifies, the "components" folder next to the Makefile is used.
			var destPath = folders.Where(f => !f.Contains("$")).Select(FixupLocation).FirstOrDefault(f => { try { return Directory.Exists(f); } catch { return false; } }) ?? Host.FindRelative(makefile.FindRelative("components")).DisplayPath;
			var result = AddNewProjectItemWindow.Run(new []
			{
				new AddNewProjectItemWindow.Item()
				{
					Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component"
				},
			}, destPath, new ProjectItemCallbacks<CheckoutPathResolver>(Host));
			var newFolder = Path.Combine(result.Location, result.FinalName);
			Directory.CreateDirectory(newFolder);
			var newMakefile = Path.Combine(newFolder, "component.mk");
			// This check runs after CreateDirectory, so an existing folder is reused, but an
			// existing component.mk aborts before any file is written.
			if(File.Exists(newMakefile))
				throw new Exception(newMakefile + " already exists");
			// The stub source is named after the component, e.g. "Foo" gives Foo/Foo.cpp.
			var newSource = Path.Combine(newFolder, result.FinalName + ".cpp");
			File.WriteAllText(newSource, "//TODO: add code for your component here");
			Host.FileHost.Select(new SourcedPath(newSource), true);
			File.WriteAllText(newMakefile, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			// The new component.mk is looked up relative to the Makefile's folder, in the
			// forward-slash form that MakeRelativePath returns.
			targetFile = makefile.GetItem(MakeRelativePath(Host.FindRelative(makefile.FolderPath).DisplayPath, newMakefile));
		}
		else
		{
			var choice = Host.AskUserToSelectMakefile(Host.FindRelative(makefile.FindRelative("components")), "ESP-IDF Component Makefiles|component.mk", Host.FindRelative(makefile.FolderPath), out string[] _);
			targetFile = choice?.FirstOrDefault();
			if(targetFile == null)
				throw new OperationCanceledException();
		}
	    
	    // Example: "libs/foo/component.mk" gives newSrc "libs/foo" and a parent of "libs", so
	    // "libs/foo" is appended to SRCDIRS. With "components/foo/component.mk" the parent is
	    // "components" and SRCDIRS is left alone, as it is when the parent is listed in
	    // EXTRA_COMPONENT_DIRS.
	    var newSrc = PathHelper.GetDirectoryName(targetFile.RelativePath);
        var newSrcOneLevelUp = PathHelper.GetDirectoryName(newSrc);
        if ((newSrcOneLevelUp != "components" && !folders.Contains(newSrcOneLevelUp)))
        {
                var record = mk.GetVariable("SRCDIRS", Makefile.AssignmentKind.Append, true, null, ExecutionMode.Sequential);
                record.Content = record.Content.AddPaths(new[] { newSrc }); 
        }

	    // Only the last path segment ("foo") is recorded; AttachFileData publishes these names as
	    // CompilerTargetNames.
	    KnownComponentCompileDirectories.Add(PathHelper.GetFileName(newSrc));
		Host.SaveAndNotifyDependents(true);

	}

	/// <summary>
	/// Installed components are refused. Without physical deletion the folder must already be
	/// listed in SRCDIRS, otherwise an exception tells the user to remove it manually; with
	/// deletion the folder is removed from disk first. The SRCDIRS entry is then removed and the
	/// target's folder data is marked dirty before saving.
	/// </summary>
	public void RemoveComponent(ComponentNode component, bool deletePhysically)
	{
		if (component.IsInstalled())
			throw new Exception("Cannot delete internal ESP-IDF components.");
		var makefile = (component?.RelatedTargetGroup?.RootNode?.Data as DebugSymbolInfo)?.Context ?? throw new Exception("Failed to locate the primary makefile for the current target");
		var mk = GetMakefile(Host.FindRelative(makefile.FindRelative("Makefile")));
		var componentDir = Host.FindRelative(component.Package.Root.FolderPath).DisplayPath;
		// The folder is made relative to the Makefile with forward slashes, the same form
		// AddComponent writes, so Contains and RemovePaths can match the SRCDIRS entry.
		var relativeDir = MakeRelativePath(Host.FindRelative(makefile.FolderPath).DisplayPath, componentDir);
		var srcDirs = ((ConfigEditorContext)mk).GetValue("SRCDIRS").ToPaths();
		if (!deletePhysically && !srcDirs.Contains(relativeDir))
			throw new Exception("SRCDIRS does not contain " + relativeDir + ". Please try removing the component manually or delete it physically.");
		if (deletePhysically)
			PackageDownloader.DeleteDirectory(componentDir);
		var record = mk.GetVariable("SRCDIRS", Makefile.AssignmentKind.Append, true, null, ExecutionMode.Sequential);
		record.Content = record.Content.RemovePaths(new[] { relativeDir });
		GetOrCreateFolderData(GetTargetPath(component)).IsDirty = true;
		Host.SaveAndNotifyDependents(true);
	}

	/// <summary>
	/// Loads the makefile through FileDB and returns an editor for one variable, by default an
	/// Append assignment in Parallel mode.
	/// </summary>
	public EspIdfSettingsEditor GetMakefileVariable(FilePath makefilePath, string variableName, string defaultValue = null, Makefile.AssignmentKind kind = Makefile.AssignmentKind.Append, ExecutionMode mode = ExecutionMode.Parallel)
	{
		var mk = GetMakefile(makefilePath);
		return mk.GetVariable(variableName, kind, true, defaultValue, mode);
	}

	public MakefileDocument GetMakefile(FilePath path)
	{
		return FileDB.LoadFile(path);
	}

	public EspIdfComponentManager(CheckoutPathResolver host) : base(host)
	{
		KnownComponentCompileDirectories = new HashSet<string>();
		ComponentEditor = new ComponentMkEditor();
		Host = host;
		// FileDB creates a MakefileDocument for each path it is asked to load.
		FileDB = new EditableFileCache<MakefileDocument, EspIdfSettingsEditor, ValueEntry>(host, (catalog, path) => new MakefileDocument(catalog, path));
	}

	/// <summary>
	/// Folder data is keyed by the main region title of a ComponentTreeNode, or by the node's own
	/// title for any other target.
	/// </summary>
	protected override string GetTargetPath(BuildTargetNode target)
	{
		return (target as ComponentTreeNode)?.GroupData?.MainRegion?.Title ?? target?.Title;
	}

	private static BuildGraph.BuildNode GetComponentNode(BuildTargetNode target)
	{
		// A ComponentTreeNode maps to its main region, a ComponentNode to its graph node; anything
		// else yields null, which GetComponentInfo turns into an exception.
		return (target as ComponentTreeNode)?.GroupData?.MainRegion ?? (target as ComponentNode)?.GraphNode;
	}

	public ComponentInfo GetComponentInfo(BuildTargetNode c)
	{
		var info = GetComponentNode(c);
		if (info == null)
			throw new Exception("Failed to locate the component containing " + c?.Title);
		return CreateComponentInfo(info);
	}

	public ComponentInfo CreateComponentInfo(BuildGraph.BuildNode info)
	{
		// The node's graph must be a ComponentRecord; its component.mk is taken to sit at the
		// record's root folder.
		var cs = info.Graph as ComponentRecord ?? throw new System.Exception("Could not locate an IDF component record");
		var root = cs.Root.FolderPath;
		var path = Host.FindRelative(PathHelper.Combine(root, "component.mk"));
		return new ComponentInfo() { Node = info, Record = cs, RootPath = root, MakefilePath = path };
	}

	/// <summary>
	/// A non-null newName is a rename, handled by extending the file's path. Otherwise the file is
	/// being deleted: the user confirms, the file is removed from disk, and if it was the last
	/// source in its folder that folder is either dropped from COMPONENT_SRCDIRS or kept in the
	/// folder data.
	/// </summary>
	protected override void PrepareTransfer(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, string newName, bool copy, out bool handled)
	{
		if (newName != null)
		{
			file.ExtendPath(newName, false);
			handled = true;
			return;
		}

		handled = false;
		var info = GetComponentInfo(file.Category as BuildTargetNode);
		var folder = PathHelper.GetDirectoryName(file.FullPath);
		// Other secondary inputs of the same component in the same folder, compared
		// case-insensitively and excluding the file itself; an empty result means the folder will
		// hold no listed sources.
		var otherFiles = info.Node.GetInputs(BuildGraph.BuildPhase.Secondary)
			.Select(i => i.Rule.Input)
			.Where(f => StringComparer.InvariantCultureIgnoreCase.Compare(PathHelper.GetDirectoryName(f.NaturalPath), folder) == 0)
			.Select(f => f.NaturalPath)
			.Except(new[] { file.FullPath }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string removalPrompt = null;
		string relativeDir = null;
		var rootPath = info.RootPath;
		// Example: root C:/c and folder C:/c/src give relativeDir "src" and a removal prompt; a
		// file in the root itself gives "." and no prompt. No prompt is built when component.mk
		// does not exist.
		if (otherFiles.Length == 0 && File.Exists(info.MakefilePath.DisplayPath))
		{
			relativeDir = MakeRelativePath(Host.FindRelative(rootPath).DisplayPath, Host.FindRelative(folder).DisplayPath);
			if (relativeDir != ".")
				removalPrompt = "Remove '" + relativeDir + "' from source directory list in component.mk";
		}

		var box = new AdvancedMessageBox("'" + file.FullPath + "' will be deleted permanently.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, removalPrompt, new AdvancedMessageBox.ButtonDescription[]
		{
			(AdvancedMessageBox.ButtonDescription)System.Windows.Forms.DialogResult.OK,
			(AdvancedMessageBox.ButtonDescription)System.Windows.Forms.DialogResult.Cancel
		});
		box.ShowDialog();
		// Any result other than OK, including closing the dialog, cancels before anything is
		// deleted.
		if (!(box.PressedButtonResult is System.Windows.Forms.DialogResult pressed && pressed == System.Windows.Forms.DialogResult.OK))
			throw new OperationCanceledException();

		File.Delete(Host.FindRelative(file.FullPath).DisplayPath);
		if (removalPrompt != null)
		{
			// Checked: the folder leaves COMPONENT_SRCDIRS. Unchecked: the folder item is added to
			// the component's FileSet instead.
			if (box.CheckBoxIsChecked)
			{
				var record = GetMakefileVariable(info.MakefilePath, "COMPONENT_SRCDIRS", null, Makefile.AssignmentKind.Append, ExecutionMode.Parallel);
				record.Content = record.Content.RemovePaths(new[] { relativeDir });
				return;
			}

			GetOrCreateFolderData(info.Node.Title).FileSet.Add(new DebugContext(rootPath, ItemSortOrder.Default).GetItem(relativeDir));
		}
	}

	/// <summary>
	/// When GetRelativePath still returns a rooted path (the two paths could not be related), the
	/// workspace form of that path is returned; otherwise backslashes become slashes, e.g.
	/// "components\foo" becomes "components/foo".
	/// </summary>
	private string MakeRelativePath(string baseDir, string path)
	{
		var relative = PathUtils.GetRelativePath(baseDir, path, false);
		if (Path.IsPathRooted(relative))
			return Host.ToWorkspacePath(relative);
		return relative.Replace('\\', '/');
	}

	/// <summary>
	/// A null restOfPath means the folder is deleted, otherwise renamed; "..". is rejected. The
	/// disk change happens first, then COMPONENT_SRCDIRS entries equal to oldName or under the
	/// folder get restOfPath, or null on deletion.
	/// </summary>
	protected override void ApplyFolderRename(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode deleted, string oldName, string restOfPath, ChildItemNode[] childrenBeingDeleted,
		bool isPhysicalFolder)
	{
		if (deleted.RelativePath == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");
		var gm = GetComponentInfo(deleted.Target);
		var mk = GetMakefileVariable(gm.MakefilePath, "COMPONENT_SRCDIRS", null, Makefile.AssignmentKind.Append, ExecutionMode.Parallel);
		var folder = Host.FindRelative(deleted.FullPath).DisplayPath;
		if (restOfPath == null)
			PackageDownloader.DeleteDirectory(folder);
		else
			Directory.Move(folder, PathHelper.ReplaceFileName(folder, PathHelper.GetFileName(restOfPath)));
		var record = mk.Content;
		var paths = record.ToPaths();
		bool changed = false;
		for (int i = 0; i < paths.Length; i++)
		{
			if (paths[i] == oldName)
				paths[i] = restOfPath;
			else if (paths[i].StartsWith(deleted.RelativePath + "/"))
				paths[i] = restOfPath == null ? null : restOfPath + paths[i].Substring(oldName.Length);
			else
				continue;
			changed = true;
		}

		// The variable is written back only when at least one entry matched.
		if (changed)
			mk.Content = ConfigContent.FromPaths(paths);
	}

	public override TargetGroup[] AttachFileData(TargetGroup[] targets)
	{
		// A null array is returned unchanged.
		if (targets == null) return targets;

		var converted = base.AttachFileData(targets);
		// If the base returned the same array instance, a shallow clone is used so a different
		// array is returned; each IdfTargetGroup gets its own snapshot array of the known names.
		if (converted == targets)
		{
			converted = (TargetGroup[])targets.Clone();
		}

		foreach (var newTarget in converted.OfType<IdfTargetGroup>())
			newTarget.CompilerTargetNames = KnownComponentCompileDirectories.ToArray();

		return converted;
	}

	protected override void ClearFolderData()
	{
		base.ClearFolderData();
		KnownComponentCompileDirectories.Clear();
	}

	/// <summary>
	/// Refuses while refreshing. Files whose folder is not the folder of any existing command input
	/// count as outside source folders; for those, the other source files in those folders are
	/// shown for confirmation and the folders are appended to COMPONENT_SRCDIRS relative to
	/// component.mk. All files are then registered under the target, followed by a save or a
	/// background reload.
	/// </summary>
	public override void WriteFolders(BuildTargetNode c, ChildItemNode[] files, BuildSession session, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder vs,
		AddOptions modificationClass = AddOptions.Default)
	{
		if (IsRefreshing)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");
		var root = c.Toolchain ?? throw new Exception("Unknown root source directory for target: " + c.Title);
		// Case-insensitive set of the folders that already hold compiled inputs of this target.
		var rootRelativeFolders = c.Commands.EnsureNotNull().Select(cmd => Host.FindRelative(cmd.Input.NaturalPath).DisplayPath).Select(e => Path.GetDirectoryName(e)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		var nonSrcFiles=files.Where(f => !rootRelativeFolders.Contains(Path.GetDirectoryName(f.NaturalPath))).Select(f=>f.NaturalPath).ToArray();
		IEnumerable<string> newProjectFilePaths;
		if (nonSrcFiles.Length > 0)
		{
			var relativeNonSrcFolders = nonSrcFiles.Select(fn => Path.GetDirectoryName(fn)).Distinct().ToArray();
			var existingFiles = files.Select(f => f.NaturalPath).ToHashSet<string>(null);
			// A folder listed in COMPONENT_SRCDIRS brings in every source file in it, so source
			// files there that were not requested are shown in AddSideEffectsWindow; declining
			// cancels.
			var folderFiles = relativeNonSrcFolders.SelectMany(dir => Directory.GetFiles(dir).Where(f => ProjectBase.IsSourceFile(f))).ToArray();
			var newExtraFiles = folderFiles.Except(existingFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();

			if (newExtraFiles.Length > 0)
				if (HostHelpers.ShowWindowDialog(new AddSideEffectsWindow() {DataContext = newExtraFiles}) != true)
					throw new OperationCanceledException();

			newProjectFilePaths=files.Select(f=>f.NaturalPath).Concat(newExtraFiles);

			var gm = GetComponentInfo(c);
			((IMutableFileHost)Host.FileHost).RequireReferencedFile(gm.MakefilePath.ToLocation(), false);
			var compatibleMakefileFolderPaths = Path.GetDirectoryName(gm.MakefilePath.DisplayPath);
			var newMakefileFolders = relativeNonSrcFolders.Select(f => MakeRelativePath(compatibleMakefileFolderPaths, f)).ToArray();
			var record = GetMakefileVariable(gm.MakefilePath, "COMPONENT_SRCDIRS", null, Makefile.AssignmentKind.Append, ExecutionMode.Parallel);
			record.Content = ConfigContent.Combine(record.Content, newMakefileFolders);
		}
		else
			newProjectFilePaths = files.Select(f => f.NaturalPath);

		var targetPath = GetTargetPath(c);
		RegisterFiles(targetPath, newProjectFilePaths.Select(p => root.GetItem(Host.ToWorkspacePath(p))));

		// A plain save suffices when no new folder was added; otherwise the project reloads in the
		// background.
		if (nonSrcFiles.Length == 0)
			Host.SaveAndNotifyDependents(true);
		else
			Host.ReloadInBackground();
	}

	public override bool TryGetStatus(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, out ConfigureResult wn)
	{
		if (!base.TryGetStatus(file, out wn))
			return false; 

		var name = PathHelper.GetFileName(file.FullPath).ToLower();
		// Files named "makefile" or ending in ".mk", compared in lower case, report false even
		// when the base succeeded.
		if (name == "makefile" || name.EndsWith(".mk"))
			return false;

		return true;
	}

	public override void OnItemRemoved(BuildTargetNode Target)
	{
	}

	protected override ConditionalPropertyGroup LoadEntries(ITargetHolder<BuildTargetNode> t, ChildItemNode f, out FolderState options)
	{
		// Properties exist only at target level; any file-level request gets null.
		options = null;
		if (f != null)
			return null;

		// The schema from component.prop is loaded with the ESPIDF, STATIC_LIBRARY and GCC
		// features and reused until it is no longer satisfied.
		if (GlobalContext?.IsSatisfied != true)
		{
			var featureSet = new[] { "ESPIDF", "STATIC_LIBRARY", "GCC" }.ToHashSet<string>(null);
			GlobalContext = new PropertySchemaReader(featureSet, new BuildVariableResolver(), false).LoadPropertyGroups(HostHelpers.GetAssemblyRelativePath("Rules\\PropertyEngine\\ESPIDF\\component.prop"));
		}

		return GlobalContext;
	}

	protected override ConfigReader CreateScope(ITargetHolder<BuildTargetNode> t, ChildItemNode f)
	{
		if (f != null)
			return null;

		var target = t.Target;
		var cmp = GetOrCreateFolderData(GetTargetPath(target));

		// The editor is built once per target and cached in the folder data's Tool until it
		// reports not loaded.
		if (cmp.Tool?.IsLoaded() != true)
		{
			var info = GetComponentInfo(target);
			if (!info.MakefilePath.IsValid)
				throw new System.Exception("Could not locate component path for " + target.Title);
			var ctx = LoadEntries(t, f, out var _);
			var src = new TargetBacktraceEntry() {RawFilePath = info.MakefilePath.Path, LineNumber = 0 };
			var mx = new BacktraceContext()
			{
				Backtraces = new TargetBacktraceEntry[] { src },
				Origin = new StatementReference2() { Target = src, IsShared = true },
				RootPath = Host.FindRelative(info.RootPath).DisplayPath,
			};

			cmp.Tool = ctx.Build<EspIdfSettingsEditor, ValueEntry>(mx, FileDB, null, ComponentEditor, this, ListEditorFactory.Instance) ?? throw new Exception("Failed to instantiate structured properties for " + target.Title);
		}

		return cmp.Tool;
	}

	public override void Dispose()
	{
		// FileDB is disposed before the base class.
		FileDB.Dispose();
		base.Dispose();
	}
}
