/*
 * Lets the user edit ESP-IDF components of a project: adding and removing components, adding,
 * deleting and moving their source files, and editing the list variables in each component.mk.
 * Makefiles are opened through OpenMakefile into cached MakefileDocument objects, and each one
 * hands out MakefileVariable objects whose edits rewrite the matching lines in the shared text
 * contents. VariableListItems wraps those variables for the list-editor GUI, and edits reach the
 * makefile text when a VariableNode commits. Directory names of added components build up in
 * _ExtraFilesForBuildSystem until UpdateTargetSources copies them onto ESP-IDF target groups, and
 * ClearPendingSources empties the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB.Common_GUI.WPF;
using Dravidor;
using MeldeTia.Tools;
using VisualGDB.Common_GUI;
using VelmeNex.WPF.FilesAndLists;
using VelmeNex.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using System.Windows.Forms;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Core;
using VisualGDB.GUI.WPF;
using ZalmeZa;


internal partial class EspIdfComponents : ProjectOperationsBase
{
	public static partial class ComponentVariables
	{
		/// <summary>
		/// Descriptors for the component.mk variables the GUI can edit; the static constructor
		/// fills them in once, before first use.
		/// </summary>
		public readonly static VariableDescriptor COMPONENT_ADD_INCLUDEDIRS,
			COMPONENT_PRIV_INCLUDEDIRS,
			COMPONENT_ADD_LDFLAGS,
			COMPONENT_PRIV_COMMONFLAGS,
			COMPONENT_PRIV_DEFINES;

		static ComponentVariables()
		{
			COMPONENT_ADD_INCLUDEDIRS = new VariableDescriptor("COMPONENT_ADD_INCLUDEDIRS");
			// Kind IncludeDirectories makes COMPONENT_EXTRA_INCLUDES the companion variable:
			// VariableListItems sends absolute paths there and relative ones to
			// COMPONENT_PRIV_INCLUDEDIRS.
			COMPONENT_PRIV_INCLUDEDIRS = new VariableDescriptor("COMPONENT_PRIV_INCLUDEDIRS", VariableKind.IncludeDirectories, "COMPONENT_EXTRA_INCLUDES");
			COMPONENT_ADD_LDFLAGS = new VariableDescriptor("COMPONENT_ADD_LDFLAGS");
			// The literal null binds to the string-prefix constructor because an enum parameter
			// cannot take null, so Kind stays Generic and the extra variables are the C and C++
			// flag variables named by the base class.
			COMPONENT_PRIV_COMMONFLAGS = new VariableDescriptor("COMPONENT_PRIV_COMMONFLAGS", null, CFlagsVariable, CXXFlagsVariable);
			// A non-empty prefix makes CreateChildItem reference this variable in the flag
			// variables through $(addprefix -D,...), so each listed define reaches the compiler as
			// a -D option.
			COMPONENT_PRIV_DEFINES = new VariableDescriptor("COMPONENT_PRIV_DEFINES", "-D", CFlagsVariable, CXXFlagsVariable);
		}
	}

	/// <summary>
	/// Describes one editable makefile variable. ExtraVariables either holds the companion variable
	/// for include directories or the flag variables that must reference a Generic variable.
	/// </summary>
	public struct VariableDescriptor
	{
		/// <summary>
		/// Only tested for null or empty in CreateChildItem; it picks which reference form goes
		/// into the extra variables.
		/// </summary>
		public string Prefix;
		public string Name;
		public string[] ExtraVariables;
		public VariableKind Kind;

		/// <summary>
		/// Always produces a Generic descriptor; ExtraVariables is an empty array when none are
		/// passed, since params never yields null here.
		/// </summary>
		public VariableDescriptor(string name, string prefix = null, params string[] extraVariables)
		{
			Kind = VariableKind.Generic;
			Name = name;
			ExtraVariables = extraVariables;
			Prefix = prefix;
		}

		public VariableDescriptor(string name, VariableKind kind, params string[] extraVariables)
		{
			Name = name;
			Kind = kind;
			ExtraVariables = extraVariables;
			Prefix = null;
		}
	}

	/// <summary>
	/// Parsed makefiles keyed by full path, ignoring case. OpenMakefile replaces an entry once its
	/// text contents stop being valid.
	/// </summary>
	private readonly Dictionary<string, MakefileDocument> _BackingStructuredFiles = new Dictionary<string, MakefileDocument>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Last path segments of components added since the last ClearPendingSources, passed to the
	/// build system by UpdateTargetSources.
	/// </summary>
	private readonly HashSet<string> _ExtraFilesForBuildSystem = new HashSet<string>();
	private readonly ProjectHost _Backend;

	public EspIdfComponents(ProjectHost backend) : base(backend)
	{
		_Backend = backend;
	}

	/// <summary>
	/// Variables that are missing are not created here (createIfMissing is false), so AddIfNotNull
	/// leaves them out and the editor only shows assignments already present.
	/// </summary>
	public EditableVariableList GetVariableItems(ProjectItem item, VariableDescriptor descriptor)
	{
		var component = GetComponentInfo(item);
		var makefile = OpenMakefile(component.ComponentMakefile);
		var assignmentOperator = MakefileParser.AssignmentOperator.Default;
		var variables = new List<MakefileVariable>();
		variables.AddIfNotNull(makefile.GetOrCreateVariable(descriptor.Name, assignmentOperator, null, false, null));
		// Only include-directory descriptors load their companion variables; for Generic
		// descriptors the extra variables are flag variables that hold references, not list items.
		if (descriptor.Kind == VariableKind.IncludeDirectories)
		{
			foreach (var extraVariable in descriptor.ExtraVariables)
				variables.AddIfNotNull(makefile.GetOrCreateVariable(extraVariable, assignmentOperator, null, false, null));
		}

		return new VariableListItems(_Backend, component, makefile, variables.ToArray(), descriptor, assignmentOperator);
	}

	/// <summary>
	/// Either creates a new component directory with a stub source file and component.mk, or lets
	/// the user pick an existing component.mk. In both cases the main Makefile is made to see the
	/// component, and the projects are regenerated.
	/// </summary>
	public void AddComponent(TargetContextInfo context, bool createNew)
	{
		var paths = context.Target?.Paths;
		if (paths == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var group = context.Group as EspIdfTargetGroup ?? throw new Exception("Not an ESP-IDF target group");
		// Components are registered in the primary configuration's Makefile, so other targets of
		// the group are refused.
		if (context.Target != group.PrimaryConfiguration?.Target)
			throw new Exception("Can only add new components to the main target");

		var backingMKInfo = OpenMakefile(_Backend.GetObjectFromRelativePath(paths.GetPath("Makefile")));
		// EXTRA_COMPONENT_DIRS is split on spaces; EnsureNotNull keeps the later Contains checks
		// working when the variable is absent.
		var extraIncluded = backingMKInfo.Parser.GetVariableValues("EXTRA_COMPONENT_DIRS", " ", 0, -1).EnsureNotNull();

		SourceFile componentMakefile;

		if (createNew)
		{
			// Entries containing "$" are skipped because a make variable reference cannot be
			// resolved to a folder here. The first listed directory that exists becomes the
			// dialog's start folder, and errors from Directory.Exists count as missing. If none
			// qualifies, the project's "components" folder is used.
			var startPath = extraIncluded.Where(dir => !dir.Contains("$"))
				.Select(dir => _Backend.GetObjectFromRelativePath(paths.GetPath(dir)).FullPath)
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
				}) ?? _Backend.GetObjectFromRelativePath(paths.GetPath("components")).FullPath;

			var items = new[] { new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } };
			var newComponentDefinition = AddNewProjectItemWindow.Run(items, startPath, new HostServiceProvider<ProjectHost>(_Backend));
			var physicalPath = System.IO.Path.Combine(newComponentDefinition.Location, newComponentDefinition.FinalName);
			Directory.CreateDirectory(physicalPath);
			var mkPath = System.IO.Path.Combine(physicalPath, "component.mk");
			// The directory may already exist, since CreateDirectory does not fail on it, so an
			// existing component.mk is the check that stops an existing component from being
			// overwritten.
			if (File.Exists(mkPath))
				throw new Exception(mkPath + " already exists");
			var sourcePath = System.IO.Path.Combine(physicalPath, $"{newComponentDefinition.FinalName}.cpp");
			File.WriteAllText(sourcePath, "//TODO: add code for your component here");
			_Backend.Solution.EnsureAppropriateDevelopmentFlags(new FileSysObjectInfo(sourcePath), true);
			File.WriteAllText(mkPath, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			// The makefile path is stored relative to the target's base directory with forward
			// slashes, which is the form compared against "components" and EXTRA_COMPONENT_DIRS
			// below.
			componentMakefile = paths.CreateSourceFile(MakeRelativePath(_Backend.GetObjectFromRelativePath(paths.BaseDirectory).FullPath, mkPath));
		}
		else
		{
			// Only the first selected file is used; a cancelled dialog yields null and turns into
			// OperationCanceledException.
			var mk = _Backend.SelectCustomFilesForAdding(_Backend.GetObjectFromRelativePath(paths.GetPath("components")), "ESP-IDF Component Makefiles|component.mk", _Backend.GetObjectFromRelativePath(paths.BaseDirectory), out string[] selectedFilters)?.FirstOrDefault();
			if (mk == null)
				throw new OperationCanceledException();
			componentMakefile = mk;
		}

		// Example: "libs/foo/component.mk" gives componentDirectory "libs/foo" and parentDirectory
		// "libs".
		var componentDirectory = PathHelpers.GetDirectoryName(componentMakefile.RelativePath);
		var parentDirectory = PathHelpers.GetDirectoryName(componentDirectory);

		// Components under "components" or under a directory listed in EXTRA_COMPONENT_DIRS are
		// found by the build already. Any other component has its own directory appended to
		// SRCDIRS, without duplicates; if SRCDIRS is created, ClassifyEntry places it before the
		// project.mk include.
		if (parentDirectory != "components" && !extraIncluded.Contains(parentDirectory))
		{
			var sdirs = backingMKInfo.GetOrCreateVariable("SRCDIRS", MakefileParser.AssignmentOperator.Default, ClassifyEntry, true, null);
			sdirs.AppendValues(new[] { componentDirectory }, true);
		}
		// Only the last segment ("foo" for "libs/foo") is recorded.
		_ExtraFilesForBuildSystem.Add(PathHelpers.GetFileName(componentDirectory));

		_Backend.RegenerateProjectsAndSelectBestConfiguration(true);
	}

	/// <summary>
	/// Line classifier for GetOrCreateVariable: the first include whose argument ends in
	/// "/project.mk" is the anchor, and InsertBefore puts a new assignment ahead of it. Every other
	/// directive is Unclassified.
	/// </summary>
	private LineClassification ClassifyEntry(MakefileParser.Directive directive)
	{
		var statement = directive as MakefileParser.Statement;
		if (statement == null || statement.GetKind() != MakefileParser.StatementKind.Include || !statement.GetArgument().EndsWith("/project.mk"))
			return LineClassification.Unclassified;

		return LineClassification.InsertBefore;
	}

	/// <summary>
	/// When the directory is kept, the component must be listed in SRCDIRS, because removing it
	/// from there is the only way it leaves the build. When the directory is deleted, the SRCDIRS
	/// entry is removed as well if present.
	/// </summary>
	public void RemoveComponent(ComponentNode component, bool deletePhysicalDirectory)
	{
		if (component.IsInternal())
			throw new Exception("Cannot delete internal ESP-IDF components.");

		var paths = (component?.Context?.Group?.Settings as EspIdfTargetSettings)?.Paths;
		if (paths == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var backingMFI = OpenMakefile(_Backend.GetObjectFromRelativePath(paths.GetPath("Makefile")));
		var componentPhysicalPath = _Backend.GetObjectFromRelativePath(component.Record.Component.Path).FullPath;
		var relativeComponentPath = MakeRelativePath(_Backend.GetObjectFromRelativePath(paths.BaseDirectory).FullPath, componentPhysicalPath);

		var existingValues = backingMFI.Parser.GetVariableValues("SRCDIRS", " ", 0, -1).EnsureNotNull();
		// The comparison uses the same base-relative, forward-slash form that AddComponent
		// appended to SRCDIRS.
		if (!deletePhysicalDirectory && !existingValues.Contains(relativeComponentPath))
			throw new Exception($"SRCDIRS does not contain {relativeComponentPath}. Please try removing the component manually or delete it physically.");

		if (deletePhysicalDirectory)
			DirectoryHelpers.DeleteRecursively(componentPhysicalPath);

		// Passing the static classifier means a newly created SRCDIRS lands before the project.mk
		// include, matching AddComponent.
		var listVariable = backingMFI.GetOrCreateVariable("SRCDIRS", MakefileParser.AssignmentOperator.Default, ClassifyEntryStatic, true, null);
		listVariable.Remove(new[] { relativeComponentPath });
		GetPendingUpdate(ResolveItemPath(component)).RegenerationRequired = true;
		_Backend.RegenerateProjectsAndSelectBestConfiguration(true);
	}

	/// <summary>
	/// Same rule as ClassifyEntry, but usable without an instance.
	/// </summary>
	public static LineClassification ClassifyEntryStatic(MakefileParser.Directive directive)
	{
		var statement = directive as MakefileParser.Statement;
		if (statement == null || statement.GetKind() != MakefileParser.StatementKind.Include || !statement.GetArgument().EndsWith("/project.mk"))
			return LineClassification.Unclassified;

		return LineClassification.InsertBefore;
	}

	public MakefileVariable GetVariable(ChildItemNode file, string name, Func<MakefileParser.Directive, LineClassification> lineClassifier = null, MakefileParser.AssignmentOperator assignmentOperator = MakefileParser.AssignmentOperator.Default)
	{
		var mkFile = OpenMakefile(file);
		return mkFile.GetOrCreateVariable(name, assignmentOperator, lineClassifier, true, null);
	}

	/// <summary>
	/// Returns the cached document unless its contents became invalid; then the file is read again
	/// through the solution and a fresh parser replaces the cache entry.
	/// </summary>
	public MakefileDocument OpenMakefile(ChildItemNode name)
	{
		MakefileDocument bmf;
		if (!_BackingStructuredFiles.TryGetValue(name.FullPath, out bmf) || !bmf.IsValid)
		{
			var makefileContents = _Backend.Solution.GetFileContents(name.ToFileReference(), false);
			_BackingStructuredFiles[name.FullPath] = bmf = new MakefileDocument(name, makefileContents);
		}

		return bmf;
	}

	/// <summary>
	/// For a target context the path of its rule group identifies the item; for anything else the
	/// item's own path is used, and null stays null.
	/// </summary>
	protected override string GetItemFullPath(ProjectItem item)
	{
		return (item as TargetContextInfo)?.Target?.RuleGroup?.FullPath ?? item?.FullPath;
	}

	/// <summary>
	/// Only a target context's rule group or a ComponentNode's own rule group counts; any other
	/// item yields null, which GetComponentInfo turns into an exception.
	/// </summary>
	private static BuildGraph.BuildNode GetRuleGroup(ProjectItem item)
	{
		var group = (item as TargetContextInfo)?.Target?.RuleGroup;
		if (group == null)
		{
			if (!(item is ComponentNode))
				return null;
			group = item.RuleGroup;
		}
		return group;
	}

	public ComponentInfo GetComponentInfo(ProjectItem item)
	{
		var parent = GetRuleGroup(item);
		if (parent == null)
			throw new Exception("Failed to locate the component containing " + item?.FullPath);

		return CreateComponentInfo(parent);
	}

	/// <summary>
	/// The group must carry an EspIdfComponentRecord. The component's makefile is always taken to
	/// be component.mk directly inside the record's component path.
	/// </summary>
	public ComponentInfo CreateComponentInfo(BuildGraph.BuildNode group)
	{
		var afi = group.Extension as EspIdfComponentRecord ?? throw new Exception("Could not locate an IDF component record");

		var componentPath = afi.Component.Path;
		var makefilePath = _Backend.GetObjectFromRelativePath(PathHelpers.Combine(componentPath, "component.mk"));
		return new ComponentInfo { RuleGroup = group, Record = afi, ComponentDirectory = componentPath, ComponentMakefile = makefilePath };
	}

	/// <summary>
	/// With a known fullPath the deletion is simply completed. Otherwise the user confirms, the
	/// file is deleted, and the file's directory may be dropped from COMPONENT_SRCDIRS when it no
	/// longer holds any of the component's sources.
	/// </summary>
	protected override void OnDeleteItem(SourceNodeBase<SourceNode, Images.ImageIndex, ProjectItem>.FileNode arg, string fullPath, out bool allowUIRefresh)
	{
		if (fullPath != null)
		{
			arg.Complete(fullPath);
			allowUIRefresh = true;
			return;
		}

		allowUIRefresh = false;
		var componentFile = GetComponentInfo((arg.Node as ProjectNodeBase)?.Item);
		var fileDirectory = PathHelpers.GetDirectoryName(arg.Path);
		// Collects the other files of this component's rules that sit in the same directory as the
		// deleted file, comparing paths without case.
		var remainingFiles = componentFile.RuleGroup.GetRules(BuildGraph.BuildPhase.All)
			.Select(rule => rule.Source.File)
			.Where(file => StringComparer.InvariantCultureIgnoreCase.Compare(PathHelpers.GetDirectoryName(file.FullPath), fileDirectory) == 0)
			.Select(file => file.FullPath)
			.Except(new[] { arg.Path }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string checkBoxText = null;
		string relativeDirectory = null;
		var componentDirectory = componentFile.ComponentDirectory;
		// The directory offer is made only when the deleted file was the last one there and the
		// component has a real component.mk to edit.
		if (remainingFiles.Length == 0 && File.Exists(componentFile.ComponentMakefile.FullPath))
		{
			relativeDirectory = MakeRelativePath(_Backend.GetObjectFromRelativePath(componentDirectory).FullPath, _Backend.GetObjectFromRelativePath(fileDirectory).FullPath);
			// "." means the file sits in the component root, which is never offered for removal.
			// Example: "comp/src/a.c" as the last file in src gives relativeDirectory "src".
			if (relativeDirectory != ".")
				checkBoxText = "Remove '" + relativeDirectory + "' from source directory list in component.mk";
		}

		// The checkbox appears only when checkBoxText is set; any button other than OK cancels
		// before anything is deleted.
		var messageBox = new AdvancedMessageBox($"'{arg.Path}' will be deleted permanently.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, checkBoxText, new[] { (AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel });
		messageBox.ShowDialog();
		if (!(messageBox.PressedButtonResult is DialogResult pressedButton && pressedButton == DialogResult.OK))
			throw new OperationCanceledException();

		// The file is deleted before any makefile edit, so a failure here leaves COMPONENT_SRCDIRS
		// untouched.
		File.Delete(_Backend.GetObjectFromRelativePath(arg.Path).FullPath);
		if (checkBoxText != null)
		{
			// Checked: the directory entry is removed from COMPONENT_SRCDIRS and nothing else is
			// recorded.
			if (messageBox.CheckBoxIsChecked)
			{
				GetVariable(componentFile.ComponentMakefile, "COMPONENT_SRCDIRS", null, MakefileParser.AssignmentOperator.Default).Remove(new[] { relativeDirectory });
				return;
			}

			// Unchecked: the directory, resolved relative to the component directory, is queued as
			// an extra source entry in the pending update of the component's rule group.
			GetPendingUpdate(componentFile.RuleGroup.FullPath).ExtraSourceFiles.Add(new PathResolver(componentDirectory, PathResolverMode.Relative).CreateSourceFile(relativeDirectory));
		}
	}

	/// <summary>
	/// Makefile lists need forward-slash relative paths. When no relative path is possible
	/// (GetRelativePath returns a rooted path, for example on another drive), a solution-relative
	/// form is used instead.
	/// </summary>
	private string MakeRelativePath(string baseDirectory, string path)
	{
		var relativePath = PathUtils.GetRelativePath(baseDirectory, path, false);
		if (System.IO.Path.IsPathRooted(relativePath))
			return _Backend.MakeSolutionRelative(relativePath);

		return relativePath.Replace('\\', '/');
	}

	/// <summary>
	/// Deletes (newPath null) or renames a component subdirectory on disk, then rewrites the
	/// COMPONENT_SRCDIRS entries for that directory and everything below it.
	/// </summary>
	protected override void MoveItem(SourceNodeBase<SourceNode, Images.ImageIndex, ProjectItem>.FolderGroupNode folder, string oldPath, string newPath, SourceFile[] files)
	{
		// A ".." folder stands for a location outside the project directory, which is not handled
		// here.
		if (folder.Name == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

		var component = GetComponentInfo(folder.Item);
		var listVariable = GetVariable(component.ComponentMakefile, "COMPONENT_SRCDIRS", null, MakefileParser.AssignmentOperator.Default);
		var physicalPath = _Backend.GetObjectFromRelativePath(folder.Path).FullPath;
		// A rename only swaps the last path segment, so the directory keeps its parent.
		if (newPath == null)
			DirectoryHelpers.DeleteRecursively(physicalPath);
		else
			Directory.Move(physicalPath, PathHelpers.ReplaceFileName(physicalPath, PathHelpers.GetFileName(newPath)));

		// Example with oldPath "src" and newPath "lib": "src" becomes "lib", "src/util" becomes
		// "lib/util", and "srcx" is untouched because of the "/" test. With newPath null, matching
		// entries become null.
		var values = listVariable.Values;
		bool changed = false;
		for (int i = 0; i < values.Length; i++)
		{
			if (values[i] == oldPath)
				values[i] = newPath;
			else if (values[i].StartsWith(oldPath + "/"))
				values[i] = newPath == null ? null : newPath + values[i].Substring(oldPath.Length);
			else
				continue;

			changed = true;
		}

		// The variable text is rewritten only when an entry changed, and null entries from a
		// deletion are filtered out first.
		if (changed)
			listVariable.Values = values.WhereNotNull().ToArray();
	}

	/// <summary>
	/// Pushes the recorded component directories onto every ESP-IDF group in the input.
	/// </summary>
	public override TargetGroup[] UpdateTargetSources(TargetGroup[] data)
	{
		if (data == null)
			return data;

		var arr = base.UpdateTargetSources(data);
		// When the base returns the input array itself, a copy is returned. Array.Clone is
		// shallow, so the groups changed below are the same objects in both arrays.
		if (arr == data)
			arr = (TargetGroup[])data.Clone();
		foreach (var project in data.OfType<EspIdfTargetGroup>())
			project.ExtraComponentDirectories = _ExtraFilesForBuildSystem.ToArray();
		return arr;
	}

	protected override void ClearPendingSources()
	{
		base.ClearPendingSources();
		_ExtraFilesForBuildSystem.Clear();
	}

	/// <summary>
	/// Adds files to a component folder. Files from directories the component does not list yet
	/// bring in the other source files of those directories, after the user confirms, and those
	/// directories are appended to COMPONENT_SRCDIRS.
	/// </summary>
	public override void AddItems(ProjectItem folder, SourceFile[] data, ItemInfo e, VirtualSourceFolder vsf)
	{
		if (BuildingOrIndexing)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");

		var sourceRoot = folder.SourceRoot ?? throw new Exception("Unknown root source directory for target: " + folder.FullPath);

		// Each source directory's full path is reduced with Path.GetDirectoryName, and files whose
		// own directory is in this set count as already covered.
		var existingItems = folder.SourceDirectories.EnsureNotNull()
			.Select(p => _Backend.GetObjectFromRelativePath(p.Directory.FullPath).FullPath)
			.Select(p => System.IO.Path.GetDirectoryName(p))
			.ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		// Full paths of files that are not covered; a non-empty result means COMPONENT_SRCDIRS
		// must grow.
		var datapaths = data.Where(x => !existingItems.Contains(System.IO.Path.GetDirectoryName(x.FullPath))).Select(x => x.FullPath).ToArray();

		IEnumerable<string> effectiveData;
		if (datapaths.Length > 0)
		{
			// Lists the source files on disk in each new directory that the caller did not pass
			// (the comparison ignores case), because listing a directory in COMPONENT_SRCDIRS
			// brings all of its sources into the build. Example: adding net/a.c when net also
			// holds b.c puts b.c in delta.
			var dataDirectories = datapaths.Select(x => System.IO.Path.GetDirectoryName(x)).Distinct().ToArray();
			var allFiles = data.Select(x => x.FullPath).ToHashSet<string>(null);
			var subdirFiles = dataDirectories.SelectMany(x => Directory.GetFiles(x).Where(ProjectBase.IsSourceFile)).ToArray();
			var delta = subdirFiles.Except(allFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();
			if (delta.Length > 0)
			{
				var result = new AddSideEffectsWindow() { DataContext = delta }.ShowDialog2() == true;
				if (!result)
					throw new OperationCanceledException();
			}

			// The confirmed extra files go into the virtual folder structure too, so it matches
			// what the build will compile.
			effectiveData = data.Select(x => x.FullPath).Concat(delta);
			var component = GetComponentInfo(folder);
			_Backend.Solution.GetFileContents(component.ComponentMakefile.ToFileReference(), false);
			var makefileDirectory = System.IO.Path.GetDirectoryName(component.ComponentMakefile.FullPath);
			// Directories are written relative to the directory of component.mk, as
			// COMPONENT_SRCDIRS expects.
			var finalData = dataDirectories.Select(x => MakeRelativePath(makefileDirectory, x)).ToArray();

			GetVariable(component.ComponentMakefile, "COMPONENT_SRCDIRS", null, MakefileParser.AssignmentOperator.Default).AppendValues(finalData, true);
		}
		else
			effectiveData = data.Select(x => x.FullPath);

		var targetPath = ResolveItemPath(folder);
		InsertIntoVirtualFilesStructure(targetPath, effectiveData.Select(x => sourceRoot.CreateSourceFile(_Backend.MakeSolutionRelative(x))));

		// With no makefile change a full regeneration runs at once; after a change a delayed
		// refresh is requested instead.
		if (datapaths.Length == 0)
		{
			_Backend.RegenerateProjectsAndSelectBestConfiguration(true);
			return;
		}

		_Backend.RefreshWithDelayIfPossible();
	}

	/// <summary>
	/// Makefiles and .mk files are excluded (the name is compared in lower case) even when the base
	/// check accepts them.
	/// </summary>
	public override bool GetItemCategory(SourceNodeBase<SourceNode, Images.ImageIndex, ProjectItem>.FileNode e, out StatusValue reasonForFailure)
	{
		if (!base.GetItemCategory(e, out reasonForFailure))
			return false;

		var fileName = PathHelpers.GetFileName(e.Path).ToLower();
		if (fileName == "makefile" || fileName.EndsWith(".mk"))
			return false;
		return true;
	}

	/// <summary>
	/// A parsed makefile bound to its editable text contents. Each variable object is created once
	/// per name and cached, so all edits to one variable go through the same text range.
	/// </summary>
	public class MakefileDocument
	{
		/// <summary>
		/// Keyed by name only, with case-sensitive comparison; on a cache hit the operator,
		/// classifier and range predicate of later calls are ignored.
		/// </summary>
		private readonly Dictionary<string, MakefileVariable> _Variables = new Dictionary<string, MakefileVariable>();
		private readonly TextFileContents _Contents;
		public readonly MakefileParser Parser;

		public bool IsValid
		{
			get
			{
				return _Contents.IsValid;
			}
		}

		public MakefileDocument(ChildItemNode file, TextFileContents contents)
		{
			_Contents = contents;
			Parser = new MakefileParser(file.FullPath, contents.Lines);
		}

		/// <summary>
		/// Finds the first assignment with this name and operator (and passing matchOnRange, if
		/// given) and binds to its full line span. When none exists, returns null or inserts an
		/// empty assignment, depending on createIfMissing.
		/// </summary>
		public MakefileVariable GetOrCreateVariable(string name, MakefileParser.AssignmentOperator assignmentOperator, Func<MakefileParser.Directive, LineClassification> lineClassifier = null, bool createIfMissing = true, Predicate<MakefileParser.VariableAssignment> matchOnRange = null)
		{
			MakefileVariable variable;
			if (_Variables.TryGetValue(name, out variable))
				return variable;

			var assignment = Parser.Directives.FirstOrDefault(d => d is MakefileParser.VariableAssignment va && va.Name == name && va.Operator == assignmentOperator && (matchOnRange == null || matchOnRange(va))) as MakefileParser.VariableAssignment;
			TextRange range;
			if (assignment != null)
			{
				// The range covers whole lines from the start to the end of the assignment, so
				// continuation lines are replaced together.
				range = _Contents.CreateRange(new LineRange(new SourceCoordinates(assignment.StartLine, 0), new SourceCoordinates(assignment.EndLine, _Contents.Lines[assignment.EndLine].Length)));
			}
			else
			{
				if (!createIfMissing)
					return null;

				// Without a classifier, or when no directive is classified, the new assignment
				// goes at the end of the file.
				int line = _Contents.Lines.Length - 1;
				if (lineClassifier != null)
				{
					var classification = LineClassification.Unclassified;
					// The lambda stores each directive's classification, so after FirstOrDefault
					// stops, classification holds the match's value and line takes the match's end
					// line.
					line = Parser.Directives.FirstOrDefault(d => (classification = lineClassifier(d)) != default(LineClassification))?.EndLine ?? line;
					if (classification == LineClassification.InsertBefore)
						line--;
				}

				assignment = new MakefileParser.VariableAssignment(name, "", assignmentOperator, 0, 0);
				// Keeps the index at zero when the file is empty or the anchor is on the first
				// line.
				line = Math.Max(0, line);
				range = _Contents.InsertLines(new SourceCoordinates(line, int.MaxValue), new[] { assignment.ToString() });
			}

			_Variables[name] = variable = new MakefileVariable(name, assignment, range, _Contents);
			return variable;
		}
	}

	/// <summary>
	/// Edits one assignment: changes go into the parsed assignment, and UpdateText rewrites the
	/// bound text range from it.
	/// </summary>
	public class MakefileVariable
	{
		private readonly string _Name;
		private readonly MakefileParser.VariableAssignment _Assignment;
		private readonly TextRange _Range;
		private readonly TextFileContents _Contents;
		/// <summary>
		/// Set by Clear to blank the range; any later value change sets it back to false, and the
		/// assignment text is written again.
		/// </summary>
		private bool _Cleared;

		public MakefileVariable(string name, MakefileParser.VariableAssignment assignment, TextRange range, TextFileContents contents)
		{
			_Name = name;
			_Assignment = assignment;
			_Range = range;
			_Contents = contents;
		}

		/// <summary>
		/// With distinct set, Distinct runs over existing and new values together, so duplicates
		/// already in the assignment collapse as well.
		/// </summary>
		internal void AppendValues(IEnumerable<string> values, bool distinct = true)
		{
			var newValues = _Assignment.GetValues().Concat(values);
			_Cleared = false;
			if (distinct)
				newValues = newValues.Distinct();
			_Assignment.SetValues(newValues.ToArray());
			UpdateText();
		}

		public string[] Values
		{
			get
			{
				return _Assignment.GetValues();
			}
			set
			{
				_Cleared = false;
				_Assignment.SetValues(value);
				UpdateText();
			}
		}

		public void Clear()
		{
			_Cleared = true;
			UpdateText();
		}

		public string Value
		{
			get
			{
				return _Assignment.GetValue();
			}
			set
			{
				_Cleared = false;
				_Assignment.SetValue(value);
				UpdateText();
			}
		}

		public bool IsEditable
		{
			get
			{
				return _Contents.IsValid;
			}
		}

		/// <summary>
		/// The range is replaced in place, which keeps it bound to the assignment's lines for the
		/// next edit.
		/// </summary>
		private void UpdateText()
		{
			if (_Cleared)
			{
				_Range.Replace(new string[0]);
				return;
			}

			// The assignment text may span several lines; it is split on '\n' and any '\r' is
			// trimmed, so the contents receive separate lines.
			_Range.Replace(_Assignment.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToArray());
		}

		/// <summary>
		/// Enumerable.Except returns distinct elements, so besides dropping the given values this
		/// also removes duplicates from the remaining ones.
		/// </summary>
		internal void Remove(params string[] values)
		{
			_Cleared = false;
			_Assignment.SetValues(_Assignment.GetValues().Except(values).ToArray());
			UpdateText();
		}

		public IListNode CreateNode()
		{
			return new VariableNode(this);
		}

		/// <summary>
		/// List-editor view of a variable. Items are edited in a private list and reach the
		/// makefile only when Commit runs after a change.
		/// </summary>
		private class VariableNode : INamedListNode, IListNode
		{
			private readonly MakefileVariable _Variable;
			private List<VariableItem> _Items;
			private bool _Modified;

			private void MarkModified()
			{
				_Modified = true;
			}

			public VariableNode(MakefileVariable variable)
			{
				_Items = new List<VariableItem>();
				_Variable = variable;
				foreach (var value in _Variable.Values)
					_Items.Add(new VariableItem(this, value));
			}

			public IEnumerable<IListItem> Children
			{
				get
				{
					return _Items.ToArray();
				}
			}

			public int Depth
			{
				get
				{
					return 0;
				}
			}

			public string[] Values
			{
				get
				{
					return _Items.Select(item => item.Text).ToArray();
				}
			}

			public string Name
			{
				get
				{
					return _Variable._Name;
				}
			}

			public IListItem AddItem(string text)
			{
				_Modified = true;
				var item = new VariableItem(this, text);
				_Items.Add(item);
				return item;
			}

			/// <summary>
			/// Writes all item texts back as the variable's values in one assignment and clears the
			/// flag; does nothing when nothing changed.
			/// </summary>
			public void Commit()
			{
				if (!_Modified)
					return;

				_Variable.Values = Values;
				_Modified = false;
			}

			public void RemoveItems(HashSet<string> items)
			{
				_Modified = true;
				_Items.RemoveAll(item => items.Contains(item.Text));
			}

			public void ReplaceItems(string[] items)
			{
				_Modified = true;
				_Items = items.EnsureNotNull().Select(text => new VariableItem(this, text)).ToList();
			}

			private class VariableItem : IListItem
			{
				private readonly VariableNode _Node;

				public VariableItem(VariableNode node, string text)
				{
					_Node = node;
					Text = text;
				}

				public string Text { get; private set; }

				public object Tag { get; set; }

				/// <summary>
				/// Committing a single item commits the whole node, since the variable is rewritten
				/// as a unit.
				/// </summary>
				public void Commit()
				{
					_Node.Commit();
				}

				public void Update(string text)
				{
					Text = text;
					_Node.MarkModified();
				}

				public override string ToString()
				{
					return Text;
				}
			}
		}
	}

	/// <summary>
	/// Adapts the variables of one descriptor to the list editor. It routes new items to the right
	/// variable, limits which node can remove an item, and picks a path-aware editor for include
	/// directories.
	/// </summary>
	private class VariableListItems : EditableVariableList
	{
		private readonly ProjectHost _Host;
		private readonly ComponentInfo _Component;
		private readonly MakefileDocument _Makefile;
		private readonly VariableDescriptor _Descriptor;
		private readonly MakefileParser.AssignmentOperator _Operator;
		private readonly string _MakefileDirectory;

		public VariableListItems(ProjectHost host, ComponentInfo component, MakefileDocument makefile, MakefileVariable[] variables, VariableDescriptor descriptor, MakefileParser.AssignmentOperator assignmentOperator)
			: base(variables.Select(v => v.CreateNode()).ToArray())
		{
			_Host = host;
			_Component = component;
			_Makefile = makefile;
			_Descriptor = descriptor;
			_Operator = assignmentOperator;
			_MakefileDirectory = System.IO.Path.GetDirectoryName(component.ComponentMakefile.FullPath);
		}

		public override bool IsValid
		{
			get
			{
				return _Makefile.IsValid;
			}
		}

		/// <summary>
		/// For Generic descriptors, creating an item also makes sure every extra variable
		/// references this variable, so new values reach the C and C++ flags.
		/// </summary>
		protected override IListNode CreateChildItem(string path)
		{
			var variableName = _Descriptor.Name;
			// Include-directory kinds keep relative paths in the main variable and send absolute
			// ones to the first extra variable, such as COMPONENT_EXTRA_INCLUDES.
			if (_Descriptor.Kind == VariableKind.IncludeDirectories && !PathHelpers.IsRelativePath(path) && _Descriptor.ExtraVariables.FirstOrDefault() != null)
				variableName = _Descriptor.ExtraVariables[0];

			var node = _Makefile.GetOrCreateVariable(variableName, _Operator, null, true, null).CreateNode();
			if (_Descriptor.Kind == VariableKind.Generic)
			{
				foreach (var extraVariable in _Descriptor.ExtraVariables.EnsureNotNull())
				{
					string reference;
					// Example: COMPONENT_PRIV_COMMONFLAGS adds "$(COMPONENT_PRIV_COMMONFLAGS)" to
					// each flag variable, and COMPONENT_PRIV_DEFINES adds "$(addprefix
					// -D,$(COMPONENT_PRIV_DEFINES))".
					if (string.IsNullOrEmpty(_Descriptor.Prefix))
						reference = "$(" + _Descriptor.Name + ")";
					else
						reference = "$(addprefix -D,$(" + _Descriptor.Name + "))";

					var variable = _Makefile.GetOrCreateVariable(extraVariable, MakefileParser.AssignmentOperator.Default, null, true, null);
					// The Contains check stops a second reference from being appended each time an
					// item is created.
					if (!variable.Values.Contains(reference))
						variable.AppendValues(new[] { reference }, true);
				}
			}

			return node;
		}

		/// <summary>
		/// Mirrors the routing in CreateChildItem: for include directories a path can only be
		/// removed from the variable that holds its kind of path, and any other named node refuses.
		/// </summary>
		protected override bool CanRemoveItem(IListNode node, string path)
		{
			var name = (node as INamedListNode)?.Name;
			if (_Descriptor.Kind != VariableKind.IncludeDirectories || name == null)
				return base.CanRemoveItem(node, path);

			bool isAbsolute = !PathHelpers.IsRelativePath(path);
			if (name == _Descriptor.Name)
				return !isAbsolute;

			if (name == _Descriptor.ExtraVariables.FirstOrDefault())
				return isAbsolute;

			return false;
		}

		/// <summary>
		/// The two include-directory variables get a directory editor with path conversion when the
		/// makefile directory is known; every other variable gets a plain list editor. A null
		/// result means the dialog was cancelled, and values stay unchanged.
		/// </summary>
		protected override void EditList(ref string[] values)
		{
			string[] result;
			if ((_Descriptor.Name == ComponentVariables.COMPONENT_PRIV_INCLUDEDIRS.Name || _Descriptor.Name == ComponentVariables.COMPONENT_ADD_INCLUDEDIRS.Name) && _MakefileDirectory != null)
				result = ListEditWindow.Run("Edit Directories", ExpandableListEditor.ListType.Directories, values, ';', new ListEditorControl.EditingHandler(ConvertItem), new ListEditorControl.TextTransformHandler(PreprocessItem), null, null);
			else
				result = ListEditWindow.Run("Edit List", ExpandableListEditor.ListType.Default, values, ';', null, null, null, null);

			if (result != null)
				values = result;
		}

		/// <summary>
		/// Only a rooted value that the editor marked as handled is made relative to the makefile
		/// directory; every value gets forward slashes.
		/// </summary>
		private void ConvertItem(object sender, ref string value, ListEditorControl.EditorState context)
		{
			if (context != null && context.Handled && System.IO.Path.IsPathRooted(value))
				value = PathUtils.GetRelativePath(_MakefileDirectory, value, false);

			value = value.Replace('\\', '/');
		}

		/// <summary>
		/// Relative entries are shown to the editor as absolute paths under the makefile directory.
		/// </summary>
		private void PreprocessItem(object sender, ref string value)
		{
			if (!System.IO.Path.IsPathRooted(value))
				value = System.IO.Path.Combine(_MakefileDirectory, value);
		}
	}
}
