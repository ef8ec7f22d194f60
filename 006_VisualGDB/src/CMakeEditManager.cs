/*
 * Edits a CMake project through a structured property model: it adds, renames, deletes and
 * excludes sources, and manages source groups, target references, compile definitions, include and
 * linker settings, and whole targets. Most entry points go through PrepareEditableTarget, which
 * resolves the target, refuses edits during a refresh or after a pending delete, and caches one
 * EditableTarget per target UniqueID in _TargetsWithEditLock. It builds that entry's property list
 * on first use from a rule entry and the shared _StatementCache. Edits also record pending state
 * on the cached entry: FileStates, AddedSources, RemovedSources, FolderChanges and reference
 * changes. ApplyTargetEdits later replays that state onto a newly loaded ProjectModel and matches
 * any pending target rename by definition location. GetEditableTarget returns entries only on
 * _GUIThread, so that replay only happens from the GUI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Core.CMakeClient;
using VisualGDB.WPF.CMake;
using VisualGDBProjectHelpers;

internal partial class CMakeEditManager : PropertyResolver<ProjectModel.BuildTarget, CMakeStatement.CMakeCommandInfo>, ITargetWriter<ProjectModel.BuildTarget>, IDisposable, IPackageResolver
{
	/// <summary>
	/// Lowercases the statement name before comparing it with SourcePropertiesCommand, so it only
	/// matches if that constant is lowercase. It then checks the last three arguments in reverse
	/// order. For arguments "a.c b.c PROPERTIES HEADER_FILE_ONLY TRUE" the reversed, lowercased
	/// tokens are "true", "header_file_only", "properties", and the statement matches. "1" is also
	/// accepted in place of TRUE.
	/// </summary>
	private static bool IsHeaderOnlyStatement(ArgumentSource statement)
	{
		if (statement.Name.ToLower() != SourcePropertiesCommand)
			return false;

		// An argument with null Content becomes null and fails every comparison below. A statement
		// with fewer than three arguments is rejected by the length check.
		var tokens = Enumerable.Reverse(statement.Arguments).Take(3).ArraySelect(i => i.Content?.ToLower());
		if (tokens.Length < 3)
			return false;
		if (tokens[0] != "true" && tokens[0] != "1")
			return false;
		if (tokens[1] != "header_file_only")
			return false;
		if (tokens[2] != "properties")
			return false;

		return true;
	}

	/// <summary>
	/// Thin wrapper over config.GetSourceLocation. forPropertyFile is passed through unchanged.
	/// </summary>
	protected string DescribeFileReference(ProjectModel.BuildTarget targetSpec, ChildItemNode file, bool forPropertyFile = false)
	{
		return config.GetSourceLocation(targetSpec, file, forPropertyFile);
	}

	/// <summary>
	/// Turns header-only exclusion of one file on or off by editing the file that defines the
	/// target. Enabling puts the file into the first matching unconditional header-only statement,
	/// creating one if none exists. Disabling removes the file from every such statement and throws
	/// if none listed it. Either way, the choice is recorded in FileStates so that ApplyTargetEdits
	/// can later flip the matching source's Enabled flag.
	/// </summary>
	public virtual void ApplySourceProperty(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode sourceFile, bool enabled)
	{
		var target = sourceFile.Category as ProjectModel.BuildTarget ?? throw new Exception("Could not locate a target that defines " + sourceFile.FullPath);

		// target is passed by ref and may be replaced by ResolveTargetForEdit. Every later line
		// uses the resolved target.
		var targetLists = PrepareEditableTarget(ref target, TargetAccessKind.Properties);
		if (target.Session.Source.FilePath == null)
			throw new Exception(target.Info.name + " does not have a known definition location");
		// The base ResolvePackage returns a default flag. ThrowIfNonEditable decides from that
		// flag whether the defining file may be changed.
		var flag = ResolvePackage(target.Session.Source.FilePath);
		flag.ThrowIfNonEditable(target.Session.Source.FilePath);

		var list = LoadCMakeFile(target.Session.Source.FilePath);
		// Only statements without a Condition are considered, so header-only settings inside
		// conditional blocks are never created, extended or stripped here.
		var setProperties =
			list.Statements
			.Where(s => s.Condition == null)
			.Where(IsHeaderOnlyStatement)
			.ToArray();

		var file = DescribeFileReference(target, sourceFile.Location);
		if (enabled)
		{
			var unconditionalSetProperties = setProperties.FirstOrDefault();
			if (unconditionalSetProperties == null)
			{
				var definition = new QueryDefinition();
				definition.correspondingCommand = SourcePropertiesCommand;
				definition.parameters = new[] { "PROPERTIES", "HEADER_FILE_ONLY", "TRUE" };
				// A new statement gets only the three keyword parameters. The file is added just
				// below at index 0, so it comes before PROPERTIES.
				unconditionalSetProperties = list.InsertStatement(ExecutionMode.Parallel, null, definition, out _);
			}
			// Removing the value before inserting it at index 0 keeps a repeated enable from
			// listing the same file twice.
			unconditionalSetProperties.Arguments.RemoveValue(file);
			unconditionalSetProperties.Arguments.InsertValue(0, file);
			unconditionalSetProperties.ApplyEdit(this);
		}
		else
		{
			bool replacedAtLeastOneInstance = false;
			foreach (var s in setProperties)
				if (s.Arguments.RemoveValue(file) >= 0)
				{
					replacedAtLeastOneInstance = true;
					s.ApplyEdit(this);
				}

			if (!replacedAtLeastOneInstance)
				throw new Exception("Could not find any unconditional set_source_files_properties statements that exclude " + sourceFile.FullPath + ".");
		}

		// Keyed by the file's relative path. ApplyTargetEdits reads this entry and sets
		// source.Enabled to the opposite value.
		targetLists.FileStates.GetOrInsertNew(sourceFile.RelativePath).ExcludedFromBuild = enabled;

		config.RefreshTree(false);
	}

	/// <summary>
	/// Returns without changes if the root CMakeLists.txt already has a find_test_framework
	/// statement. Otherwise it inserts one, using the last project statement as the anchor, because
	/// the loop overwrites proj on every match. If the file has no project statement, nothing is
	/// inserted.
	/// </summary>
	public void AddTestFrameworkReference()
	{
		var root = LoadCMakeFile(config.CMakeProjectRoot.Path + "/CMakeLists.txt");

		ArgumentSource proj = null;

		foreach (var s in root.Statements)
		{
			if (s.Name.ToLower() == "find_test_framework")
				return;	//Don't need to do anything

			if (s.Name.ToLower() == "project")
				proj = s;
		}

		if (proj != null)
			root.InsertStatement(ExecutionMode.Parallel, proj, new QueryDefinition { correspondingCommand = "find_test_framework" }, out _);
	}

	public virtual bool IsFileIgnored(IItemExpandable target, bool isEnabled, string sourceFileName) => false;

	public virtual void EnsureSupported(IItemExpandable target, bool isEnabled, string sourceFileName)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Lets the user pick a CMakeLists.txt and references its directory from the target's source
	/// directory, or from the project root when target is null. Remote projects use the host's file
	/// dialog and local ones use OpenFileDialog. Cancelling either dialog throws
	/// OperationCanceledException. The add_subdirectory line itself is written by
	/// AddSubdirectoryReference.
	/// </summary>
	public void AddProjectReference(ProjectModel.BuildTarget target)
	{
		var cmakeFolder = config.NormalizeCMakePath(target?.SourceDirectory ?? config.CMakeProjectRoot.Path);
		string tp;

		if (config.RemoteHost != null)
		{
			// The host connection only lives while the remote dialog is open and is disposed
			// before the reference is written.
			using (var connection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(config.RemoteHost, AccessFlags8.None, null))
			{ 
				tp = HostHelpers.ExecuteAndCache(new MessageHandler(connection.OpenSession), null, cmakeFolder.Path, config.RemoteHost.HostName, RemoteFileDialog.DialogMode.Open, false);

				if (tp == null)
					throw new OperationCanceledException();
			}
		}
		else
		{
			var ofd = new OpenFileDialog();
			ofd.Filter = "CMake Project Files|CMakeLists.txt";
			// The local dialog needs a Windows path, so forward slashes in the display path become
			// backslashes.
			ofd.InitialDirectory = cmakeFolder.DisplayPath.Replace('/', '\\');
			ofd.Title = "Add a reference to a CMake directory";
			if (ofd.ShowDialog() != true)
				throw new OperationCanceledException();

			tp = ofd.FileName;
		}

		var newRoot = AddSubdirectoryReference(tp, target);
		MessageDialogs.ShowInfo($"Successfully added a reference to {newRoot} to {cmakeFolder.Path}. Please save your project to update the Solution Explorer contents.", new object[0]);
	}

	/// <summary>
	/// Makes the chosen file's directory relative to the parent's CMake root and appends an
	/// add_subdirectory line to that root's CMakeLists.txt. Remote paths are made relative with
	/// PathHelper. Local paths use PathUtils and then switch to forward slashes. Returns the
	/// relative folder, which AddProjectReference shows in its message.
	/// </summary>
	protected string AddSubdirectoryReference(string fileName, ProjectModel.BuildTarget parentTarget)
	{
		var expectedCMakeRoot = config.NormalizeCMakePath(parentTarget?.SourceDirectory ?? config.CMakeProjectRoot.Path);
		string subFolder;

		if (config.RemoteHost != null)
		{
			subFolder = PathHelper.MakeRelative(expectedCMakeRoot.Path, PathHelper.GetDirectoryName(fileName), true);
		}
		else
		{
			subFolder = PathUtils.GetRelativePath(expectedCMakeRoot.DisplayPath, Path.GetDirectoryName(fileName), false).Replace('\\', '/');
		}

		var loader = config.FileLoader;
		var listPath = config.NormalizeCMakePath(expectedCMakeRoot.Path + "/CMakeLists.txt");
		var root = loader.GetFileState(listPath.ToLocation(), true);
		// CMake requires a binary directory when the source directory lies outside the current
		// tree, so a path starting with ".." gets its last component as the second argument. For
		// example, "../lib/foo" becomes add_subdirectory(../lib/foo foo), and "sub/bar" becomes
		// add_subdirectory(sub/bar).
		if (subFolder.StartsWith(".."))
			root.AppendLines(new[] { $"add_subdirectory({subFolder} {PathHelper.GetFileName(subFolder)})" });
		else
			root.AppendLines(new[] { $"add_subdirectory({subFolder})" });

		return subFolder;
	}

	/// <summary>
	/// Adds a resource directory chosen in NewResourceFolderWindow to the target-specific settings,
	/// keyed by TargetNameOrEmpty. The settings object is written back into
	/// config.TargetSpecificSettings, then the tree is refreshed and a configuration change is
	/// signalled. Nothing is stored if the window returns null.
	/// </summary>
	public void AddResourceDirectory(ProjectModel.BuildTarget target)
	{
		var targetID = CMakeTargetItem.TargetNameOrEmpty(target);
		var settings = config.TargetSpecificSettings.GetOrDefault(targetID);
		if (settings.ResourceDirectories == null)
			settings.ResourceDirectories = new List<ResourceDirectoryReference>();

		var item = NewResourceFolderWindow.Run(config.RemoteHost, target.SourceDirectory);
		if (item != null)
		{
			settings.ResourceDirectories.Add(item);
			settings.TargetID = targetID;
			// Writing the settings back stores a new entry when GetOrDefault produced one that was
			// not yet in the dictionary.
			config.TargetSpecificSettings[targetID] = settings;

			config.RefreshTree(false);
			config.NotifyConfigurationOrPersistentSettingsChanged(true);
		}
	}

	/// <summary>
	/// Appends each definition to the target's cc.defines list property inside one block edit.
	/// Throws if the target's rule defines no such list. Find(null, ExecutionMode.Parallel, value)
	/// is the same call WriteFolders uses to add entries to a list.
	/// </summary>
	public void AddCompileDefinitions(ProjectModel.BuildTarget targetSpec, params string[] definitions)
	{
		var root = PrepareEditableTarget(ref targetSpec, TargetAccessKind.Properties).Properties;
		if (!(root.GetProperty("cc.defines", false) is ArgumentModel.ICommandSet prop))
			throw new Exception(targetSpec.Info?.name + " does not provide a property called 'cc.defines'");
		var args = prop;
		using (root.StartBlockEdit())
		{
			foreach (var arg in definitions)
				args.Find(null, ExecutionMode.Parallel, arg);
		}
	}

	public virtual void OnRefreshed()
	{
	}

	/// <summary>
	/// Converts each discovered include directory into a path suited to the target's CMakeLists.txt
	/// and appends it to cc.includedirs in one block edit. Sysroot and toolchain prefixes are
	/// turned into CMake variables. Every other path is resolved against projectDir and made
	/// relative to the target's SourceDirectory.
	/// </summary>
	public void AddIncludeDirectories(ProjectModel.BuildTarget targetSpec, string projectDir, IEnumerable<AutoDiscoveredDirectory> includeDirectories)
	{
		var root = PrepareEditableTarget(ref targetSpec, TargetAccessKind.Properties).Properties;
		if (!(root.GetProperty("cc.includedirs", false) is ArgumentModel.ICommandSet prop))
			throw new Exception(targetSpec.Info?.name + " does not provide a property called 'cc.includedirs'");
		var args = prop;
		using (root.StartBlockEdit())
		{
			foreach (var dir in includeDirectories)
			{
				var path = dir.BuildPath;
				// "=/usr/include" becomes "${CMAKE_SYSROOT}/usr/include", and
				// "$(ToolchainDir)/inc" becomes "$ENV{ToolchainDir}/inc". Both are written as-is
				// without being made relative.
				if (path.StartsWith("=/"))
					path = "${CMAKE_SYSROOT}" + path.Substring(1);
				else if (path.StartsWith("$(ToolchainDir)"))
					path = path.Replace("$(ToolchainDir)", "$ENV{ToolchainDir}");
				else
				{
					string windowsPath;
					bool windowsStyle;
					if (PathHelper.IsRelative(path))
					{
						// A drive letter at index 1 of projectDir, as in "C:\proj", selects
						// Windows path handling. Otherwise the path is combined and normalized in
						// POSIX style.
						if (projectDir.Length >= 2 && projectDir[1] == ':')
						{
							windowsPath = Path.GetFullPath(Path.Combine(projectDir, path));
							windowsStyle = true;
						}
						else
						{
							windowsPath = PathHelper.NormalizePath(PathHelper.Combine(projectDir, path));
							windowsStyle = false;
						}
					}
					else
					{
						windowsPath = path;
						// An absolute path counts as Windows-style only when it has a drive
						// letter, for example "D:\sdk\inc".
						windowsStyle = windowsPath.Length >= 2 && windowsPath[1] == ':';
					}

					// For example, with SourceDirectory "C:\proj\app" and a resolved
					// "C:\proj\lib\inc", the stored value is "../lib/inc".
					if (windowsStyle)
						path = PathUtils.GetRelativePath(targetSpec.SourceDirectory, windowsPath, false).Replace('\\', '/');
					else
						path = PathHelper.MakeRelative(targetSpec.SourceDirectory, windowsPath, true);
				}

				args.Find(null, ExecutionMode.Parallel, path.Replace('\\', '/'));
			}
		}
		config.FileLoader.Filter(n => true);
	}

	/// <summary>
	/// Supplies the built-in rule set. LoadRuleSet may layer a custom definition directory on top
	/// of it.
	/// </summary>
	protected virtual PropertyRuleSet GetDefinitionSet()
	{
		var ruleSet = config.Extension.Resolver;
		return ruleSet;
	}

	/// <summary>
	/// While true, PrepareEditableTarget throws, so no target can be edited during a refresh.
	/// </summary>
	public bool IsRefreshing
	{
		get { return _IsRefreshing; }
		private set { _IsRefreshing = value; }
	}

	protected virtual bool HasQueuedTargets => _TargetsWithEditLock.Count > 0;

	/// <summary>
	/// Enters the refreshing state only when some target has a cached edit entry. With no entries
	/// it stays false, and CancelRefresh then does nothing.
	/// </summary>
	public void BeginRefresh()
	{
		if (!HasQueuedTargets)
			return;
		IsRefreshing = true;
	}

	/// <summary>
	/// Returns null instead of throwing on any thread other than _GUIThread. Also returns null for
	/// a target whose UniqueID has never passed through PrepareEditableTarget.
	/// </summary>
	public TargetEditSettings GetEditableTarget(ProjectModel.BuildTarget target)
	{
		if (Thread.CurrentThread != _GUIThread)
			return null;
		return _TargetsWithEditLock.GetOrDefault(target.UniqueID);
	}

	/// <summary>
	/// A parse failure is logged as a warning and gives null, not an exception.
	/// </summary>
	private static ParseContext2 LoadCMakeList(IDeviceCatalog loader, SourcedPath path)
	{
		try
		{
			return new ParseContext2(loader, path);
		}
		catch (Exception ex)
		{
			Logger.Logger4.Warn(ex, "failed to parse " + path.ToString());
			return null;
		}
	}

	/// <summary>
	/// Throws on any thread other than _GUIThread.
	/// </summary>
	void CheckLockStatus()
	{
		if (Thread.CurrentThread != _GUIThread)
			throw new Exception("CMake Edit Manager should only be used from the GUI thread");
	}

	/// <summary>
	/// Prepares the target with Write access, which loads its properties, then asks the context's
	/// primary target to become editable.
	/// </summary>
	public void WriteTarget(ProjectModel.BuildTarget target, ChangeInfo change)
	{
		var settings = PrepareEditableTarget(ref target, TargetAccessKind.Write);
		settings.Context.PrimaryTarget.EnsureEditable();
	}

	/// <summary>
	/// Returns the cached entry's context. If LoadTargetProperties throws
	/// TargetTypeNotFoundException because no rule entry exists for the target type, a context is
	/// built directly, without any property list. A null descriptor gives a default context.
	/// </summary>
	public BacktraceContext GetTargetProperties(ProjectModel.BuildTarget target)
	{
		BacktraceContext t;

		try
		{
			var descriptor = PrepareEditableTarget(ref target, TargetAccessKind.Query);
			t = descriptor == null ? default(BacktraceContext) : descriptor.Context;
		}
		catch (TargetTypeNotFoundException)
		{
			t = CreateBacktraceContext(target, out _);
		}
		return t;
	}

	/// <summary>
	/// Resolves the target with Identify access and returns its SourceDirectory.
	/// PrepareEditableTarget stores this as the entry's definition path.
	/// </summary>
	protected virtual string GetTargetIdentifier(ProjectModel.BuildTarget target)
	{
		ResolveTargetForEdit(ref target, TargetAccessKind.Identify);
		return target.SourceDirectory;
	}

	/// <summary>
	/// Shared gateway for all edits. The order matters. The target is resolved first, so the cache
	/// key is the UniqueID of the possibly replaced target. Edits are refused during a refresh. The
	/// entry is fetched or created, and targets that are queued for deletion or have an unsaved
	/// name change are rejected. A missing backtrace is reported. Finally, properties are loaded
	/// unless they are already complete or AllowIncompleteProperties was passed.
	/// </summary>
	protected EditableTarget PrepareEditableTarget(ref ProjectModel.BuildTarget target, TargetAccessKind access, TargetEditFlags flags = TargetEditFlags.None)
	{
		ResolveTargetForEdit(ref target, access);

		if (IsRefreshing)
			throw new Exception("The CMake project is currently being refreshed and cannot be edited");

		// C# forbids capturing a ref parameter in a lambda, so the resolved target is copied to a
		// local for the factory below.
		var resolvedTarget = target;
		var t = _TargetsWithEditLock.GetOrInsert(target.UniqueID, tid =>
				new EditableTarget(resolvedTarget, GetTargetIdentifier(resolvedTarget), config.RemoteHost));

		if (t.IsDeleted)
			throw new UnsavedChangesException("Cannot modify a target that is queued for deletion.");
		if (t.OriginalName != null)
			throw new UnsavedChangesException("Cannot modify a target that has unsaved name changes.");

		// A missing or empty backtrace is only reported. Preparation continues.
		if (target.Backtrace.IsNullOrEmpty())
			CMakeProject.ReportMissingCMakeSourceLocations();

		// Null Properties makes the comparison false, so a new entry always loads properties
		// unless the flag allows otherwise.
		if (t.Properties?.IsComplete() != true && (flags & TargetEditFlags.AllowIncompleteProperties) == 0)
			LoadTargetProperties(t);

		return t;
	}

	protected virtual bool IsDeletionBlocked(ProjectModel.BuildTarget target)
	{
		return false;
	}

	/// <summary>
	/// Prepares the target for source-list edits and returns its target.sources list through
	/// sourceFiles. Throws if the rule set gives the target no such list.
	/// </summary>
	protected EditableTarget GetTargetSources(ref ProjectModel.BuildTarget target, out ArgumentModel.ICommandSet sourceFiles)
	{
		var settings = PrepareEditableTarget(ref target, TargetAccessKind.SourceList);
		sourceFiles = settings.Properties?.GetProperty("target.sources", true) as ArgumentModel.ICommandSet;
		if (sourceFiles == null)
			throw new Exception("Could not locate the 'target.sources' property for " + target.Info.name + ". Please check the target definition.");

		return settings;
	}

	/// <summary>
	/// Does nothing in this class, so the target stays as passed. Overrides may replace it through
	/// the ref parameter.
	/// </summary>
	public virtual void ResolveTargetForEdit(ref ProjectModel.BuildTarget target, TargetAccessKind access)
	{ }

	/// <summary>
	/// Adds files to the target's target.sources list and optionally to a virtual folder and its
	/// matching source_group. Files already referenced by the target, or already added during this
	/// session, are dropped first. If nothing is left, a message is shown unless
	/// NoAlreadyAddedMessage is set. Headers may be skipped depending on the discovery mode. The
	/// list, folder and tree are updated in that order.
	/// </summary>
	public virtual void WriteFolders(ProjectModel.BuildTarget target, ChildItemNode[] files, BuildSession tool, VirtualSourceFolder folder, 
		AddOptions addFileOptions = AddOptions.Default)
	{
		// A copy is passed by ref, so every later step uses the same resolved target.
		var tempTarget = target;
		var settings = GetTargetSources(ref tempTarget, out var sourceFiles);
		var fileDescriptions = new List<ProjectPath>();
		var targetFileNames = new SourceFileResolver(tempTarget, sourceFiles);
		// Each ProjectPath holds the file's relative path, with the CMake reference text from
		// DescribeFileReference as its Tag.
		fileDescriptions.AddRange(files.Select(i =>
			new ProjectPath(i.RelativePath, DescribeFileReference(tempTarget, i, true))));

		//Ignore files that are already in the project
		for (int i = 0; i < fileDescriptions.Count; i++)
		{
			if (targetFileNames.IsReferenced(fileDescriptions[i].ToString()) ||
				settings.AddedSources.Contains(fileDescriptions[i].ToString()))
			{
				// Decrementing i after RemoveAt keeps the loop from skipping the element that
				// moves into slot i.
				fileDescriptions.RemoveAt(i--);
			}
		}

		if (fileDescriptions.Count == 0)
		{
			if ((addFileOptions & AddOptions.NoAlreadyAddedMessage) == 0)
				MessageDialogs.ShowInfo("All selected sources are already added to the target", new object[0]);
			return;
		}

		var addedFiles = new List<string>();
		using (settings.Properties.StartBlockEdit())
		{
			var discoveryMode = config.BuildSettings.DefaultHeaderDiscoveryMode;
			CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings targetBuildSettings;
			// A target-specific discovery mode overrides the global default only when it differs
			// from the enum's default value.
			if (config.TargetSpecificSettings.TryGetValue(CMakeTargetItem.TargetNameOrEmpty(tempTarget), out targetBuildSettings) &&
				targetBuildSettings.HeaderDiscoveryMode != default(CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode))
				discoveryMode = targetBuildSettings.HeaderDiscoveryMode;

			foreach (var file in fileDescriptions)
				if (!IsHeaderExcluded(file, tempTarget, settings, discoveryMode))
				{
					// The Tag is preferred. Without one, SourceFileResolver rewrites the directory
					// to match how existing entries refer to it.
					var literalFileName = file.Tag ?? targetFileNames.GetReferencePath(file);
					addedFiles.Add(literalFileName);
					sourceFiles.Find(null, ExecutionMode.Parallel, literalFileName);
				}
		}

		// All remaining descriptions are recorded, including headers skipped above, so adding them
		// again counts as already added.
		settings.AddedSources.AddRange(fileDescriptions.Select(f => f.ToString()));

		//Update folders too
		if (folder != null)
		{
			foreach (var f in files)
				folder.Files.Add(f.RelativePath);

			if (folder is CMakeSourceFolder sf)
			{
				// LoadSourceGroups prepares the target again and replaces settings with the entry
				// it returns.
				var group = LoadSourceGroups(tempTarget, out settings);
				var sg = group.FindSourceGroup(sf.FullPath, false);
				// FindSourceGroup is called with false, so a missing group is not created and the
				// folder change is skipped.
				if (sg.IsValid)
				{
					sg.AddFiles(addedFiles, true);
					if (settings.FolderChanges == null)
						settings.FolderChanges = new ProjectModel.BacktraceGroup();
					settings.FolderChanges.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Executable, sg.name)
					{ Tags = files.Select(f => f.RelativePath).ToArray() });
				}
			}
		}

		config.RefreshTree(false);
	} 

	/// <summary>
	/// Excludes any header file unless the discovery mode is None. Non-header files are never
	/// excluded here.
	/// </summary>
	protected virtual bool IsHeaderExcluded(ProjectPath fileID, ProjectModel.BuildTarget target, EditableTarget settings, CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode discoveryMode)
	{
		if (ProjectBase.IsHeaderFile(fileID.FileName) && discoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
			return true;

		return false;
	}

	/// <summary>
	/// Renames a source file to newPath, or deletes its reference when newPath is null or empty.
	/// Throws if the file already has a pending rename or delete. It finds the single matching list
	/// entry, updates virtual folders and source groups, and records the change in FileStates. It
	/// returns a FileOperation that describes the change on disk. properNewPath starts as the
	/// file's current reference text and is used to locate the entry.
	/// </summary>
	public virtual FileOperation RenameSourceFile(ProjectModel.BuildTarget targetSpec, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode sourceFile, string newPath)
	{
		var file = sourceFile.RelativePath;
		var properNewPath = DescribeFileReference(targetSpec, sourceFile.Location, true) ?? file;

		var settings = GetTargetSources(ref targetSpec, out var sourceFiles);

		// A file with a FileStates entry or listed in RemovedSources has already been changed this
		// session. Further edits must wait for a save.
		if (settings.FileStates.ContainsKey(file) || settings.RemovedSources.Contains(file))
			throw new Exception(file + " was already renamed or deleted. Please save the project before modifying it further.");

		var removed = FindSourceFileReference(targetSpec, file, properNewPath, sourceFiles);

		if (config.TryGetVirtualFolder(targetSpec, ProjectBase.FolderType.All, out var sourceFolder, false) && sourceFolder != null)
			sourceFolder.RemoveOrRenameAllReferencesToFileRecursively(sourceFile.RelativePath, newPath);

		// With an explicit virtual folder and a found entry, every source group listing the
		// entry's title is updated. Each one gets a Module entry for the old path and, when
		// renaming, an Executable entry for the new path.
		if (config.TryGetVirtualFolder(targetSpec, ProjectBase.FolderType.Explicit, out sourceFolder, false) && removed != null)
		{
			properNewPath = removed.Title;
			var sourceGroups = LoadSourceGroups(targetSpec, out var groupSettings);
			if (groupSettings.FolderChanges == null)
				groupSettings.FolderChanges = new ProjectModel.BacktraceGroup();

			foreach (var ps in sourceGroups.SourceGroups)
			{
				if (ps.files?.Contains(properNewPath) == true)
				{
					ps.ReplaceFile(properNewPath, newPath, true);
					groupSettings.FolderChanges.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Module, ps.name) { Tags = new[] { sourceFile.RelativePath } });
					if (newPath != null)
						groupSettings.FolderChanges.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Executable, ps.name) { Tags = new[] { PathHelper.ReplaceFileName(sourceFile.RelativePath, newPath) } });
				}
			}
		}

		if (!string.IsNullOrEmpty(newPath))
		{
			//Rename
			var renamedFile = new ProjectPath(file, null);
			renamedFile.FileName = newPath;

			var operation = default(FileOperation);
			operation.Source = config.NormalizeCMakePath(targetSpec.SourceDirectory + "/" + file);
			operation.Target = config.NormalizeCMakePath(targetSpec.SourceDirectory + "/" + renamedFile.ToString());
			// A rename scope is created only for local projects.
			if (config.RemoteHost == null)
				operation.Scope = config.CreateRenameScope(operation.Source.DisplayPath, operation.Target.DisplayPath);

			// The list entry keeps its own directory spelling and only its file name changes, the
			// same way as the path above.
			if (removed != null)
			{
				var renamedReference = new ProjectPath(removed.Title, null);
				renamedReference.FileName = newPath;
				removed.Title = renamedReference.ToString();
			}

			settings.FileStates.GetOrInsertNew(file).NewName = renamedFile.ToString();
			sourceFile.ExtendPath(renamedFile.ToString(), true);
			// Adding the new name to RemovedSources makes the check above reject a later rename or
			// delete of "src/b.c" until the project is saved.
			settings.RemovedSources.Add(renamedFile.ToString());
			return operation;
		}
		else
		{
			//Delete
			var operation = default(FileOperation);
			operation.Source = config.NormalizeCMakePath(targetSpec.SourceDirectory + "/" + file);
			operation.Target = default(FilePath);
			if (config.RemoteHost == null)
				operation.Scope = config.CreatePathScope(PathTransform.Delete, new[] { operation.Source.DisplayPath });

			if (removed != null)
			{
				// A runnable reference is run. Otherwise sourceFiles.Contains(removed) must return
				// true, or an exception is thrown. A null reference, for a header left to
				// discovery, only records the deletion.
				if (removed is ArgumentModel.IRunnable runnable)
					runnable.Run();
				else if (!sourceFiles.Contains(removed))
					throw new Exception("Failed to delete the matching source file reference");
			}
			settings.FileStates.GetOrInsertNew(file).Deleted = true;
			config.RefreshTree(false);
			return operation;
		}
	}

	/// <summary>
	/// Looks for an entry whose title equals the reference text. If there is none, it falls back to
	/// entries with the same file name. For example, "src/a.c" listed as "${DIR}/a.c" is found by
	/// the second search. More than one match at either stage throws. No match throws, except for a
	/// header while the default discovery mode is not None, in which case null is returned.
	/// </summary>
	protected virtual ArgumentModel.INamed FindSourceFileReference(ProjectModel.BuildTarget target, string file, string identifierInDisplayMode, ArgumentModel.ICommandSet sourceFiles)
	{
		var matchingEntries = sourceFiles.Commands.ArrayWhere(i => i.Title == identifierInDisplayMode);
		if (matchingEntries.Length > 1)
			throw new Exception($"Found {matchingEntries.Length} files matching {file}. Automatic deletion/rename is not possible.");
		if (matchingEntries.Length == 0)
		{
			var fileName = PathHelper.GetFileName(file);
			matchingEntries = sourceFiles.Commands.ArrayWhere(i => PathHelper.GetFileName(i.Title) == fileName);
		}
		if (matchingEntries.Length > 1)
			throw new Exception($"Unable to uniquely identify {file} inside the source file list for {target.Info.name}. Automatic deletion/rename is not possible.");

		if (matchingEntries.Length == 0)
		{
			if (!ProjectBase.IsHeaderFile(file) || config.BuildSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
				throw new Exception($"{file} is not explicitly referenced in the CMakeLists.txt and cannot be removed");
		}

		var removed = matchingEntries.TryGet(0);
		return removed;
	}

	/// <summary>
	/// Creates a new target in directory. The directory's CMakeLists.txt must be read by CMake, so
	/// when it is not, an add_subdirectory line is appended to an ancestor list that is, after
	/// confirmation unless NoConfirmation is set. Source and extra files are then created from
	/// their templates, the expanded target template is appended to the directory's list, and the
	/// first created file can be selected.
	/// </summary>
	public void AddLinkDependencies(FilePath directory, string targetName, string template, SourceArgument[] sources, SourceArgument[] extraFiles, RefreshOptions options = RefreshOptions.Default)
	{
		var cmakeFile = directory.Combine(CMakeListsFileName);
		StringComparer comparer;
		// Local paths are compared case-insensitively and remote paths case-sensitively when
		// checking which lists are loaded.
		if (cmakeFile.Kind == PathKind.Local)
			comparer = StringComparer.InvariantCultureIgnoreCase;
		else
			comparer = StringComparer.InvariantCulture;

		var loadedFiles = config.LoadedCMakeFiles.ToOverridingDictionary(f => PathHelper.NormalizePath(f.FullPath), comparer);

		if (!loadedFiles.ContainsKey(cmakeFile.Path))
		{
			bool exists = config.FileExists(cmakeFile);
			FilePath parentList = default(FilePath);
			var projectRoot = config.CMakeProjectRoot;
			// Walks upward from the parent directory while dir.IsParentOf(projectRoot) holds and
			// takes the first list CMake already reads. If none is found, the project root's list
			// is used. An unloaded fallback throws.
			for (var dir = directory.GetParent(); dir.IsParentOf(projectRoot); dir = dir.GetParent())
			{
				var candidate = dir.Combine(CMakeListsFileName);
				if (loadedFiles.ContainsKey(candidate.Path))
				{
					parentList = candidate;
					break;
				}
			}

			if (!parentList.IsValid)
				parentList = projectRoot.Combine(CMakeListsFileName);

			if (!loadedFiles.ContainsKey(parentList.Path))
				throw new Exception(parentList.Path + " is not read by CMake. Please check your settings.");

			if ((options & RefreshOptions.NoConfirmation) == 0)
			{
				string question;
				if (exists)
					question = cmakeFile.Path + " is not referenced from the current CMakeLists.txt files. Do you want to reference it from " + parentList.Path + "?";
				else
					question = cmakeFile.Path + " does not exist. Do you want to create it and reference it from " + parentList.Path + "?";

				if (!MessageDialogs.AskYesNo(question, new object[0]))
					throw new OperationCanceledException();
			}

			// A missing CMakeLists.txt is created empty before the parent list references it.
			if (!exists)
				config.CreateFileFromTemplate(directory, CMakeListsFileName, "", false, true);

			var parentFile = config.FileLoader.GetFileState(parentList.ToLocation(), false);
			var subFolder = PathHelper.MakeRelative(parentList.GetParent().Path, directory.Path, true);
			parentFile.AppendLines(new[] { "", "add_subdirectory(" + subFolder + ")" });
		}

		// With target "foo" and sources named P.c and P_main.c, where P is TargetNamePlaceholder,
		// sourceList is "foo.c foo_main.c". This string replaces $$TARGETSOURCES$$ in every
		// expanded template.
		var sourceList = string.Join(" ", sources.EnsureNotNull().ArraySelect(s => s.NameTemplate.Replace(TargetNamePlaceholder, targetName)));
		var expander = new TemplateExpander(targetName, sourceList);
		string firstCreatedFile = null;
		foreach (var source in sources.EnsureNotNull().Concat(extraFiles.EnsureNotNull()))
		{
			var name = expander.Expand(source.NameTemplate);
			var createdFile = config.CreateFileFromTemplate(directory, name, expander.Expand(source.ContentTemplate), false, true);
			if (firstCreatedFile == null)
				firstCreatedFile = createdFile;
		}

		var targetFile = config.FileLoader.GetFileState(cmakeFile.ToLocation(), false);
		targetFile.AppendLines(new[] { "", expander.Expand(template) });
		config.FileLoader.Filter(null);
		if (firstCreatedFile != null && (options & RefreshOptions.SelectCreatedFile) != 0)
			config.FileLoader.Select(new SourcedPath(firstCreatedFile), true);
	}

	/// <summary>
	/// Marks a target as deleted and processes its primary statement and related statements. The
	/// primary statement is found through target.decl, target.name or target.remove_stmt, and it
	/// must consist of exactly one statement. When the name is known, the method collects
	/// statements from the rule's Updates list and entries in other targets' reference lists that
	/// carry this name, then asks for confirmation with their counts.
	/// </summary>
	public void RemoveTarget(ProjectModel.BuildTarget target, bool askForConfirmation = true)
	{
		var descriptor = PrepareEditableTarget(ref target, TargetAccessKind.Modify);
		var properties = descriptor.Properties;
		var nameProperty = properties.GetProperty("target.name", false) as ArgumentModel.IEditableNamed;
		var declaration = properties.GetProperty("target.decl", false);
		var primaryNode = (declaration as PropertyNode.PropertyMemberBase)?.Owner;
		if (primaryNode == null)
			primaryNode = (nameProperty as PropertyNode.PropertyMemberBase)?.Owner;
		if (primaryNode == null)
			primaryNode = (properties.GetProperty("target.remove_stmt", false) as PropertyNode.PropertyMemberBase)?.Owner;

		if (primaryNode?.Statements?.Length != 1)
			throw new Exception("Unable to uniquely identify the primary statement belonging to " + target.Info?.name);

		var targetName = nameProperty?.FirstValue;
		using (properties.StartBlockEdit())
		{
			var relatedStatements = new HashSet<ArgumentBinder>();
			var otherReferences = new List<KeyValuePair<ArgumentModel.ICommandSet, ArgumentModel.INamed>>();
			if (targetName != null)
			{
				// A failure in any single update option or other target is logged and skipped, so
				// the rest are still collected.
				foreach (var option in descriptor.RuleEntry?.definition.Updates ?? new Node2.ValuesOption[0])
				{
					try
					{
						if (descriptor.Statements.CreateEntrySet(option, _StatementCache, descriptor.Context, this, null) is PropertyNode node)
						{
							foreach (var statement in node.Statements)
								relatedStatements.Add(statement);
						}
					}
					catch (Exception ex)
					{
						Logger.Logger4.Warn(ex, "failed to update target references");
					}
				}

				var removedTarget = target;
				foreach (var otherTarget in config.Targets.Select(i => i.Target2).Where(t => !ReferenceEquals(t, removedTarget)))
				{
					try
					{
						var references = GetTargetReferences(otherTarget);
						foreach (var list in references.Properties.EnsureNotNull())
						{
							// ToArray takes a snapshot of each list's entries before any of them
							// are touched.
							foreach (var reference in list.Commands.ToArray())
							{
								if (reference.Title == targetName)
									otherReferences.Add(new KeyValuePair<ArgumentModel.ICommandSet, ArgumentModel.INamed>(list, reference));
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Logger4.Warn(ex, "failed to update target references for " + otherTarget.Info?.name);
					}
				}

				// The count shown is one higher than relatedStatements because it includes the
				// primary statement.
				if (askForConfirmation && !MessageDialogs.AskYesNo(string.Format("{0} will be removed from project.\n{1} statements related to this target and {2} references from other targets will be removed.\nContinue?", targetName, relatedStatements.Count + 1, otherReferences.Count), new object[0]))
					throw new OperationCanceledException();
			}

			// Setting IsDeleted first makes every later PrepareEditableTarget call for this target
			// throw UnsavedChangesException.
			descriptor.IsDeleted = true;
			primaryNode.Statements[0].Refresh();
			foreach (var statement in relatedStatements)
				statement.Refresh();
			foreach (var reference in otherReferences)
				reference.Key.Contains(reference.Value);
		}

		config.FileLoader.Filter(null);
	}

	/// <summary>
	/// Collects the target's list properties whose names appear in the rule's References
	/// definition. Names that do not resolve to a list are skipped. Returns a default set when the
	/// rule defines no references or the target has no properties.
	/// </summary>
	public TargetReferenceSet GetTargetReferences(ProjectModel.BuildTarget target)
	{
		var settings = PrepareEditableTarget(ref target, TargetAccessKind.References);
		var propertyNames = settings.RuleEntry?.definition.References;
		if (propertyNames == null || settings.Properties == null)
			return default(TargetReferenceSet);

		var lists = new List<ArgumentModel.ICommandSet>();
		foreach (var name in settings.RuleEntry.definition.References)
		{
			if (settings.Properties.GetProperty(name, false) is ArgumentModel.ICommandSet list)
				lists.Add(list);
		}

		return new TargetReferenceSet { Target = target, Properties = lists.ToArray() };
	}

	/// <summary>
	/// Renames a target in one block edit. Values equal to the old name are replaced in statements
	/// produced by the rule's Updates and in other targets' reference lists, and failures are
	/// logged per item. The name property is then set. _PendingRename records the primary target's
	/// location so that ApplyTargetEdits can match the reloaded target. Only one pending rename is
	/// kept, and each call replaces it.
	/// </summary>
	public void RenameTarget(ProjectModel.BuildTarget target, string newName)
	{
		var descriptor = PrepareEditableTarget(ref target, TargetAccessKind.Modify);
		var properties = descriptor.Properties;
		var nameProperty = properties.GetProperty("target.name", false) as ArgumentModel.IEditableNamed ?? throw new Exception("Failed to locate the name declaration for " + target.Info?.name);
		var oldName = nameProperty.FirstValue;

		using (properties.StartBlockEdit())
		{
			foreach (var option in descriptor.RuleEntry?.definition.Updates ?? new Node2.ValuesOption[0])
			{
				try
				{
					if (descriptor.Statements.CreateEntrySet(option, _StatementCache, descriptor.Context, this, null) is PropertyNode node)
					{
						foreach (var statement in node.Statements)
						{
							var value = statement.GetValue();
							if (value?.Title == oldName)
								value.Title = newName;
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Logger4.Warn(ex, "failed to update target references");
				}
			}

			var renamedTarget = target;
			foreach (var otherTarget in config.AllTargets.Where(t => !ReferenceEquals(t, renamedTarget)))
			{
				try
				{
					var references = GetTargetReferences(otherTarget);
					foreach (var list in references.Properties.EnsureNotNull())
					{
						foreach (var reference in list.Commands)
						{
							if (reference.Title == oldName)
								reference.Title = newName;
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Logger4.Warn(ex, "failed to update target references for " + otherTarget.Info?.name);
				}
			}
		}

		nameProperty.FirstValue = newName;
		_PendingRename = new PendingRename { Location = new ProjectModel.SourceLocation(descriptor.Context.PrimaryTarget.Target), NewName = newName, Target = target };
		config.FileLoader.Filter(null);
	}

	/// <summary>
	/// Prefers the value of the target.name property, which reflects unsaved renames, over
	/// Info.name.
	/// </summary>
	public string GetTargetDisplayName(ProjectModel.BuildTarget target)
	{
		var properties = PrepareEditableTarget(ref target, TargetAccessKind.DisplayName).Properties;
		var nameProperty = properties?.GetProperty("target.name", true) as ArgumentModel.IEditableNamed;
		return nameProperty?.FirstValue ?? target.Info.name;
	}

	/// <summary>
	/// Builds the reference dialog's list keyed by target name. Every other target starts as an
	/// unselected available target. Existing links replace those entries as selected, non-editable
	/// ones. Tokens in the reference lists replace both as selected, editable entries that copy
	/// type, hint, tag and icon from the entry they replace. Executables and empty names are left
	/// out and the rest are sorted by name. Confirmed changes are applied in one block edit and
	/// either reload the code model or signal a settings change.
	/// </summary>
	public void ManageReferences(ProjectModel.BuildTarget target)
	{
		var references = new Dictionary<string, EditableTargetReference>();
		foreach (var otherTarget in config.Targets.Select(i => i.Target2))
		{
			if (!ReferenceEquals(otherTarget, target))
				references[otherTarget.Info.name] = new EditableTargetReference(otherTarget, ReferenceSource.AvailableTarget, false) { IsEditable = true };
		}

		foreach (var reference in (target.References?.links).EnsureNotNull())
		{
			if (reference.To != null)
				references[reference.To.Info.name] = new EditableTargetReference(reference.To, ReferenceSource.ExistingReference, true) { IsEditable = false };
		}

		var descriptor = PrepareEditableTarget(ref target, TargetAccessKind.References);
		// GetEditableTarget returns null off the GUI thread, and this line turns that into an
		// exception.
		var settings = GetEditableTarget(target) ?? throw new Exception("Could not get editable settings object for target");
		var referenceSet = GetTargetReferences(target);
		if (referenceSet.Properties.IsNullOrEmpty())
			throw new Exception(target.Info?.name + " does not define a list of properties containing references to other targets");

		foreach (var list in referenceSet.Properties)
		{
			// For example, a linked target "lib" that also appears as a token ends up as one
			// selected entry of source PropertyToken that keeps the target's type.
			foreach (var token in list.Commands)
				references[token.Title] = new EditableTargetReference(list, token, references.GetOrDefault(token.Title));
		}

		var referenceList = new ReferenceEditList
		{
			References = references.Values.Where(r => r.TargetType != "EXECUTABLE" && r.Name != "").OrderBy(r => r.Name).ToArray()
		};

		PopulateReferenceList(target, ref referenceList);
		if (ManageReferencesWindow.Run(referenceList, OnReferenceListChanged))
		{
			bool reloadRequired = false;
			using (descriptor.Properties.StartBlockEdit())
			{
				ApplyReferenceChanges(target, descriptor, settings, referenceSet, referenceList, ref reloadRequired);
			}

			if (reloadRequired)
			{
				config.ReloadCodeModel(true);
				return;
			}

			config.NotifyConfigurationOrPersistentSettingsChanged(false);
		}
	}

	protected virtual void OnReferenceListChanged(ReferenceEditList referenceList)
	{
	}

	protected virtual void PopulateReferenceList(ProjectModel.BuildTarget target, ref ReferenceEditList referenceList)
	{
	}

	/// <summary>
	/// Handles only changed entries that do not use special syntax. A deselected entry with a token
	/// records the removal, drops any pending add and clears the token title. A newly selected
	/// entry without a token is appended to the first reference list. It is recorded in
	/// AddedReferences when its Tag is a target, or written as the TextHolder text otherwise.
	/// reloadRequired is never set here.
	/// </summary>
	protected virtual void ApplyReferenceChanges(ProjectModel.BuildTarget target, EditableTarget descriptor, TargetEditSettings settings, TargetReferenceSet referenceSet, ReferenceEditList referenceList, ref bool reloadRequired)
	{
		foreach (var reference in referenceList.References)
		{
			if (reference.HasChanged && !reference.UsesSpecialSyntax)
			{
				var referencedTarget = reference.Tag as ProjectModel.BuildTarget;
				if (reference.Token != null && !reference.IsSelected)
				{
					if (referencedTarget != null)
						settings.RemovedReferences.Add(referencedTarget.Title);

					settings.AddedReferences.Remove(reference.Name);
					reference.Token.Title = null;
				}
				else if (reference.Token == null && reference.IsSelected)
				{
					if (referencedTarget != null)
					{
						// Properties[0] is the first list found in the order of the rule's
						// References names.
						referenceSet.Properties[0].Find(null, ExecutionMode.Parallel, reference.Name);
						settings.AddedReferences[reference.Name] = new ProjectModel.TargetReference { Key = referencedTarget.Info.nameOnDisk, To = referencedTarget, From = target };
					}
					else
					{
						var text = reference.Tag as TextHolder;
						if (text != null && text.Text != null)
							referenceSet.Properties[0].Find(null, ExecutionMode.Parallel, text.Text);
					}
				}
			}
		}
	}

	public bool HasNoTargets => _TargetsWithEditLock.Count == 0;

	protected virtual void ClearTargetStates()
	{
		_TargetsWithEditLock.Clear();
	}

	/// <summary>
	/// Only when a refresh is in progress does this leave refresh mode and drop every cached entry,
	/// discarding pending edits with them.
	/// </summary>
	public void CancelRefresh()
	{
		if (IsRefreshing)
		{
			IsRefreshing = false;
			ClearTargetStates();
		}
	}

	/// <summary>
	/// Replays pending edits onto a newly loaded model after the rule set is loaded and assigned. A
	/// target whose definition location equals the pending rename's but whose UniqueID differs
	/// becomes the renamer's new target, and the last such match wins. For each target with a
	/// cached entry, the recorded file states are applied to sources and artifact paths, and
	/// FolderChanges becomes BacktraceData.
	/// </summary>
	public virtual ReferenceRenamer ApplyTargetEdits(ProjectModel model, out BuildRequest2 request)
	{
		request = null;
		ReferenceRenamer renamer = null;
		LoadRuleSet(model);

		if (!HasNoTargets || _PendingRename != null)
		{
			foreach (var target in model.AllTargets)
			{
				if (_PendingRename != null)
				{
					var commandInfo = target.Session;
					if (commandInfo != null)
					{
						var location = new ProjectModel.SourceLocation(commandInfo.Definition.Target);
						if (location.Equals(_PendingRename.Location) && _PendingRename.Target.UniqueID != target.UniqueID)
							renamer = new ReferenceRenamer { OldTarget = _PendingRename.Target, NewTarget = target };
					}
				}

				var settings = GetEditableTarget(target);
				if (settings != null)
				{
					foreach (var source in target.Sources.Sources.EnsureNotNull())
					{
						if (source?.Path != null)
						{
							// States are keyed by relative path. A rename builds a new child of
							// the same root, a deletion clears Path, and an exclusion state sets
							// Enabled independently.
							var state = settings.FileStates.GetOrDefault(source.Path.RelativePath);
							if (state != null)
							{
								if (state.NewName != null)
									source.Path = source.Path.Root.CreateChild(state.NewName);
								else if (state.Deleted)
									source.Path = null;

								// Source.Enabled takes the inverse of the ExcludedFromBuild value.
								if (state.ExcludedFromBuild.HasValue)
									source.Enabled = !state.ExcludedFromBuild.Value;
							}
						}
					}

					// Artifact paths without a state are kept, and renamed ones are rebuilt under
					// the new name. Any path with a state but no NewName is dropped, including one
					// that is only excluded.
					if (target.ArtifactPaths != null && settings.FileStates.Count > 0)
					{
						var paths = new List<ChildItemNode>();
						foreach (var path in target.ArtifactPaths)
						{
							if (settings.FileStates.TryGetValue(path.RelativePath, out var pathState))
							{
								if (pathState != null && pathState.NewName != null)
									paths.Add(new ChildItemNode(path.Root, pathState.NewName));
							}
							else
								paths.Add(path);
						}

						target.ArtifactPaths = paths.ToArray();
					}

					target.BacktraceData = settings.FolderChanges;
				}
			}
		}

		return renamer;
	}

	/// <summary>
	/// Rebuilds the rule set when none exists or the custom definition directory setting has
	/// changed. The custom directory is taken relative to the project file's folder after
	/// TranslatePath and layered over the base set. Load failures are logged and the base set is
	/// kept. Otherwise, rules that are not yet fully loaded are loaded. The rules are then assigned
	/// to the model.
	/// </summary>
	private void LoadRuleSet(ProjectModel model)
	{
		if (_RuleSet == null || _LastCustomTargetDefinitionDirectory != config.BuildSettings.CustomTargetDefinitionDirectory)
		{
			_LastCustomTargetDefinitionDirectory = config.BuildSettings.CustomTargetDefinitionDirectory;
			var ruleSet = GetDefinitionSet();
			try
			{
				if (!string.IsNullOrEmpty(config.BuildSettings.CustomTargetDefinitionDirectory))
				{
					var customDirectory = Path.Combine(Path.GetDirectoryName(config.ProjectFilePath), config.TranslatePath(config.BuildSettings.CustomTargetDefinitionDirectory));
					if (Directory.Exists(customDirectory))
						ruleSet = new PropertyRuleSet(customDirectory, ruleSet);
				}
			}
			catch (Exception ex)
			{
				Logger.Logger4.Warn(ex, "failed to load target defnitions");
			}

			_RuleSet = ruleSet;
		}
		else if (_RuleSet?.AllLoaded() == false)
			_RuleSet.LoadRules();

		CMakeStatement.AssignRules(model, _RuleSet);
	}

	/// <summary>
	/// Files come from _StatementCache, the same cache passed to every property build in this
	/// class.
	/// </summary>
	public ParseContext2 LoadCMakeFile(string path)
	{
		return _StatementCache.GetFile(path);
	}

	/// <summary>
	/// Builds the context a target's properties are bound to. The definition comes from the first
	/// backtrace entry, or from the session's definition when that is located. The name is the
	/// rule's Spelling or the target name, replaced by the first group of SpellingRegex on a match,
	/// so a pattern "lib(.*)" on "libfoo" gives "foo". Rule variables get {target} replaced and
	/// macros expanded by the active transformer. Without a transformer, their values are null.
	/// </summary>
	private BacktraceContext CreateBacktraceContext(ProjectModel.BuildTarget target, out PropertyRuleSet.RuleEntry ruleEntry)
	{
		var commandInfo = target.Session;
		var identifier = GetTargetIdentifier(target);
		ruleEntry = commandInfo?.RuleEntry;

		StatementReference2 definition;
		if (target.Backtrace == null)
			definition = default(StatementReference2);
		else
			definition = target.Backtrace.FirstOrDefault().ToStatementReference();

		if (commandInfo != null && commandInfo.Definition.IsLocated)
			definition = commandInfo.Definition;

		var name = ruleEntry?.definition.Spelling ?? target.Info.name;
		var match = ruleEntry?.definition.SpellingRegex?.Match(target.Info.name ?? "");
		if (match != null && match.Success)
			name = match.Groups[1].Value;

		var resolver = config.ActiveContext?.CommandTransformer;
		var references = commandInfo?.References?.ArraySelect(r => r.Definition);
		var variables = ruleEntry?.definition.Vars?.ToOverridingDictionary(v => v.Key, v => resolver?.ExpandMacros(v.Value.Replace("{target}", target.Info.name)), (IEqualityComparer<string>)null);

		return new BacktraceContext(name, target.Backtrace, definition, references, config.RemoteHost, identifier, variables);
	}

	/// <summary>
	/// Throws TargetTypeNotFoundException when no rule entry exists, which GetTargetProperties
	/// catches. It loads statement and property descriptors for the target's keywords, builds the
	/// property list, logs the descriptor files used and reports parse errors. The four fields are
	/// assigned only after everything succeeded, so a failure leaves the entry incomplete and the
	/// next PrepareEditableTarget retries.
	/// </summary>
	private void LoadTargetProperties(EditableTarget descriptor)
	{
		var target = descriptor.Target;
		var context = CreateBacktraceContext(target, out var ruleEntry);
		if (ruleEntry == null)
			throw new TargetTypeNotFoundException("Failed to locate target type definition for " + target.Info?.name);

		var keywords = GetTargetTypeKeywords(target);
		var statements = ruleEntry.LoadStatements(keywords, true) ?? throw new Exception("Failed to load statement descriptors for " + target.Info?.name);
		var propertyGroup = ruleEntry.GetItems(keywords, null) ?? throw new Exception("Failed to load property descriptors for " + target.Info?.name);
		var properties = propertyGroup.Build<ArgumentSource, QueryDefinition>(context, _StatementCache, null, statements, this, ListEditorFactory.Instance)
			?? throw new Exception("Failed to instantiate structured properties for " + target.Info?.name);

		Logger.Logger4.Info("Created property list for " + target.Info?.name + " using " + statements.Conditions.FirstOrDefault()?.FilePath + " and " + propertyGroup.Conditions.FirstOrDefault()?.FilePath);
		ReportParseErrors(properties.Errors.EnsureNotNull().Concat(statements.Errors));

		descriptor.RuleEntry = ruleEntry;
		descriptor.Properties = properties;
		descriptor.Context = context;
		descriptor.Statements = statements;
	}

	/// <summary>
	/// OBJECT_LIBRARY shares the STATIC_LIBRARY keyword. Any other or missing type adds no type
	/// keyword. GCC and CMAKE are always added.
	/// </summary>
	protected virtual HashSet<string> GetTargetTypeKeywords(ProjectModel.BuildTarget target)
	{
		var result = new HashSet<string>();
		switch (target.Info?.type)
		{
			case "EXECUTABLE":
				result.Add("EXECUTABLE");
				break;
			case "STATIC_LIBRARY":
			case "OBJECT_LIBRARY":
				result.Add("STATIC_LIBRARY");
				break;
			case "SHARED_LIBRARY":
				result.Add("SHARED_LIBRARY");
				break;
		}

		result.Add("GCC");
		result.Add("CMAKE");
		return result;
	}

	public void OnTargetChanged(ProjectModel.BuildTarget target)
	{
	}

	/// <summary>
	/// Releases the statement cache used by file loading and property building.
	/// </summary>
	public void Dispose()
	{
		_StatementCache.Dispose();
	}

	/// <summary>
	/// Returns the cached target-level property list when file is null. For a file, the rule must
	/// define FilePropsFile, otherwise null is returned. A new list is then built on every call
	/// with the SINGLE_FILE keyword and scoped to the file's reference text. This list is not
	/// cached on the entry.
	/// </summary>
	protected override ConfigReader CreateScope(ITargetHolder<ProjectModel.BuildTarget> holder, ChildItemNode file)
	{
		var target = holder.Target;
		var descriptor = PrepareEditableTarget(ref target, TargetAccessKind.Properties);
		if (descriptor == null)
			return null;

		if (file != null)
		{
			if (descriptor.RuleEntry?.definition.FilePropsFile == null)
				return null;

			var ruleEntry = descriptor.RuleEntry;
			var keywords = GetTargetTypeKeywords(target);
			keywords.Add("SINGLE_FILE");
			var fileReference = DescribeFileReference(target, file);
			var statements = ruleEntry.LoadStatements(keywords, true) ?? throw new Exception("Failed to load statement descriptors for " + file);
			var propertyGroup = ruleEntry.GetItems(keywords, file) ?? throw new Exception("Failed to load property descriptors for " + file);
			var properties = propertyGroup.Build<ArgumentSource, QueryDefinition>(descriptor.Context, _StatementCache, fileReference, statements, this, ListEditorFactory.Instance)
				?? throw new Exception("Failed to instantiate structured properties for " + file);
			return properties;
		}

		return descriptor.Properties;
	}

	/// <summary>
	/// Reads property descriptors without creating an edit entry. The target is only resolved, and
	/// its session's rule entry supplies the items. A null target gives null for both the result
	/// and commandInfo.
	/// </summary>
	protected override ConditionalPropertyGroup LoadEntries(ITargetHolder<ProjectModel.BuildTarget> holder, ChildItemNode file, out CMakeStatement.CMakeCommandInfo commandInfo)
	{
		var target = holder.Target;
		if (target == null)
		{
			commandInfo = null;
			return null;
		}

		ResolveTargetForEdit(ref target, TargetAccessKind.Entries);
		commandInfo = target.Session;
		var keywords = GetTargetTypeKeywords(target);
		return commandInfo?.RuleEntry?.GetItems(keywords, file);
	}

	/// <summary>
	/// Appends linker inputs and library directories, with sysroot expansion, and libraries,
	/// without it, then sets each flag inside one block edit. Flag values must be bool or string.
	/// Any other type throws.
	/// </summary>
	public virtual void ApplyLinkerSettings(ProjectModel.BuildTarget target, LinkerSettings settings)
	{
		var properties = PrepareEditableTarget(ref target, TargetAccessKind.Properties).Properties;
		using (properties.StartBlockEdit())
		{
			AppendListProperty(properties, "ld.inputs", settings.CompilerOptions.LinkerInputs, true);
			AppendListProperty(properties, "ld.dirs", settings.CompilerOptions.LibraryDirectories, true);
			AppendListProperty(properties, "ld.libs", settings.CompilerOptions.Libraries, false);

			if (settings.Flag?.Items != null)
			{
				foreach (var setting in settings.Flag.Items)
				{
					var property = properties.GetProperty(setting.Name, true);
					if (setting.Value is bool boolValue)
						ConfigValueParser.SetBool(property, boolValue);
					else if (setting.Value is string stringValue)
						ConfigValueParser.SetString(property, stringValue);
					else
						throw new Exception(string.Format("Don't know how to set {0} to {1}", setting.Name, setting.Value));
				}
			}
		}

		config.FileLoader.Filter(n => true);
	}

	/// <summary>
	/// Null or empty values leave the list untouched. Otherwise the whole list is rewritten as its
	/// existing titles followed by the new values, with no duplicate check. For example, ["m"] plus
	/// "=/lib/x.a" with expansion gives ["m", "${CMAKE_SYSROOT}/lib/x.a"].
	/// </summary>
	private static void AppendListProperty(ConfigReader properties, string propertyName, string[] values, bool expandSysroot)
	{
		if (values.IsNullOrEmpty())
			return;

		var list = properties.GetProperty(propertyName, false) as ArgumentModel.ICommandSet ?? throw new Exception("The selected target does not provide a property called '" + propertyName + "'");
		var newValues = list.Commands.Select(c => c.Title).ToList();
		foreach (var value in values)
		{
			var v = value;
			if (expandSysroot && v.StartsWith("=/"))
				v = "${CMAKE_SYSROOT}" + v.Substring(1);
			newValues.Add(v);
		}

		list.SetNames(newValues.ToArray());
	}

	/// <summary>
	/// Returns a default flag in this class. Callers pass it to ThrowIfNonEditable.
	/// </summary>
	public virtual NonEditableFlag ResolvePackage(string rootFile)
	{
		return default(NonEditableFlag);
	}

	/// <summary>
	/// Prepares the target for source-group edits and returns a parser over the statements of the
	/// file that defines it. Throws when that file is unknown or reported non-editable.
	/// </summary>
	private SourceGroupParser LoadSourceGroups(ProjectModel.BuildTarget target, out EditableTarget settings)
	{
		settings = PrepareEditableTarget(ref target, TargetAccessKind.SourceGroups);
		var definingFile = target.Session?.Source.FilePath ?? throw new Exception("Could not find the source file defining " + target.Info.name);

		ResolvePackage(definingFile).ThrowIfNonEditable(definingFile);
		var list = LoadCMakeFile(definingFile);
		return new SourceGroupParser(list);
	}

	/// <summary>
	/// Creates or finds a group named "parent/name", with "New Source Group" when name is null. It
	/// records a folder change labelled with the short name under the parent's path and returns the
	/// full name.
	/// </summary>
	public string AddSourceGroup(ProjectModel.BuildTarget target, CMakeSourceFolder parent, string name)
	{
		var groups = LoadSourceGroups(target, out var settings);
		if (name == null)
			name = "New Source Group";

		var fullName = name;
		if (parent != null)
			fullName = parent.FullPath + "/" + name;

		groups.FindSourceGroup(fullName, true);
		if (settings.FolderChanges == null)
			settings.FolderChanges = new ProjectModel.BacktraceGroup();

		settings.FolderChanges.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Unspecified, parent?.FullPath) { Label = name });
		config.RefreshTree(false);
		return fullName;
	}

	/// <summary>
	/// Renames the folder's group and every nested group, or deletes them when newName is null. It
	/// records one folder change with the old path. Replacing backslashes does not change lengths,
	/// so indices taken from oldPath also apply to group.name.
	/// </summary>
	public void RenameSourceGroup(ProjectModel.BuildTarget target, CMakeSourceFolder folder, string newName)
	{
		var oldPath = folder.FullPath.Replace('\\', '/');
		// The trailing slash keeps "A/Bx" from matching a folder "A/B".
		var prefix = oldPath + "/";
		var groups = LoadSourceGroups(target, out var settings);
		if (settings.FolderChanges == null)
			settings.FolderChanges = new ProjectModel.BacktraceGroup();

		foreach (var group in groups.SourceGroups)
		{
			var groupPath = group.name.Replace('\\', '/');
			if (groupPath.StartsWith(prefix) || groupPath == oldPath)
			{
				if (newName != null)
				{
					// Keeps the parent prefix and the nested tail. For example, renaming folder
					// "A/B" with parent "A" to "X": parentLength is 2, so "A/B/C" becomes "A/" +
					// "X" + "/C". A top-level folder gives -1 + 1 = 0.
					int parentLength = (folder.parent?.FullPath?.Length ?? -1) + 1;
					group.SetName(group.name.Substring(0, parentLength) + newName + group.name.Substring(oldPath.Length));
				}
				else
					group.entry.Delete();

				group.entry.ApplyEdit(this);
			}
		}

		settings.FolderChanges.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Library, oldPath) { Label = newName });
	}

	/// <summary>
	/// Adds the files to the folder's group, using their reference text, and records an Executable
	/// change. The same references are then removed from every other group, with a Module change
	/// per file, so each file stays in this group only. Throws if no group matches the folder path.
	/// </summary>
	public void AddFilesToSourceGroup(ProjectModel.BuildTarget target, CMakeSourceFolder folder, ChildItemNode[] files)
	{
		var groups = LoadSourceGroups(target, out var settings);
		if (settings.FolderChanges == null)
			settings.FolderChanges = new ProjectModel.BacktraceGroup();

		var paths = files.ArraySelect(f => new ProjectPath(f.RelativePath, DescribeFileReference(target, f, true)));
		var targetGroup = groups.SourceGroups.FirstOrDefault(g => VirtualSourceFolder.PathComparer.Instance.Equals(g.name, folder.FullPath));
		if (!targetGroup.IsValid)
			throw new Exception("Could not find any source_group statements for " + folder.Name);

		targetGroup.AddFiles(paths.Select(p => p.Tag ?? p.ToString()), true);
		var entry = new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Executable, targetGroup.name);
		entry.Tags = paths.ArraySelect(p => p.ToString());
		settings.FolderChanges.Entries.Add(entry);

		foreach (var otherGroup in groups.SourceGroups)
		{
			if (!VirtualSourceFolder.PathComparer.Instance.Equals(otherGroup.name, folder.FullPath))
			{
				bool modified = false;
				foreach (var path in paths)
				{
					var reference = path.Tag ?? path.ToString();
					if (otherGroup.files?.Contains(reference) == true)
					{
						otherGroup.ReplaceFile(reference, null, false);
						modified = true;
						entry = new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Module, otherGroup.name);
						entry.Tags = new[] { path.ToString() };
						settings.FolderChanges.Entries.Add(entry);
					}
				}

				if (modified)
					otherGroup.entry.ApplyEdit(this);
			}
		}

		config.RefreshTree(false);
	}

	/// <summary>
	/// Imports a local folder as a new static library target. Remote projects throw. After
	/// confirmation, an existing CMakeLists.txt in the chosen folder is emptied. Every file found
	/// becomes a source relative to that folder. Their distinct directories become include
	/// directories when AutoAddIncludes is set. The new list is then referenced from the project
	/// root and the code model is reloaded.
	/// </summary>
	public void ImportFolder(string targetName, string initialDirectory)
	{
		if (config.RemoteHost != null)
			throw new NotImplementedException("Recursive folder importing is not implemented for projects accessed via SSH. Please contact support.");

		var result = FolderImportWindow.Run(config.RemoteHost, initialDirectory, targetName, new FolderImportWindow.CMakeContext { TargetName = targetName, CreateNewTarget = true });
		var cmakeListsPath = PathUtils.NormalizePath(result.FinalPath + "/CMakeLists.txt");
		if (File.Exists(cmakeListsPath) && !MessageDialogs.AskYesNo(cmakeListsPath + " already exists. Replace?", new object[0]))
			throw new OperationCanceledException();

		File.WriteAllText(cmakeListsPath, "");
		var listPath = config.NormalizeCMakePath(cmakeListsPath);
		var file = config.FileLoader.GetFileState(listPath.ToLocation(), true);
		var sources = result.Contents.AllFilesRecursively.ArraySelect(f => PathUtils.GetRelativePath(result.FinalPath, f, false).Replace('\\', '/'));
		var includeDirectories = sources.Select(s => PathHelper.GetDirectoryName(s)).Distinct().ToArray();
		if (sources.Length == 0)
			throw new Exception("No sources found in the imported folder");

		WriteTargetDefinition(file, result.CMakeTargetName, sources, result.AutoAddIncludes ? includeDirectories : null);
		AddSubdirectoryReference(cmakeListsPath, null);
		config.ReloadCodeModel(true);
	}

	/// <summary>
	/// Writes the header line, one tab-indented line per source, and a closing parenthesis on the
	/// last line. For example, "add_library(foo STATIC", "\ta.c", "\tsub/b.c)". An optional
	/// target_include_directories block follows in the same layout. sources must not be empty, or
	/// the parenthesis would close the header line.
	/// </summary>
	protected virtual void WriteTargetDefinition(FileState file, string targetName, string[] sources, string[] includeDirectories)
	{
		var lines = new List<string>();
		lines.Add(BuildLibraryHeader(targetName));
		foreach (var source in sources)
			lines.Add("\t" + source);
		lines[lines.Count - 1] += ")";

		if (!includeDirectories.IsNullOrEmpty())
		{
			lines.Add("");
			lines.Add("target_include_directories(" + targetName + " PRIVATE");
			foreach (var dir in includeDirectories)
				lines.Add("\t" + dir);
			lines[lines.Count - 1] += ")";
		}

		file.AppendLines(lines.ToArray());
	}

	/// <summary>
	/// Returns the opening line without a closing parenthesis. WriteTargetDefinition adds it after
	/// the last source.
	/// </summary>
	protected virtual string BuildLibraryHeader(string targetName)
	{
		return "add_library(" + targetName + " STATIC";
	}

	public ConfigReader GetTargetPropertyList(ProjectModel.BuildTarget target)
	{
		return PrepareEditableTarget(ref target, TargetAccessKind.Properties).Properties;
	}

	/// <summary>
	/// Pending change for one file, keyed by relative path in FileStates. A null ExcludedFromBuild
	/// means the build setting was not changed.
	/// </summary>
	public class TargetEditState
	{
		public bool? ExcludedFromBuild;
		public bool Deleted;
		public string NewName;
	}

	public partial class CMakeStatementEditor
	{
		/// <summary>
		/// Holds the parsed command for the statement at _Options.Line. Reparse sets it in the
		/// constructor, so it is never null after construction.
		/// </summary>
		public CMakeNode.CommandNode Statement
		{
			get { return _Statement; }
			private set { _Statement = value; }
		}

		public CMakeStatementEditor(ConfigEditorOptions options, TextRange range)
		{
			_Range = range;
			_Options = options;
			Reparse();
		}

		/// <summary>
		/// Any position beyond the argument count, including the default int.MaxValue, appends. A
		/// negative position inserts at 0.
		/// </summary>
		public CMakeNode.TokenNode InsertArgument(string text, int position = int.MaxValue)
		{
			var token = new CMakeNode.TokenNode(text, true);
			if (position > Statement.Arguments.Count)
				Statement.Arguments.Add(token);
			else
				Statement.Arguments.Insert(Math.Max(0, position), token);
			return token;
		}

		public IEnumerable<CMakeNode> Arguments => Statement.Arguments;

		public int RemoveArguments(string value)
		{
			// Removes every argument whose content equals value exactly, using case-sensitive
			// comparison, and returns how many were removed.
			return Statement.Arguments.RemoveAll(a => a.Content == value);
		}

		/// <summary>
		/// Writes the statement in the style detected at the first parse and replaces the
		/// statement's lines through _Options. Throws once Delete has been called.
		/// </summary>
		public void Save()
		{
			if (_Deleted)
				throw new Exception("The CMake statement has been deleted");

			var writer = new CMakeNode.FormatWriter(_Style);
			Statement.WriteTo(writer);
			_Options.ReplaceLines(writer.GetLines());
		}

		public void Delete()
		{
			_Deleted = true;
			_Options.MarkDeleted(true);
		}

		/// <summary>
		/// Re-reads and re-tokenizes the statement's lines starting at _Options.Line and throws if
		/// no statement is found there. The formatting style is detected only once, so later
		/// reparses keep the first style.
		/// </summary>
		public void Reparse()
		{
			var lines = _Options.ReadLines();
			var tokens = TokenizerFactory.Tokenize(_Options.Source.FileName, lines, _Options.Line);
			var statement = tokens.ReadFirstToken(_Options.Line);
			Statement = statement ?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", _Options.Source.FileName, _Options.Line));
			if (_Style == null)
				_Style = statement.DetectStyle();
		}
	}

	public partial class TargetEditSettings
	{
		/// <summary>
		/// Starts every collection empty, so pending edits can be recorded on a new entry without
		/// null checks.
		/// </summary>
		public TargetEditSettings()
		{
			AddedSources = new List<string>();
			FileStates = new Dictionary<string, TargetEditState>();
			RemovedSources = new HashSet<string>();
			RemovedReferences = new HashSet<string>();
			AddedReferences = new Dictionary<string, ProjectModel.TargetReference>();
			FolderChanges = new ProjectModel.BacktraceGroup();
		}
	}

	protected partial class EditableTarget : TargetEditSettings
	{
		/// <summary>
		/// definitionPath is the value GetTargetIdentifier returned for the resolved target.
		/// </summary>
		public EditableTarget(ProjectModel.BuildTarget target, string definitionPath, RemoteHostSettings hostSettings)
		{
			DefinitionPath = definitionPath;
			HostSettings = hostSettings;
			Target = target;
		}
	}

	public class UnsavedChangesException : Exception
	{
		/// <summary>
		/// The guidance to save is appended directly to the caller's message.
		/// </summary>
		public UnsavedChangesException(string message)
			: base(message + "Please save your project first.")
		{
		}
	}

	private partial class SourceFileResolver
	{
		/// <summary>
		/// Records the full path of every source file of the target. When a file name appears
		/// exactly once in the list, it also maps the file's real directory to the directory used
		/// by that entry, for example "src" to "source" for "src/a.c" listed as "source/a.c". An
		/// exception during the scan is swallowed and leaves the maps partly filled.
		/// </summary>
		public SourceFileResolver(ProjectModel.BuildTarget target, ArgumentModel.ICommandSet sourceFiles)
		{
			_KnownFiles = new HashSet<string>();
			_DirectoryMap = new Dictionary<string, string>();
			_FilesByName = sourceFiles.Commands.Select(c => c.Title).WhereNotNull().ToLookup(n => PathHelper.GetFileName(n));
			_Target = target;
			try
			{
				foreach (var file in target.SourcePaths)
				{
					_KnownFiles.Add(file.FullPath);
					var matches = _FilesByName[file.FileName].ToArray();
					if (matches.Length == 1)
					{
						var actualDirectory = PathHelper.GetDirectoryName(file.RelativePath.Replace('\\', '/'));
						var referencedDirectory = PathHelper.GetDirectoryName(matches[0].Replace('\\', '/'));
						if (actualDirectory != referencedDirectory)
							_DirectoryMap[actualDirectory] = referencedDirectory;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The path is joined to the target's SourceDirectory and normalized before the lookup.
		/// </summary>
		public bool IsReferenced(string path)
		{
			return _KnownFiles.Contains(PathHelper.NormalizePath(_Target.SourceDirectory + "/" + path));
		}

		/// <summary>
		/// Looks up the path's directory in the map and, on a miss, repeats with current.Flatten().
		/// The loop ends once an empty directory has been tried. For example, with "src" mapped to
		/// "source", "src/b.c" becomes "source/b.c". Without a match, the path is returned
		/// unchanged.
		/// </summary>
		public string GetReferencePath(ProjectPath path)
		{
			if (_DirectoryMap.Count != 0)
			{
				var current = path;
				while (true)
				{
					if (_DirectoryMap.TryGetValue(current.Directory ?? "", out var mappedDirectory))
						return mappedDirectory + "/" + current.FileName;

					if (string.IsNullOrEmpty(current.Directory))
						break;

					current = current.Flatten();
				}
			}

			return path.ToString();
		}
	}

	private partial class TemplateExpander
	{
		public TemplateExpander(string targetName, string targetSources)
		{
			_TargetName = targetName;
			_TargetSources = targetSources;
		}

		/// <summary>
		/// Replaces TargetNamePlaceholder with the target name and $$TARGETSOURCES$$ with the
		/// space-separated source list. A null template gives null.
		/// </summary>
		public string Expand(string template)
		{
			return template?.Replace(TargetNamePlaceholder, _TargetName)?.Replace("$$TARGETSOURCES$$", _TargetSources);
		}
	}

	public partial class EditableTargetReference : INotifyPropertyChanged
	{
		/// <summary>
		/// True only when the dialog left the selection different from its starting value.
		/// </summary>
		public bool HasChanged => IsSelected != WasSelectedInitially;

		/// <summary>
		/// Entry for an existing target. nameOnDisk, when known, is shown in parentheses as the
		/// path hint.
		/// </summary>
		public EditableTargetReference(ProjectModel.BuildTarget target, ReferenceSource source, bool isSelected)
		{
			Source = source;
			Name = target.Info.name;
			IsSelected = WasSelectedInitially = isSelected;
			Tag = target;
			TargetType = target.Info.type;
			if (target.Info.nameOnDisk != null)
				PathHint = "(" + target.Info.nameOnDisk + ")";
			if (ProjectBase.IsTestFramework(target))
				Icon = ProjectReferenceIcon.TestFramework;
		}

		public EditableTargetReference(string name, string pathHint, bool isSelected, object tag = null)
		{
			Source = ReferenceSource.AvailableTarget;
			Name = name;
			IsSelected = WasSelectedInitially = isSelected;
			PathHint = pathHint;
			Tag = tag;
		}

		/// <summary>
		/// Entry for a token already present in a reference list. It starts selected and editable,
		/// and copies display data and Tag from the entry it replaces.
		/// </summary>
		public EditableTargetReference(ArgumentModel.ICommandSet prop, ArgumentModel.INamed tok, EditableTargetReference linkedReference)
		{
			Source = ReferenceSource.PropertyToken;
			IsEditable = true;
			IsSelected = WasSelectedInitially = true;
			Name = tok.Title;
			Property = prop;
			Token = tok;
			if (linkedReference != null)
			{
				TargetType = linkedReference.TargetType;
				PathHint = linkedReference.PathHint;
				Tag = linkedReference.Tag;
				Icon = linkedReference.Icon;
			}
		}

		public bool IsSelected
		{
			get { return _IsSelected; }
			// Every assignment raises PropertyChanged, even when the value does not change.
			set
			{
				_IsSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public override string ToString() => Name;
	}

	public class ReferenceEditList
	{
		/// <summary>
		/// Filled by ManageReferences, and its entries are changed in place by the dialog and the
		/// PopulateReferenceList hook.
		/// </summary>
		public EditableTargetReference[] References;
	}

	private class PendingRename
	{
		/// <summary>
		/// Compared with each reloaded target's definition location in ApplyTargetEdits.
		/// </summary>
		public ProjectModel.SourceLocation Location;
		public string NewName;
		public ProjectModel.BuildTarget Target;
	}

	public partial class ReferenceRenamer
	{
		/// <summary>
		/// Replaces the first occurrence of the old target key with the new key in each folder,
		/// recursing into subfolders. Returns true if any folder at any depth changed. The
		/// recursive call always runs, because it is on the right of the compound assignment.
		/// </summary>
		public bool UpdateFolders(IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
		{
			bool renamed = false;
			foreach (var folder in folders)
			{
				int index = folder.Contents.IndexOf(OldTarget.TargetKey);
				if (index != -1)
				{
					folder.Contents[index] = NewTarget.TargetKey;
					renamed = true;
				}

				renamed |= UpdateFolders(folder.Subfolders);
			}

			return renamed;
		}
	}

	/// <summary>
	/// Thrown when no rule entry describes the target's type. GetTargetProperties catches it and
	/// falls back to a plain context.
	/// </summary>
	public class TargetTypeNotFoundException : Exception
	{
		public TargetTypeNotFoundException(string message)
			: base(message)
		{
		}
	}
}
