/*
 * Adds, removes and edits ESP-IDF components by rewriting CMakeLists.txt files: the main
 * directory's EXTRA_COMPONENT_DIRS list and each component's COMPONENT_SRCS list. Each edit either
 * throws before touching anything or commits the changed variable, records the change on the
 * component's entry, then triggers reconfiguration or a source-changed notice. The main target is
 * swapped for the main component before any lookup, so both resolve to the same entry. Names of
 * newly added component folders are kept until ResetState, counted as pending changes, and saved
 * with the project state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;

internal class CMakeComponentManager : CMakeSubsystemBase {
	/// <summary>
	/// Folder names of components added through AddComponent since the last ResetState.
	/// </summary>
	private readonly HashSet<string> _virtualComponents;
	private readonly EspIdfProject Env;
	private readonly CMakeSettingKinds _buildBridge;

	public CMakeComponentManager(EspIdfProject env) : base(env) {
		_virtualComponents = new HashSet<string>();
		Env = env;
		_buildBridge = new CMakeSettingKinds(this);
	}

	/// <summary>
	/// Swaps the model's main target for its main component when the passed reference is that exact
	/// object, so edits go to the component's own CMakeLists.txt; throws when no main component is
	/// available.
	/// </summary>
	public void ResolveMainComponent(ref CMakeServerClient.Message.Reply.CodeModel.Target lib) {
		if ((object)lib == Env.CurrentModel?.MainTarget) {
			lib = Env.CurrentModel?.MainComponent ?? throw new Exception("Failed to locate main ESP-IDF component");
		}
	}

	public void AddComponent(bool isComponent) {
		string mainSourceDirectory = Env.MainSourceFile.Path;
		if (mainSourceDirectory == null) {
			throw new Exception("Unknown main source directory");
		}

		PathMatcher mainDirectory = new PathMatcher(mainSourceDirectory, ItemSortOrder.d);
		CMakeFile topLevelCMakeListsTxt = GetFile(string.Format("{0}/CMakeLists.txt", mainDirectory));
		// In the values read here, the first argument of the set statement is the variable name,
		// hence Skip(1); a missing statement or argument list leaves the array null.
		CMakeVariable extraComponentDirs = topLevelCMakeListsTxt.GetSetStatement("EXTRA_COMPONENT_DIRS", false, 0);
		string[] componentDirectories;
		if (extraComponentDirs == null) {
			componentDirectories = null;
		}
		else {
			IEnumerable<CMakeCommand> values = extraComponentDirs.AllArguments;
			if (values == null) {
				componentDirectories = null;
			}
			else {
				IEnumerable<CMakeCommand> extraComponentDirValues = values.Skip(1);
				componentDirectories = (extraComponentDirValues == null) ? null : extraComponentDirValues.Select((CMakeCommand v) => v.Text).WhereNotNull().ToArray();
			}
		}

		string[] existingComponentDirs = componentDirectories;
		string componentPath;
		if (isComponent) {
			// Starts the dialog in the first listed extra directory that exists, skipping entries
			// containing "$" because those hold unexpanded CMake variables; any exception from the
			// existence check counts as missing, and the main directory's "components" folder is
			// the fallback.
			string initialComponentDir = existingComponentDirs?.Where((string v) => !v.Contains("$")).Select((string v) => Env.GetFilePath(mainDirectory.d(v)).DisplayPath).FirstOrDefault((string p) => {
				try {
					return Directory.Exists(p);
				} catch {
					return false;
				}
			}) ?? Env.GetFilePath(mainDirectory.d("components")).DisplayPath;
			AddNewProjectItemWindow.Item[] newItems = new AddNewProjectItemWindow.Item[]
			{
				new AddNewProjectItemWindow.Item {
					Name = "ESP-IDF Component",
					Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
					FileNameBase = "Component"
				}
			};
			AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(newItems, initialComponentDir, new ProjectItemCallbacks<EspIdfProject>(Env));
			string componentDirectory = Path.Combine(result.Location, result.FinalName);
			Directory.CreateDirectory(componentDirectory);
			string cMakeListsTxt = Path.Combine(componentDirectory, "CMakeLists.txt");
			// An existing CMakeLists.txt stops the method before anything is written, though the
			// directory may already have been created.
			if (File.Exists(cMakeListsTxt)) {
				throw new Exception(cMakeListsTxt + " already exists");
			}

			string sourceFile = Path.Combine(componentDirectory, string.Concat(new string[]
			{
				result.FinalName,
				".cpp"
			}));
			File.WriteAllText(sourceFile, "//TODO: add code for your component here");
			Env.OpenFile(new SourcedPath(sourceFile), true);
			// The generated list names the single new .cpp file, adds the component folder as an
			// include directory and registers the component.
			File.WriteAllText(cMakeListsTxt, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\nset(COMPONENT_SRCS \"" + result.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");
			componentPath = PathLocal(Env.GetFilePath(mainDirectory.FolderPath).DisplayPath, componentDirectory);
		}
		else {
			string[] selectedPaths;
			ChildItemNode[] array = Env.BrowseForExistingFiles(Env.GetFilePath(mainDirectory.d("components")), "CMake files|CMakeLists.txt", Env.GetFilePath(mainDirectory.FolderPath), out selectedPaths);
			string selectedFile;
			if (array == null) {
				selectedFile = null;
			}
			else {
				ChildItemNode componentSource = array.FirstOrDefault<ChildItemNode>();
				selectedFile = componentSource?.RelativePath;
			}
			// Closing the browser without choosing a file cancels the whole operation.
			if (selectedFile == null) {
				throw new OperationCanceledException();
			}
			componentPath = selectedFile;
			// The component is the folder holding the chosen CMakeLists.txt; slashes are
			// normalized so it compares against EXTRA_COMPONENT_DIRS entries.
			componentPath = PathHelper.GetParentPath(componentPath).Replace('\\', '/');
		}
		// The parent folder, not the component itself, goes into EXTRA_COMPONENT_DIRS; for
		// "libs/foo" the entry is "libs", while "components/bar" needs no entry.
		string items = PathHelper.GetParentPath(componentPath);
		if (items != "components" && (existingComponentDirs == null || !existingComponentDirs.Contains(items))) {
			if (extraComponentDirs == null) {
				CMakeArgument includeStatement = topLevelCMakeListsTxt.Statements.FirstOrDefault((CMakeArgument v) => v.Name == "include");
				if (includeStatement == null) {
					throw new Exception("Failed to locate the first 'include' statement in " + topLevelCMakeListsTxt.FilePath);
				}
				// The new set statement uses the first include statement's line as its position,
				// so a file without any include is rejected.
				extraComponentDirs = topLevelCMakeListsTxt.GetSetStatement("EXTRA_COMPONENT_DIRS", true, includeStatement.Position.Line);
			}
			extraComponentDirs.AddValue(items);
			extraComponentDirs.Commit();
		}
		_virtualComponents.Add(PathHelper.GetFileName(componentPath));
		Env.Reconfigure();
	}

	/// <summary>
	/// Newly added components count as unsaved changes even when no other edits exist.
	/// </summary>
	protected override bool HasPendingChanges => base.HasPendingChanges || _virtualComponents.Count > 0;

	/// <summary>
	/// Returns a relative to b with forward slashes; if no relative form exists and the result is
	/// still rooted, it is converted with ToGdbSourcePath instead.
	/// </summary>
	private string PathLocal(string b, string a) {
		string c = PathHelper.MakeRelative(b, a, false);
		if (Path.IsPathRooted(c)) {
			return Env.ToGdbSourcePath(c);
		}

		return c.Replace('\\', '/');
	}

	public void RemoveComponent(CMakeServerClient.Message.Reply.CodeModel.Target target, bool deleteFiles) {
		string mainSourceDirectory = Env.MainSourceFile.Path;
		if (mainSourceDirectory == null) {
			throw new Exception("Unknown main source directory");
		}

		PathMatcher mainDirectory = new PathMatcher(mainSourceDirectory, ItemSortOrder.d);
		CMakeFile cMakeListsTxt = GetFile(string.Format("{0}/CMakeLists.txt", mainDirectory));
		string componentDirectory = Env.GetFilePath(target.sourceDirectory).DisplayPath;
		// As in AddComponent, the value matched against EXTRA_COMPONENT_DIRS is the parent of the
		// component's relative path.
		string componentPath = PathHelper.GetParentPath(PathLocal(Env.GetFilePath(mainDirectory.FolderPath).DisplayPath, componentDirectory));
		CMakeVariable extraComponentDirs = cMakeListsTxt.GetSetStatement("EXTRA_COMPONENT_DIRS", false, 0);
		string[] componentDirectories;
		if (extraComponentDirs == null) {
			componentDirectories = null;
		}
		else {
			IEnumerable<CMakeCommand> values = extraComponentDirs.AllArguments;
			if (values == null) {
				componentDirectories = null;
			}
			else {
				IEnumerable<CMakeCommand> enumerable = values.Skip(1);
				componentDirectories = (enumerable == null) ? null : enumerable.Select((CMakeCommand v) => v.Text).WhereNotNull().ToArray();
			}
		}

		string[] extraComponentDirsArray = componentDirectories;
		bool isListed = extraComponentDirsArray != null && extraComponentDirsArray.Contains(componentPath);

		// Without deleting files, an unlisted component cannot be removed, since nothing in the
		// project file would change.
		if (!deleteFiles && !isListed) {
			throw new Exception("EXTRA_COMPONENT_DIRS does not contain " + componentPath + ". Please try removing the component manually or delete it physically.");
		}

		if (deleteFiles) {
			// Files are deleted before the sibling scan, so the scan below only counts other
			// component folders.
			Directory.Delete(componentDirectory, true);
		}

		if (isListed) {
			int componentCount = 0;
			string containingFolder = Path.GetDirectoryName(componentDirectory);
			string[] subDirs = Directory.GetDirectories(containingFolder);
			foreach (string subdir in subDirs) {
				// Paths are compared case-insensitively after full normalization; every other
				// subfolder holding a CMakeLists.txt counts as a component that shares this entry.
				if (Path.GetFullPath(subdir).ToLower() != Path.GetFullPath(componentDirectory).ToLower()) {
					if (File.Exists($"{subdir}\\CMakeLists.txt")) {
						componentCount++;
					}
				}
			}

			bool okay;
			if (componentCount == 0) {
				okay = true;
			}
			else if (deleteFiles) {
				okay = false;
			}
			else {
				// Declining returns without marking the component removed or reconfiguring.
				if (!ErrorReporter.AskYesNo($"Removing this component from the project will remove {componentCount} other components in {containingFolder} as well.\nProceed with the removal?", new object[0])) {
					return;
				}
				okay = true;
			}

			if (okay) {
				extraComponentDirs.RemoveValue(componentPath);
				extraComponentDirs.Commit();
			}
		}

		ComponentEntry entry = GetEntry(target, false);
		((ChangeSet)entry).Removed = true;
		Env.Reconfigure();
	}

	/// <summary>
	/// Resolves the main target first, then finds COMPONENT_SRCS in the component's CMakeLists.txt;
	/// if absent, asks the user, creates it from the target's current sources and drops
	/// COMPONENT_SRCDIRS. The returned variable is not committed here.
	/// </summary>
	private CMakeVariable GetOrCreateSourceList(ref CMakeServerClient.Message.Reply.CodeModel.Target target) {
		ResolveMainComponent(ref target);
		CMakeFile topLevelCMakeListsTxt = GetFile(PathHelper.Combine(target.sourceDirectory, "CMakeLists.txt"));

		CMakeVariable srcList = topLevelCMakeListsTxt.GetSetStatement("COMPONENT_SRCS", false, 0);
		if (srcList == null) {
			CMakeVariable dirList = topLevelCMakeListsTxt.GetSetStatement("COMPONENT_SRCDIRS", false, 0);

			string msg;
			if (dirList != null) {
				msg = "The current component is using implicit source file lists via the COMPONENT_SRCDIRS variable. Before you can add/remove sources via Solution Explorer, it needs to be switched to explicit source lists (COMPONENT_SRCS). Proceed with the conversion?";
			}
			else {
				msg = "The current component is missing the explicit source list (COMPONENT_SRCS). Do you want to add it?";
			}

			if (!ErrorReporter.AskYesNo(msg, new object[0])) {
				throw new OperationCanceledException();
			}

			srcList = topLevelCMakeListsTxt.GetSetStatement("COMPONENT_SRCS", true, 0);
			foreach (string file in target.AllSources) {
				srcList.AddValue(file);
			}

			dirList?.Delete();
		}

		return srcList;
	}

	public override void AddSourceFiles(CMakeServerClient.Message.Reply.CodeModel.Target target, ChildItemNode[] inputs, BuildSession lockBehavior, VirtualSourceFolder parentFolder) {
		CMakeVariable srcList = GetOrCreateSourceList(ref target);
		ComponentEntry entry = GetEntry(target, false);

		// The variable name argument is included in this set too; it only serves to filter
		// duplicates.
		HashSet<string> fileNames = srcList.AllArguments.Select(v => v.Text ?? "").ToHashSet(null);
		List<ChildItemNode> newInputs = new List<ChildItemNode>();
		foreach (ChildItemNode input in inputs) {
			// Inputs already listed are skipped entirely, both in the file and in AddedSources.
			if (!fileNames.Contains(input.RelativePath)) {
				newInputs.Add(input);

				//When auto-detection is enabled, header files won't be added to the project file
				if (!ProjectBase.IsHeaderFile(input.FullPath) || Env.ProjectModeSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None) {
					srcList.AddValue(input.RelativePath);
				}
			}
		}

		srcList.Commit();

		((ChangeSet)entry).AddedSources.AddRange(newInputs.Select(input => input.RelativePath));

		if (parentFolder != null) {
			foreach (ChildItemNode input in inputs) {
				// Every input goes into the virtual folder, including ones already in the source
				// list.
				parentFolder.Files.Add(input.RelativePath);
			}
		}

		Env.OnSourceChanged();
	}

	protected override SourceProviderBase CreateSourceProvider(ref CMakeServerClient.Message.Reply.CodeModel.Target target) {
		return new SourceFileProvider(this, ref target);
	}

	/// <summary>
	/// Keeps the base result but replaces the saved state with one carrying the names of added
	/// components.
	/// </summary>
	public override CMakeSettingsResult GetSavedComponents(CMakeServerClient.Message.Reply.CodeModel b, out ProjectState a) {
		CMakeSettingsResult ac = base.GetSavedComponents(b, out a);
		a = new ComponentState {
			Model = _virtualComponents.ToArray()
		};
		return ac;
	}

	protected override void ResetState() {
		base.ResetState();
		_virtualComponents.Clear();
	}

	protected override string GetComponentKey(CMakeServerClient.Message.Reply.CodeModel.Target target) {
		// Resolving first gives the main target and main component one key.
		ResolveMainComponent(ref target);
		return base.GetComponentKey(target);
	}

	protected override bool IsUtilityTarget(CMakeServerClient.Message.Reply.CodeModel.Target target) {
		return target.type == "UTILITY";
	}

	/// <summary>
	/// Exposes a component's COMPONENT_SRCS entries as editable source items.
	/// </summary>
	private class SourceFileProvider : SourceProviderBase
	{
		private readonly CMakeVariable cMakeListsTxt;

		/// <summary>
		/// Building the provider may prompt for or perform the source list conversion, and marks
		/// the entry edited.
		/// </summary>
		public SourceFileProvider(CMakeComponentManager bs, ref CMakeServerClient.Message.Reply.CodeModel.Target target) {
			cMakeListsTxt = bs.GetOrCreateSourceList(ref target);
			ComponentEntry entry = bs.GetEntry(target, false);
			entry.MarkEdited();
		}

		public override SourceFileItem[] GetSourceFiles(Predicate<string> allow) {
			// Skips the variable name and keeps only arguments that came from sources and pass the
			// filter, each paired with its set statement.
			return cMakeListsTxt.ArgumentsWithSources.Items.Skip(1).OfType<CMakeCommandSource>().Where(g => allow(g.Text)).Select(g => new SourceFileItem {
				Statement = cMakeListsTxt, Argument = g
			}).ToArray();
		}
	}
}
