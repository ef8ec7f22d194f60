/*
 * Edits ESP-IDF CMake projects: adds, removes and tests components, manages component
 * dependencies, renames the project and adds SPIFFS images. Most operations load the top-level
 * CMakeLists.txt from the project directory and change statements such as project() or the
 * EXTRA_COMPONENT_DIRS list. Directories of newly added components and names of new test
 * components are queued in two sets. HasQueuedTargets reports these sets, ApplyTargetEdits passes
 * them on in a ComponentFileFilter, and ClearTargetStates empties them. Each editing operation
 * ends with a subsystem reload.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Embedded;

internal partial class IdfComponentManager : CMakeEditManager
{
	/// <summary>How AddComponent brings a component in: a new one from the template, an existing CMakeLists.txt, or a clone of the ESP32 Arduino core.</summary>
	public enum ComponentAddMode
	{
		New,
		Existing,
		ArduinoCore,
	}

	/// <summary>
	/// Last path parts of component directories added since the last ClearTargetStates.
	/// ApplyTargetEdits passes them on as the filter's Patterns.
	/// </summary>
	readonly HashSet<string> _AddedComponentDirectories;
	/// <summary>
	/// Names of components given a test subfolder by OnTargetChanged. ApplyTargetEdits passes them
	/// on as the filter's Paths.
	/// </summary>
	readonly HashSet<string> _AddedTestComponents;
	readonly EspIdfCMakeSubsystem _Subsystem;

	public IdfComponentManager(EspIdfCMakeSubsystem subsystem) : base(subsystem)
	{
		_AddedComponentDirectories = new HashSet<string>();
		_AddedTestComponents = new HashSet<string>();
		_Subsystem = subsystem;
	}

	protected override PropertyRuleSet GetDefinitionSet()
	{
		return new PropertyRuleSet(Path.Combine(PropertyRuleSet.CMakeRulesPath, "espidf"), base.GetDefinitionSet());
	}

	public override void ResolveTargetForEdit(ref ProjectModel.BuildTarget target, CMakeEditManager.TargetAccessKind kind)
	{
		// Edits aimed at the main target are redirected to the main component, because the main
		// component holds the editable settings.
		if (target == _Subsystem.ProjectModel?.MainTarget)
			target = _Subsystem.ProjectModel?.MainComponent ?? throw new Exception("Failed to locate main ESP-IDF component");
	}

	public ArgumentModel.ICommandSet GetExtraComponentDirs()
	{
		var mainDir = new DebugContext(_Subsystem.ProjectModel?.ProjectDirectory ?? throw new Exception("Unknown main source directory"), ItemSortOrder.Default);
		var cmakeFile = LoadCMakeFile(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
		// Returns the EXTRA_COMPONENT_DIRS list from the top-level CMakeLists.txt. AddComponent
		// both reads it and changes it.
		return cmakeFile.GetList("EXTRA_COMPONENT_DIRS", "include", ExecutionMode.Parallel, false);
	}

	public void AddComponent(ComponentAddMode mode)
	{
		var mainDir = new DebugContext(_Subsystem.ProjectModel?.ProjectDirectory ?? throw new Exception("Unknown main source directory"), ItemSortOrder.Default);
		var extraDirs = GetExtraComponentDirs();
		string[] extraDirNames = extraDirs.Commands.ArraySelect(d => d.Title).WhereNotNullArray();
		string relativePath;

		if (mode == ComponentAddMode.New || mode == ComponentAddMode.ArduinoCore)
		{
			// A new component goes into the first listed extra directory that has no "$" in it and
			// exists on disk. If there is none, it goes into <project>/components. A directory
			// check that throws counts as non-existent.
			string baseDir = extraDirNames?
				.Where(d => !d.Contains("$"))
				.Select(d => _Subsystem.MapPath(mainDir.Combine(d)).FullPath)
				.FirstOrDefault(dir =>
				{
					try
					{
						return Directory.Exists(dir);
					}
					catch
					{
						return false;
					}
				}) ?? _Subsystem.MapPath(mainDir.Combine("components")).FullPath;

			if (mode == ComponentAddMode.New)
			{
				var items = new[] { new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } };
				var result = AddNewProjectItemWindow.Run(items, baseDir, new ProjectItemCallbacks<EspIdfCMakeSubsystem>(_Subsystem));
				string componentDir = Path.Combine(result.Location, result.FinalName);
				Directory.CreateDirectory(componentDir);
				string cmakeListsFile = Path.Combine(componentDir, "CMakeLists.txt");
				// The directory may already exist. An existing CMakeLists.txt stops the operation,
				// so no user component is overwritten.
				if (File.Exists(cmakeListsFile))
					throw new Exception(cmakeListsFile + " already exists");

				string sourceFile = Path.Combine(componentDir, result.FinalName + ".cpp");
				File.WriteAllText(sourceFile, "//TODO: add code for your component here");
				_Subsystem.OpenFile(new SourcedPath(sourceFile), true);

				string header = "#Created by VisualKernel. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n";
				// The CMakeLists.txt template follows the project's style. It uses
				// idf_component_register if any target was declared that way, and otherwise the
				// COMPONENT_SRCS / register_component form.
				if (UsesComponentRegister)
					File.WriteAllText(cmakeListsFile, header + "\nidf_component_register(SRCS \"" + result.FinalName + ".cpp\" INCLUDE_DIRS \".\")\n");
				else
					File.WriteAllText(cmakeListsFile, header + "\nset(COMPONENT_SRCS \"" + result.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");

				// This yields a path relative to the project. For example,
				// <project>/components/foo becomes "components/foo".
				relativePath = MakeRelativePath(_Subsystem.MapPath(mainDir.FullPath).FullPath, componentDir);
			}
			else
			{
				string arduinoDir = Path.Combine(baseDir, "arduino");
				// The clone target <baseDir>/arduino must not exist yet, because git clone would
				// fail into a non-empty directory.
				if (Directory.Exists(arduinoDir))
					throw new Exception(arduinoDir + " already exists");

				// baseDir may be the fallback components directory, which may not exist yet, so it
				// is created before the clone runs there.
				Directory.CreateDirectory(baseDir);
				var cloneAction = IDFCheckoutSelector.BuildGitAction(new EspressifToolchainInfo(_Subsystem.ManagedToolchain ?? throw new Exception("No toolchain")), baseDir, "clone --recursive https://github.com/espressif/arduino-esp32.git arduino");
				ProcessTaskRunner.RunCommandWithProgress(cloneAction, "Cloning Arduino Core", "Failed to clone Arduino core. Check git output.", null);
				if (MessageDialogs.AskYesNo("ESP32 Arduino core cloned and referenced successfully. Do you want to view the instructions on integrating it into the project?", new object[0]))
					HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.ArduinoIntegration);

				relativePath = MakeRelativePath(_Subsystem.MapPath(mainDir.FullPath).FullPath, arduinoDir);
			}
		}
		else
		{
			string[] unused;
			// If the selection is cancelled, an OperationCanceledException is thrown. Otherwise
			// the chosen CMakeLists.txt gives its parent folder, with backslashes turned into
			// forward slashes.
			var selection = _Subsystem.BrowseForFiles(_Subsystem.MapPath(mainDir.Combine("components")), "CMake files|CMakeLists.txt", _Subsystem.MapPath(mainDir.FullPath), out unused);
			relativePath = selection?.FirstOrDefault()?.FullPath ?? throw new OperationCanceledException();
			relativePath = PathHelper.GetParentPath(relativePath).Replace('\\', '/');
		}

		string parentDir = PathHelper.GetParentPath(relativePath);
		// Components directly under "components" need no EXTRA_COMPONENT_DIRS entry. For
		// "libs/foo", parentDir is "libs", and the list is changed only when "libs" is not already
		// in it.
		if (parentDir != "components")
		{
			if (extraDirNames == null || !extraDirNames.Contains(parentDir))
				extraDirs.Find(null, ExecutionMode.Parallel, parentDir);
		}

		// Only the last path part is queued, for example "foo" for "libs/foo". The reload that
		// follows then sees HasQueuedTargets as true.
		_AddedComponentDirectories.Add(PathHelper.GetLastComponent(relativePath));
		_Subsystem.Reload();
	}

	public void AddProjectArgument(string argument)
	{
		var mainDir = new DebugContext(_Subsystem.ProjectModel?.ProjectDirectory ?? throw new Exception("Unknown main source directory"), ItemSortOrder.Default);
		var cmakeFile = LoadCMakeFile(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
		var projectStatement = cmakeFile.Statements.FirstOrDefault(s => s.Name == "project") ?? throw new Exception("Failed to locate the project statement");
		// All arguments of the first project() statement are replaced by one token, so any extra
		// arguments it had are dropped. EspIdfMainTarget.Rename uses this.
		projectStatement.Arguments.Assign(new CMakeNode[] { new CMakeNode.TokenNode(argument, true) });
		projectStatement.Commit(null);
	}

	static string GetComponentDirectoryName(ProjectModel.BuildTarget target)
	{
		string directory = target.SourceDirectory;
		if (directory == null)
			return directory;
		// A component's name is the last part of its source directory. A target with no source
		// directory gives null.
		return PathUtils.GetLastPathComponent(directory);
	}

	public void ManageDependencies(ProjectModel.BuildTarget target)
	{
		var editableTarget = PrepareEditableTarget(ref target, CMakeEditManager.TargetAccessKind.Dependencies, CMakeEditManager.TargetEditFlags.None);
		var requires = (ArgumentModel.ICommandSet)editableTarget.Properties.GetProperty("component.requires", true);
		var privateRequires = (ArgumentModel.ICommandSet)editableTarget.Properties.GetProperty("component.priv_requires", true);
		string componentName = GetComponentDirectoryName(target) ?? throw new Exception("Failed to determine component name");
		// The candidates for the dependency dialog are all non-external components with a known
		// name, except the component being edited.
		string[] otherComponents = _Subsystem.ProjectModel.Components
			.Where(t => !ProjectExtensions.IsExternalProject(t))
			.Select(GetComponentDirectoryName)
			.Where(name => name != null && name != componentName)
			.ToArray();

		ManageIDFDependenciesWindow.Run(componentName, requires, privateRequires, otherComponents);
	}

	/// <summary>
	/// Pending component directories or test components count as queued edits, in addition to those
	/// the base class tracks.
	/// </summary>
	protected override bool HasQueuedTargets => base.HasQueuedTargets || _AddedComponentDirectories.Count > 0 || _AddedTestComponents.Count > 0;

	bool UsesComponentRegister => _Subsystem.Targets.FirstOrDefault(t => t.Target2.Backtrace?.FirstOrDefault(e => e.StatementName == "idf_component_register").StatementName != null) != null;

	string MakeRelativePath(string baseDir, string path)
	{
		string relativePath = PathUtils.GetRelativePath(baseDir, path, false);
		if (Path.IsPathRooted(relativePath))
			return _Subsystem.ToGdbSourcePath(relativePath);
		return relativePath.Replace('\\', '/');
	}

	public void RemoveComponent(ProjectModel.BuildTarget target, bool deletePhysically)
	{
		var mainDir = new DebugContext(_Subsystem.ProjectModel?.ProjectDirectory ?? throw new Exception("Unknown main source directory"), ItemSortOrder.Default);
		var cmakeFile = LoadCMakeFile(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
		string componentDir = _Subsystem.MapPath(target.SourceDirectory).FullPath;
		// For <project>/libs/foo, relativeDir is "libs". That value must match an
		// EXTRA_COMPONENT_DIRS entry title.
		string relativeDir = PathHelper.GetParentPath(MakeRelativePath(_Subsystem.MapPath(mainDir.FullPath).FullPath, componentDir));
		var extraDirs = cmakeFile.GetList("EXTRA_COMPONENT_DIRS", null, ExecutionMode.Parallel, false);
		var entry = extraDirs.Commands?.FirstOrDefault(c => c.Title == relativeDir);

		// If the component is not deleted from disk and has no list entry, removing it from the
		// project alone would change nothing, so the method stops here.
		if (!deletePhysically && entry == null)
			throw new Exception("EXTRA_COMPONENT_DIRS does not contain " + relativeDir + ". Please try removing the component manually or delete it physically.");

		if (deletePhysically)
			PackageDownloader.DeleteDirectory(componentDir);

		if (entry != null)
		{
			int otherComponentCount = 0;
			string parentDir = Path.GetDirectoryName(componentDir);
			// Counts the sibling folders that have their own CMakeLists.txt, comparing paths
			// without case. For example, a parent with foo, bar and baz, each holding a
			// CMakeLists.txt, gives 2 when removing foo.
			foreach (string dir in Directory.GetDirectories(parentDir))
			{
				if (Path.GetFullPath(dir).ToLower() != Path.GetFullPath(componentDir).ToLower() && File.Exists(Path.Combine(dir, "CMakeLists.txt")))
					otherComponentCount++;
			}

			bool removeEntry;
			// If the component is the only one in its folder, the entry goes. If it is deleted
			// from disk and has siblings, the entry stays for them. Otherwise the user must
			// confirm dropping the siblings too, and a "no" stops the method before the target is
			// marked removed.
			if (otherComponentCount == 0)
				removeEntry = true;
			else if (deletePhysically)
				removeEntry = false;
			else
			{
				if (!MessageDialogs.AskYesNo(string.Format("Removing this component from the project will remove {0} other components in {1} as well.\nProceed with the removal?", otherComponentCount, parentDir), new object[0]))
					return;
				removeEntry = true;
			}

			if (removeEntry)
				extraDirs.Contains(entry);
		}

		// The target is marked removed in all paths that get this far. That is what hides it in
		// ComponentGroupNode.
		var editableTarget = PrepareEditableTarget(ref target, CMakeEditManager.TargetAccessKind.Removal, CMakeEditManager.TargetEditFlags.None);
		editableTarget.IsRemoved = true;
		_Subsystem.Reload();
	}

	public override CMakeEditManager.ReferenceRenamer ApplyTargetEdits(ProjectModel model, out BuildRequest2 request)
	{
		var result = base.ApplyTargetEdits(model, out request);
		request = new ComponentFileFilter { Patterns = _AddedComponentDirectories.ToArray(), Paths = _AddedTestComponents.ToHashSet(null) };
		return result;
	}

	protected override void ClearTargetStates()
	{
		base.ClearTargetStates();
		_AddedComponentDirectories.Clear();
		_AddedTestComponents.Clear();
	}

	protected override bool IsDeletionBlocked(ProjectModel.BuildTarget target)
	{
		// UTILITY targets cannot be deleted.
		return target.Info.type == "UTILITY";
	}

	public void OnTargetChanged(ProjectModel.BuildTarget target)
	{
		// Creating a test folder during a refresh is refused, because the model it reads may be
		// changing.
		if (IsRefreshing)
			throw new Exception("The ESP-IDF project is currently being refreshed and cannot be edited");

		string componentDir = target?.SourceDirectory ?? throw new Exception("Unknown source directory");
		string componentName = Path.GetFileName(componentDir);
		string testDir = Path.Combine(componentDir, "test");
		if (Directory.Exists(testDir))
			throw new Exception(testDir + " already exists");

		Directory.CreateDirectory(testDir);

		string testFile = "test_" + componentName;
		// A component with any .cpp source gets a C++ test. For component foo this creates
		// test/test_foo.cpp, otherwise test/test_foo.c.
		if (target.Sources.Sources?.FirstOrDefault(s => s?.Path?.HasExtension(".cpp", true) ?? false) != null)
			testFile += ".cpp";
		else
			testFile += ".c";

		File.WriteAllText(Path.Combine(testDir, testFile), "#include <unity.h>\r\n\r\nTEST_CASE(\"" + componentName + "_test\", \"\")\r\n{\r\n\tTEST_ASSERT_EQUAL(2 * 2, 4);\r\n}");

		// The test CMakeLists.txt requires unity and the component itself, in the same style the
		// project already uses.
		if (UsesComponentRegister)
			File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), "idf_component_register(SRCS " + testFile + "\r\n\tREQUIRES unity " + componentName + ")");
		else
			File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), "set(COMPONENT_SRCS \"" + testFile + "\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\nset(COMPONENT_REQUIRES unity " + componentName + ")\n\nregister_component()\n");

		_AddedTestComponents.Add(componentName);
		// The new test component is enabled and queued, the model is invalidated, and then the
		// project reloads. This order makes sure the reload rebuilds the model instead of reusing
		// the cached one.
		_Subsystem.UpdateEnabledUnitTests(new[] { componentName }, true);
		_Subsystem.InvalidateModel();
		_Subsystem.Reload();
	}

	public void CreateSpiffsImage(string partitionName, string directory, bool flashInProject)
	{
		var mainComponent = _Subsystem.ProjectModel.MainComponent ?? throw new Exception("Unknown main component");
		// The image directory is written relative to the path GetTargetName returns for the main
		// component, with forward slashes.
		string relativeDir = PathUtils.GetRelativePath(_Subsystem.GetTargetName(mainComponent, null, false), directory, false).Replace('\\', '/');
		var cmakeFile = LoadCMakeFile(mainComponent.Session.Definition.Target.RawFilePath);
		// This builds spiffs_create_partition_image(<partition> <dir> [FLASH_IN_PROJECT]). The
		// flag is dropped by WhereNotNullArray when flashInProject is false.
		var statement = new QueryDefinition
		{
			correspondingCommand = "spiffs_create_partition_image",
			parameters = new[] { partitionName, relativeDir, flashInProject ? "FLASH_IN_PROJECT" : null }.WhereNotNullArray(),
		};

		int insertedIndex;
		cmakeFile.InsertStatement(ExecutionMode.Parallel, null, statement, out insertedIndex);
		_Subsystem.Reload();
		// The directory is created after the reload, so the statement is already saved even if
		// this step fails.
		Directory.CreateDirectory(directory);
	}
}
