/*
 * Edits an ESP-IDF project's CMakeLists.txt files for the UI pages. Adding and removing components
 * goes through the project's top-level CMakeLists.txt and its EXTRA_COMPONENT_DIRS command. Source
 * edits go to a component's own COMPONENT_SRCS list, which is converted from COMPONENT_SRCDIRS
 * after the user confirms. ResolveMainComponent maps the main target to the main component before
 * per-component lookups. Directories added this session are tracked in addedDirectories, reported
 * as model extras and cleared by ResetComponents. Each edit ends with Rehash or RefreshSources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using static CMakeServerClient.Message.Reply;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;

class EspIdfComponentManager : TargetManagerBase
{
	private readonly CMakeProjectNode _Project;
	/// <summary>
	/// Holds the normalized directory names added this session. While it is non-empty, IsDirty is
	/// true.
	/// </summary>
	private readonly HashSet<string> addedDirectories;

	public EspIdfComponentManager(CMakeProjectNode project) : base(project)
	{
		addedDirectories = new HashSet<string>();
		_Project = project;
		VariableProvider = new ComponentVariableProvider(this);
	}

	public void ResolveMainComponent(ref CodeModel.Target target)
	{
		// Only the exact main target object, matched by reference equality, is replaced. If no
		// main component is known, this throws.
		if (ReferenceEquals(target, _Project.TargetSpecification?.MainTarget))
			target = _Project.TargetSpecification?.MainComponent ?? throw new Exception("Failed to locate main ESP-IDF component");
	}

	public void AddComponent(bool createNew)
	{
		var sourceDir = _Project.Locations?.MainSourceDirectory ?? throw new Exception("Unknown main source directory");
		var listsLocation = new MakefileLocation(sourceDir, PathOrigin.SourceDirectory);
		var listModel = OpenListsFile(string.Format("{0}/CMakeLists.txt", listsLocation));
		// Looked up without the create flag, so this is null when the file has no such command.
		// Skip(1) drops the first argument, so set(EXTRA_COMPONENT_DIRS a b) yields [a, b].
		var extraDirsTarget = listModel.FindCommand("EXTRA_COMPONENT_DIRS", false, 0);
		var existingDirs = extraDirsTarget?.Arguments?.Skip(1).Select(x => x.Text).WhereNotNull().ToArray();
		string dirName;
		if (createNew)
		{
			// The new component goes in the first listed directory that has no "$" and exists.
			// Otherwise it goes in "components" next to the lists file. A Directory.Exists failure
			// counts as not existing.
			var newComponentDir = existingDirs?.Where(d => !d.Contains("$"))
				.Select(d => _Project.MakeAbsolute(listsLocation.Combine(d)).FullName)
				.FirstOrDefault(d =>
				{
					try
					{
						return Directory.Exists(d);
					}
					catch
					{
						return false;
					}
				}) ?? _Project.MakeAbsolute(listsLocation.Combine("components")).FullName;

			var addedComponent = new AddNewProjectItemWindow.Item()
			{
				Name = "ESP-IDF Component",
				Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
				FileNameBase = "Component",
			};

			var result = AddNewProjectItemWindow.Run(new[] { addedComponent }, newComponentDir, new OwnerWin32Window<CMakeProjectNode>(_Project));
			var fullDirName = Path.Combine(result.Location, result.FinalName);
			Directory.CreateDirectory(fullDirName);
			var cmakeFile = Path.Combine(fullDirName, "CMakeLists.txt");
			// An existing CMakeLists.txt aborts the add. Otherwise a stub source file is written
			// and opened, then a CMakeLists.txt listing that file in COMPONENT_SRCS with "." as
			// its public include directory.
			if (File.Exists(cmakeFile))
				throw new Exception(cmakeFile + " already exists");

			var sourceFile = Path.Combine(fullDirName, result.FinalName + ".cpp");
			File.WriteAllText(sourceFile, "//TODO: add code for your component here");
			_Project.ItemSupplier.OpenFile(new SourcedPath(sourceFile), true);
			File.WriteAllText(cmakeFile, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\nset(COMPONENT_SRCS \"" + result.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");
			dirName = ESPIDF_ToRelativeOrAbsolutePath(_Project.MakeAbsolute(listsLocation.Root).FullName, fullDirName);
		}
		else
		{
			var selectedFiles = _Project.SelectFiles(_Project.MakeAbsolute(listsLocation.Combine("components")), "CMake files|CMakeLists.txt", _Project.MakeAbsolute(listsLocation.Root), out string[] actualFilters);
			// Cancelling the file picker leaves no file and throws OperationCanceledException. The
			// directory path gets forward slashes to match CMake arguments.
			dirName = Path.GetDirectoryName(selectedFiles?.FirstOrDefault()?.FileName ?? throw new OperationCanceledException());
			dirName = PathUtils.TrimTrailingSeparator(dirName).Replace('\\', '/');
		}

		var relativeDirName = PathUtils.TrimTrailingSeparator(dirName);
		// "components" and directories already listed are not added again. If the command is
		// missing, it is created at the offset of the first include statement.
		if (relativeDirName != "components" && !(existingDirs?.Contains(relativeDirName) == true))
		{
			if (extraDirsTarget == null)
			{
				var firstInclude = listModel.Statements.FirstOrDefault(x => x.Name == "include") ?? throw new Exception("Failed to locate the first 'include' statement in " + listModel.FileName);
				extraDirsTarget = listModel.FindCommand("EXTRA_COMPONENT_DIRS", true, firstInclude.Position.Offset);
			}
			extraDirsTarget.AddArgument(relativeDirName);
			extraDirsTarget.Flush();
		}
		// The directory is recorded even when the list was not changed.
		addedDirectories.Add(PathUtils.NormalizeForComparison(dirName));
		_Project.Rehash();
	}

	protected override bool IsDirty => base.IsModified || addedDirectories.Count > 0;

	private string ESPIDF_ToRelativeOrAbsolutePath(string baseDir, string path)
	{
		// A relative result such as "comp\x" becomes "comp/x". A rooted result is converted to the
		// project's portable absolute form instead.
		string cmake_path = CMakeManager.GetRelativeCMakePath(baseDir, path, false);
		if (Path.IsPathRooted(cmake_path))
			return _Project.ConvertAbsolutePathToPortable(cmake_path);
		return cmake_path.Replace('\\', '/');
	}

	public void RemoveComponent(CodeModel.Target cmakeItem, bool deleteFiles)
	{
		var sourceDir = _Project.Locations?.MainSourceDirectory ?? throw new Exception("Unknown main source directory");
		var listsLocation = new MakefileLocation(sourceDir, PathOrigin.SourceDirectory);
		var listModel = OpenListsFile(string.Format("{0}/CMakeLists.txt", listsLocation));
		var componentPath = _Project.MakeAbsolute(cmakeItem.sourceDirectory).FullName;
		var path_of_component = PathUtils.TrimTrailingSeparator(ESPIDF_ToRelativeOrAbsolutePath(_Project.MakeAbsolute(listsLocation.Root).FullName, componentPath));
		var extraDirsTarget = listModel.FindCommand("EXTRA_COMPONENT_DIRS", false, 0);
		var existingDirs = extraDirsTarget?.Arguments?.Skip(1).Select(x => x.Text).WhereNotNull().ToArray();
		bool already_included = existingDirs?.Contains(path_of_component) == true;
		// Without deleteFiles, the component must be listed in EXTRA_COMPONENT_DIRS, or there
		// would be nothing to remove, so this throws.
		if (!deleteFiles && !already_included)
			throw new Exception("EXTRA_COMPONENT_DIRS does not contain " + path_of_component + ". Please try removing the component manually or delete it physically.");
		if (deleteFiles)
			FileSystemUtils.DeleteDirectory(componentPath);
		if (already_included)
		{
			int existing_siblings = 0;
			var directory_of_all_sub_components = Path.GetDirectoryName(componentPath);
			// Counts sibling directories with a CMakeLists.txt, excluding the component itself by
			// case-insensitive full path.
			foreach (var directory in Directory.GetDirectories(directory_of_all_sub_components))
				if (Path.GetFullPath(directory).ToLower() != Path.GetFullPath(componentPath).ToLower() && File.Exists(directory + "\\CMakeLists.txt"))
					existing_siblings++;
			bool can_be_deleted_without_any_confirmation;
			// With no siblings, the entry is removed. With siblings and deleteFiles, the entry is
			// kept. Otherwise the user is asked, for example "remove 2 other components";
			// declining returns before the state refresh.
			if (existing_siblings == 0)
				can_be_deleted_without_any_confirmation = true;
			else if (deleteFiles)
				can_be_deleted_without_any_confirmation = false;
			else
			{
				if (!UserPrompt.AskYesNo(string.Format("Removing this component from the project will remove {0} other components in {1} as well.\nProceed with the removal?", existing_siblings, directory_of_all_sub_components)))
					return;
				can_be_deleted_without_any_confirmation = true;
			}

			if (can_be_deleted_without_any_confirmation)
			{
				extraDirsTarget.RemoveArgument(path_of_component);
				extraDirsTarget.Flush();
			}
		}
		var component = GetComponentState(cmakeItem, false);
		// The component's state is marked for refresh before Rehash so that the next model load
		// reloads it.
		component.NeedsRefresh = true;
		_Project.Rehash();
	}

	private TargetManagerBase.ListCommand ESPIDF_OpenOrCreateMainComponent(ref CodeModel.Target cmakeItem)
	{
		// Works on the main component's CMakeLists.txt. If COMPONENT_SRCS is missing, the user is
		// asked, and declining throws OperationCanceledException. On yes, the list is created,
		// filled with every current source, and COMPONENT_SRCDIRS is deleted if present.
		ResolveMainComponent(ref cmakeItem);
		var listModel = OpenListsFile(PathUtils.Combine(cmakeItem.sourceDirectory, "CMakeLists.txt"));
		var srcs = listModel.FindCommand("COMPONENT_SRCS", false, 0);
		if (srcs == null)
		{
			var src_dirs = listModel.FindCommand("COMPONENT_SRCDIRS", false, 0);
			string message;
			if (src_dirs != null)
				message = "The current component is using implicit source file lists via the COMPONENT_SRCDIRS variable. Before you can add/remove sources via Solution Explorer, it needs to be switched to explicit source lists (COMPONENT_SRCS). Proceed with the conversion?";
			else
				message = "The current component is missing the explicit source list (COMPONENT_SRCS). Do you want to add it?";
			if (!UserPrompt.AskYesNo(message))
				throw new OperationCanceledException();
			srcs = listModel.FindCommand("COMPONENT_SRCS", true, 0);
			foreach (var src in cmakeItem.AllSources)
				srcs.AddArgument(src);
			src_dirs?.Delete();
		}
		return srcs;
	}

	public override void AddSources(CodeModel.Target target, GeneratorSourceFile[] generatorSourceFiles, ItemGroupWrapper targetItemGroup, VirtualSourceFolder virtualSourceFolder)
	{
		var srcs = ESPIDF_OpenOrCreateMainComponent(ref target);
		var updater = GetComponentState(target, false);
		var existingArgs = srcs.Arguments.Select(a => a.Text ?? "").ToHashSet(null);
		var newFiles = new List<GeneratorSourceFile>();
		foreach (var generatorSourceFile in generatorSourceFiles)
		{
			// Files already in the list are skipped. A new header is written to COMPONENT_SRCS
			// only when header discovery mode is None, but every new file, headers included, goes
			// into LocalSourceFiles.
			if (!existingArgs.Contains(generatorSourceFile.FileName))
			{
				newFiles.Add(generatorSourceFile);
				if (!ProjectBase.IsHeaderType(generatorSourceFile.Type) || _Project.BuildSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
					srcs.AddArgument(generatorSourceFile.FileName);
			}
		}
		srcs.Flush();
		updater.LocalSourceFiles.AddRange(newFiles.Select(f => f.FileName));

		// The virtual folder receives every given file, including ones already in the list.
		if (virtualSourceFolder != null)
			foreach (var file in generatorSourceFiles)
				virtualSourceFolder.Files.Add(file.FileName);
		_Project.RefreshSources();
	}

	protected override TargetManagerBase.FileGroup CreateFileGroup(ref CodeModel.Target target)
	{
		return new ComponentFileGroup(this, ref target);
	}

	public override TargetManagerBase.ModelUpdate GetComponentDirectories(CodeModel model, out ModelExtras extras)
	{
		// The base extras are replaced with this session's added directories.
		var result = base.GetComponentDirectories(model, out extras);
		extras = new ComponentDirectoryList { Directories = addedDirectories.ToArray() };
		return result;
	}

	protected override void ResetComponents()
	{
		base.ResetComponents();
		addedDirectories.Clear();
	}

	protected override string GetComponentName(CodeModel.Target target)
	{
		ResolveMainComponent(ref target);
		return base.GetComponentName(target);
	}

	protected override bool IsUtilityTarget(CodeModel.Target target)
	{
		return target.type == "UTILITY";
	}

	class ComponentFileGroup : TargetManagerBase.FileGroup
	{
		private readonly TargetManagerBase.ListCommand _Sources;

		public ComponentFileGroup(EspIdfComponentManager manager, ref CodeModel.Target target)
		{
			// Construction can prompt or throw via ESPIDF_OpenOrCreateMainComponent, then reloads
			// the component's state.
			_Sources = manager.ESPIDF_OpenOrCreateMainComponent(ref target);
			var state = manager.GetComponentState(target, false);
			state.Reload();
		}

		public TargetManagerBase.FileEntry[] GetFilteredItems(Predicate<string> filter)
		{
			// Skip(1) drops the variable name. Each argument token that passes the filter is
			// returned with its command, so later edits can change or remove that token.
			return _Sources.Syntax.Elements.Skip(1)
				.OfType<CMakeToken.Argument>()
				.Where(t => filter(t.Value))
				.Select(t => new TargetManagerBase.FileEntry { Command = _Sources, Token = t })
				.ToArray();
		}
	}
}
