/*
 * Changes ESP-IDF makefiles in response to IDE actions: adding and deleting components, deleting
 * and moving source files and folders, adding files, and feeding component variables to list
 * editors. Each operation finds the component's record and its component.mk, then gets a
 * MakefileSession that is cached per makefile path. From the session it fetches or creates a
 * ComponentVariable, whose setters rewrite that variable's text in the document. Directory names
 * collected by AddComponent are pushed into target groups by PrepareItems and cleared by
 * ResetDirectories. ValueLineList buffers list edits until Flush writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.GUI.WPF;

internal partial class EspIdfComponentProvider : ProjectOperationsBase
{
	/// <summary>
	/// Cache of parsed makefiles, keyed by path with case ignored, so two spellings of one file
	/// share a session.
	/// </summary>
	private readonly Dictionary<string, MakefileSession> makefileSessions;
	/// <summary>
	/// Last path segments of components added in this session; PrepareItems copies them into each
	/// b42 group.
	/// </summary>
	private readonly HashSet<string> sourceDirs;
	private readonly ProjectContext host;

	/// <summary>
	/// create is false here, so GetOrAddVariable returns null for a variable missing from
	/// component.mk and AddIfNotNull skips it. Nothing is inserted just by opening the settings.
	/// </summary>
	public cj2 CreateComponentSettings(ProjectItem configuration, VariableSpec spec)
	{
		ComponentInfo info = GetComponentInfo(configuration);
		MakefileSession session = GetMakefileSession(info.makefile);
		MakefileReader.MakefileVariableKind kind = MakefileReader.MakefileVariableKind.e;
		List<ComponentVariable> variables = new List<ComponentVariable>();
		variables.AddIfNotNull(session.GetOrAddVariable(spec.Name, kind, null, false, null));
		// For scope o.b the alias variables are loaded too, because CreateValueItem and
		// CanRemoveItem split values between the main name and the first alias.
		if (spec.Scope == o.b)
		{
			foreach (string alias in spec.Aliases)
				variables.AddIfNotNull(session.GetOrAddVariable(alias, kind, null, false, null));
		}
		return new ComponentVariableProvider(host, info, session, variables.ToArray(), spec, kind);
	}

	public void AddComponent(BuildConfiguration configuration, bool createNew)
	{
		MakefileLocation primaryMakefile = configuration.e?.h;
		if (primaryMakefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		b42 group = configuration.d as b42 ?? throw new Exception("Not an ESP-IDF target group");
		// Reference comparison: the configuration's e must be the same object as the group's main
		// target. Equal but distinct objects are rejected.
		if ((object)configuration.e != (object)group.e?.h)
			throw new Exception("Can only add new components to the main target");

		MakefileSession session = GetMakefileSession(host.n(primaryMakefile.d("Makefile")));
		IEnumerable<string> extraDirs = session.parser.a2("EXTRA_COMPONENT_DIRS", " ", 0, -1).EnsureNotNull();

		l11 componentMakefile;
		if (createNew)
		{
			// Puts a new component in the first EXTRA_COMPONENT_DIRS entry that has no "$"
			// reference and exists as a directory. If there is none, it uses "components" next to
			// the primary makefile.
			string location = extraDirs
				.Where(d => !d.Contains("$"))
				.Select(d => host.n(primaryMakefile.d(d)).h)
				.FirstOrDefault(d =>
				{
					// Directory.Exists sits in a try because a listed entry can be an invalid
					// path; such an entry counts as missing instead of aborting the search.
					try
					{
						return Directory.Exists(d);
					}
					catch
					{
						return false;
					}
				}) ?? host.n(primaryMakefile.d("components")).h;

			AddNewProjectItemWindow.Item[] items = new AddNewProjectItemWindow.Item[]
			{
				new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" }
			};
			AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(items, location, new gz1<ProjectContext>(host));
			string componentDir = Path.Combine(result.Location, result.FinalName);
			// The directory is created before the component.mk check, so a rejected name can still
			// leave an empty or existing directory in place.
			Directory.CreateDirectory(componentDir);
			string makefilePath = Path.Combine(componentDir, "component.mk");
			if (File.Exists(makefilePath))
				throw new Exception(makefilePath + " already exists");

			string sourceFile = Path.Combine(componentDir, result.FinalName + ".cpp");
			File.WriteAllText(sourceFile, "//TODO: add code for your component here");
			host.a2_2.x1(new fg(sourceFile), true);
			File.WriteAllText(makefilePath, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			// The new makefile is referenced relative to the primary makefile's directory, with
			// forward slashes from MakeRelativePath.
			componentMakefile = primaryMakefile.g(MakeRelativePath(host.n(primaryMakefile.c).h, makefilePath));
		}
		else
		{
			string[] selectedPaths;
			l11[] selected = host.h2(host.n(primaryMakefile.d("components")), "ESP-IDF Component Makefiles|component.mk", host.n(primaryMakefile.c), out selectedPaths);
			l11 first = selected?.FirstOrDefault();
			// A cancelled or empty selection ends the operation as a cancellation, not an error.
			if (first == null)
				throw new OperationCanceledException();
			componentMakefile = first;
		}

		string newComponentDir = PathUtils.GetDirectoryName(componentMakefile.s);
		string parentDir = PathUtils.GetDirectoryName(newComponentDir);
		// A component under "components" or under a listed extra directory needs no SRCDIRS entry.
		// Any other parent means the component directory is appended to SRCDIRS, which is created
		// before the project.mk include if absent.
		if (!(parentDir == "components") && !extraDirs.Contains(parentDir))
		{
			ComponentVariable srcDirs = session.GetOrAddVariable("SRCDIRS", MakefileReader.MakefileVariableKind.e, ClassifyEntryForInsertion, true, null);
			srcDirs.AppendValues(new string[] { newComponentDir }, true);
		}

		// Only the last segment is kept, e.g. "components/foo" adds "foo".
		sourceDirs.Add(PathUtils.GetFileName(newComponentDir));
		host.z1(true);
	}

	/// <summary>
	/// Returns InsertBefore for an include whose path ends with "/project.mk" and whose a() equals
	/// s1.h, so GetOrAddVariable places a new variable just above that include. Every other line
	/// stays Unclassified.
	/// </summary>
	private LineClassification ClassifyEntryForInsertion(MakefileReader.MakefileVariable entry)
	{
		MakefileReader.i include = entry as MakefileReader.i;
		if (include == null || include.a() != MakefileReader.s1.h || !include.f().EndsWith("/project.mk"))
			return LineClassification.Unclassified;
		return LineClassification.InsertBefore;
	}

	public void DeleteComponent(un component, bool deletePhysically)
	{
		// Throws when component.a() is true, before any path is resolved.
		if (component.a())
			throw new Exception("Cannot delete internal ESP-IDF components.");

		MakefileLocation primaryMakefile = (component?.d?.e?.h as w3)?.h;
		if (primaryMakefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		MakefileSession session = GetMakefileSession(host.n(primaryMakefile.d("Makefile")));
		string componentDir = host.n(component.b.d.c).h;
		string relativeDir = MakeRelativePath(host.n(primaryMakefile.c).h, componentDir);
		IEnumerable<string> srcDirs = session.parser.a2("SRCDIRS", " ", 0, -1).EnsureNotNull();
		// A logical removal only edits SRCDIRS. If the relative directory isn't listed there,
		// nothing would change, so the user is told to delete it physically instead.
		if (!deletePhysically && !srcDirs.Contains(relativeDir))
			throw new Exception("SRCDIRS does not contain " + relativeDir + ". Please try removing the component manually or delete it physically.");

		if (deletePhysically)
			m52.z(componentDir);

		// create is true, so after a physical delete SRCDIRS is created before the project.mk
		// include when missing, then the directory is removed from it.
		ComponentVariable variable = session.GetOrAddVariable("SRCDIRS", MakefileReader.MakefileVariableKind.e, ClassifyEntry, true, null);
		variable.RemoveValues(new string[] { relativeDir });
		j(GetItemPath(component)).a = true;
		host.z1(true);
	}

	public static LineClassification ClassifyEntry(MakefileReader.MakefileVariable entry)
	{
		MakefileReader.i include = entry as MakefileReader.i;
		if (include == null || include.a() != MakefileReader.s1.h || !include.f().EndsWith("/project.mk"))
			return LineClassification.Unclassified;
		return LineClassification.InsertBefore;
	}

	/// <summary>
	/// Shorthand for GetOrAddVariable with create set to true, so the result is never null and a
	/// missing variable is appended to the makefile.
	/// </summary>
	public ComponentVariable GetVariable(ProjectPath makefile, string name, Func<MakefileReader.MakefileVariable, LineClassification> classifier = null, MakefileReader.MakefileVariableKind kind = MakefileReader.MakefileVariableKind.e)
	{
		MakefileSession session = GetMakefileSession(makefile);
		return session.GetOrAddVariable(name, kind, classifier, true, null);
	}

	public MakefileSession GetMakefileSession(ProjectPath makefile)
	{
		MakefileSession session;
		// A cached session is reused only while IsLoaded holds. Otherwise the makefile document is
		// fetched again and the new session replaces the old one under the same key.
		if (!makefileSessions.TryGetValue(makefile.h, out session) || !session.IsLoaded)
		{
			ys1 document = host.a2_2.s1(makefile.c(), false);
			makefileSessions[makefile.h] = session = new MakefileSession(makefile, document);
		}
		return session;
	}

	public EspIdfComponentProvider(ProjectContext context)
		: base(context)
	{
		makefileSessions = new Dictionary<string, MakefileSession>(StringComparer.InvariantCultureIgnoreCase);
		sourceDirs = new HashSet<string>();
		host = context;
	}

	/// <summary>
	/// Uses the path of the build node behind a BuildConfiguration when there is one, and otherwise
	/// the item's own FullPath. A null item gives null.
	/// </summary>
	protected override string GetItemFullPath(ProjectItem item)
	{
		string path = (item as BuildConfiguration)?.e?.a?.FullPath;
		if (path == null)
		{
			if (item == null)
				return null;
			path = item.FullPath;
		}
		return path;
	}

	/// <summary>
	/// Same fallback as GetItemFullPath, except that a non-configuration item must be an un node,
	/// whose f is taken. Any other item gives null.
	/// </summary>
	private static BuildGraph.BuildNode FindComponent(ProjectItem item)
	{
		BuildGraph.BuildNode component = (item as BuildConfiguration)?.e?.a;
		if (component == null)
		{
			un node = item as un;
			if (node == null)
				return null;
			component = node.f;
		}
		return component;
	}

	public ComponentInfo GetComponentInfo(ProjectItem item)
	{
		BuildGraph.BuildNode component = FindComponent(item);
		if (component == null)
			throw new Exception("Failed to locate the component containing " + item?.FullPath);
		return CreateComponentInfo(component);
	}

	/// <summary>
	/// name holds the component directory from the record, not a bare name, and the makefile is
	/// always component.mk inside it.
	/// </summary>
	public ComponentInfo CreateComponentInfo(BuildGraph.BuildNode component)
	{
		dq record = component.h as dq ?? throw new Exception("Could not locate an IDF component record");
		string directory = record.d.c;
		ProjectPath makefile = host.n(PathUtils.Combine(directory, "component.mk"));
		return new ComponentInfo { component = component, c = record, name = directory, makefile = makefile };
	}

	protected override void ConfirmDelete(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FileNode item, string newName, out bool handled)
	{
		// A non-null newName means a rename: it is passed to item.g and the file is not deleted.
		if (newName != null)
		{
			item.g(newName);
			handled = true;
			return;
		}

		handled = false;
		ComponentInfo info = GetComponentInfo((item.b as ProjectNode)?.h);
		string folderName = PathUtils.GetDirectoryName(item.c);
		// Lists the component's other build files in the same folder as the deleted file, with
		// case ignored. An empty list means this file is the folder's last source.
		string[] otherFiles = info.component.f(BuildGraph.BuildPhase.All)
			.Select(entry => entry.b.a)
			.Where(file => StringComparer.InvariantCultureIgnoreCase.Compare(PathUtils.GetDirectoryName(file.e), folderName) == 0)
			.Select(file => file.e)
			.Except(new string[] { item.c }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string checkBoxText = null;
		string relativeDir = null;
		string componentDir = info.name;
		if (otherFiles.Length == 0 && File.Exists(info.makefile.h))
		{
			// The offer to drop the folder from COMPONENT_SRCDIRS appears only for the folder's
			// last file, when component.mk exists. A relative result of "." is the component root,
			// so no checkbox is shown.
			relativeDir = MakeRelativePath(host.n(componentDir).h, host.n(folderName).h);
			if (relativeDir != ".")
				checkBoxText = "Remove '" + relativeDir + "' from source directory list in component.mk";
		}

		AdvancedMessageBox messageBox = new AdvancedMessageBox("'" + item.c + "' will be deleted permanently.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, checkBoxText, new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel });
		messageBox.ShowDialog();
		object pressed = messageBox.PressedButtonResult;
		// Anything but an OK button result, including closing the dialog, cancels before the file
		// is deleted.
		if (!(pressed is DialogResult) || (DialogResult)pressed != DialogResult.OK)
			throw new OperationCanceledException();

		File.Delete(host.n(item.c).h);
		if (checkBoxText != null)
		{
			if (messageBox.CheckBoxIsChecked)
			{
				// When the checkbox is ticked, the folder is taken out of COMPONENT_SRCDIRS and
				// nothing else is recorded.
				GetVariable(info.makefile, "COMPONENT_SRCDIRS", null, MakefileReader.MakefileVariableKind.e).RemoveValues(new string[] { relativeDir });
				return;
			}
			// When the checkbox is unticked, the folder's location, relative to the component
			// directory, is added to the b collection of j(...) for the component path.
			j(info.component.FullPath).b.Add(new MakefileLocation(componentDir, qv.d).g(relativeDir));
		}
	}

	private string MakeRelativePath(string baseDir, string path)
	{
		// When uq1.j's result is still rooted, host.e converts it. Otherwise backslashes become
		// forward slashes for the makefile, e.g. "sub\dir" becomes "sub/dir".
		string relativePath = uq1.j(baseDir, path, false);
		if (Path.IsPathRooted(relativePath))
			return host.e(relativePath);
		return relativePath.Replace('\\', '/');
	}

	protected override void MoveItem(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FolderGroupNode folder, string oldName, string newName, l11[] files)
	{
		// A ".." folder group stands outside the project directory and cannot be renamed or
		// removed as a whole.
		if (folder.d == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

		ComponentInfo info = GetComponentInfo(folder.b);
		ComponentVariable srcDirs = GetVariable(info.makefile, "COMPONENT_SRCDIRS", null, MakefileReader.MakefileVariableKind.e);
		string fullPath = host.n(folder.l).h;
		// A null newName means the folder is deleted; otherwise it is renamed within its parent,
		// taking only the last segment of newName.
		if (newName == null)
			m52.z(fullPath);
		else
			Directory.Move(fullPath, PathUtils.Combine(PathUtils.GetDirectoryName(fullPath), PathUtils.GetFileName(newName)));

		string[] values = srcDirs.Values;
		bool changed = false;
		for (int i = 0; i < values.Length; i++)
		{
			// An exact match is renamed, and set to null when deleting.
			if (values[i] == oldName)
				values[i] = newName;
			else
			{
				// Entries below the folder are rewritten too, e.g. old "src" and new "lib" turn
				// "src/util" into "lib/util". The "/" in the check keeps "srcx" untouched.
				if (!values[i].StartsWith(oldName + "/"))
					continue;
				values[i] = newName == null ? null : newName + values[i].Substring(oldName.Length);
			}
			changed = true;
		}

		// Deleted entries, which are null, are dropped. Values is written only when something
		// changed, so an unrelated makefile is not rewritten.
		if (changed)
			srcDirs.Values = values.WhereNotNull().ToArray();
	}

	public override nt1[] PrepareItems(nt1[] items)
	{
		if (items == null)
			return items;

		nt1[] result = base.PrepareItems(items);
		// When the base returns the input array itself, it is cloned, so the caller gets an array
		// distinct from the one it passed in.
		if (result == items)
			result = (nt1[])items.Clone();

		// Every b42 group in the input receives a fresh copy of the collected directory names.
		foreach (b42 group in items.OfType<b42>())
			group.a = sourceDirs.ToArray();

		return result;
	}

	protected override void ResetDirectories()
	{
		base.ResetDirectories();
		// The collected component directories are cleared together with the base state, so
		// PrepareItems hands out only names gathered since the reset.
		sourceDirs.Clear();
	}

	public override void AddItems(ProjectItem configuration, l11[] files, oa options, VirtualSourceFolder folder)
	{
		if (k)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");

		var rootDir = configuration.c ?? throw new Exception("Unknown root source directory for target: " + configuration.FullPath);
		// Directories that already hold at least one of the target's files. A file outside them
		// needs its directory added to COMPONENT_SRCDIRS.
		HashSet<string> componentDirs = configuration.a.EnsureNotNull()
			.Select(entry => host.n(entry.a.e).h)
			.Select(path => Path.GetDirectoryName(path))
			.ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		string[] outsideFiles = files
			.Where(file => !componentDirs.Contains(Path.GetDirectoryName(file.e)))
			.Select(file => file.e)
			.ToArray();

		IEnumerable<string> filesToAdd;
		if (outsideFiles.Length != 0)
		{
			string[] newDirs = outsideFiles.Select(file => Path.GetDirectoryName(file)).Distinct().ToArray();
			HashSet<string> addedFiles = files.Select(file => file.e).ToHashSet<string>(null);
			// Adding a directory to COMPONENT_SRCDIRS also pulls in its other files that pass
			// nb.b, so those extra files are shown for confirmation. Declining cancels the whole
			// operation.
			string[] allFiles = newDirs.SelectMany(dir => Directory.GetFiles(dir).Where(file => nb.b(file))).ToArray();
			string[] sideEffects = allFiles.Except(addedFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();
			if (sideEffects.Length != 0)
			{
				bool? confirmed = DebugLog.t(new AddSideEffectsWindow { DataContext = sideEffects });
				if (confirmed != true)
					throw new OperationCanceledException();
			}

			// Both the selected files and the confirmed extra files are registered, so the item
			// list matches what the build will compile.
			filesToAdd = files.Select(file => file.e).Concat(sideEffects);
			ComponentInfo info = GetComponentInfo(configuration);
			host.a2_2.s1(info.makefile.c(), false);
			string componentDir = Path.GetDirectoryName(info.makefile.h);
			string[] relativeDirs = newDirs.Select(dir => MakeRelativePath(componentDir, dir)).ToArray();
			GetVariable(info.makefile, "COMPONENT_SRCDIRS", null, MakefileReader.MakefileVariableKind.e).AppendValues(relativeDirs, true);
		}
		else
			filesToAdd = files.Select(file => file.e);

		string itemPath = GetItemPath(configuration);
		e(itemPath, filesToAdd.Select(file => rootDir.g(host.e(file))));
		// Only adding files within known directories ends with z1(true); adding new directories
		// ends with l1() instead.
		if (outsideFiles.Length == 0)
		{
			host.z1(true);
			return;
		}
		host.l1();
	}

	public override bool GetItemCategory(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FileNode item, out ItemEditPolicy info)
	{
		if (!base.GetItemCategory(item, out info))
			return false;

		// Makefiles are not treated as editable source items even when the base accepts them; the
		// comparison ignores case through ToLower.
		string name = PathUtils.GetFileName(item.c).ToLower();
		if (name == "makefile" || name.EndsWith(".mk"))
			return false;
		return true;
	}

	public static partial class VariableDefinitions
	{
		public static readonly VariableSpec AddIncludeDirs;
		public static readonly VariableSpec PrivIncludeDirs;
		public static readonly VariableSpec AddLdFlags;
		public static readonly VariableSpec PrivCommonFlags;
		public static readonly VariableSpec PrivDefines;

		/// <summary>
		/// Specs built with a scope use the o.b constructor. Specs built with a prefix get Scope
		/// o.c, and g and e are passed as their alias names.
		/// </summary>
		static VariableDefinitions()
		{
			AddIncludeDirs = new VariableSpec("COMPONENT_ADD_INCLUDEDIRS", (string)null);
			// Absolute directories go to COMPONENT_PRIV_INCLUDEDIRS and relative ones to the first
			// alias, COMPONENT_EXTRA_INCLUDES (see CreateValueItem).
			PrivIncludeDirs = new VariableSpec("COMPONENT_PRIV_INCLUDEDIRS", o.b, "COMPONENT_EXTRA_INCLUDES");
			AddLdFlags = new VariableSpec("COMPONENT_ADD_LDFLAGS", (string)null);
			PrivCommonFlags = new VariableSpec("COMPONENT_PRIV_COMMONFLAGS", (string)null, g, e);
			// The "-D" prefix makes CreateValueItem reference this variable through $(addprefix
			// -D,...) in each alias variable.
			PrivDefines = new VariableSpec("COMPONENT_PRIV_DEFINES", "-D", g, e);
		}
	}

	/// <summary>
	/// Describes one editable makefile variable: its name, the alias names that
	/// CreateComponentSettings and CreateValueItem also touch, and an optional prefix.
	/// </summary>
	public struct VariableSpec
	{
		public string Name;
		public o Scope;
		public string[] Aliases;
		public string Prefix;

		/// <summary>
		/// Scope defaults to o.c for this constructor; the other sets Prefix to null.
		/// </summary>
		public VariableSpec(string name, string prefix = null, params string[] aliases)
		{
			Scope = o.c;
			Name = name;
			Aliases = aliases;
			Prefix = prefix;
		}

		public VariableSpec(string name, o scope, params string[] aliases)
		{
			Name = name;
			Scope = scope;
			Aliases = aliases;
			Prefix = null;
		}
	}

	/// <summary>
	/// Holds one makefile document, its parsed entries, and one ComponentVariable per name, so
	/// repeated lookups share the same token range.
	/// </summary>
	public class MakefileSession
	{
		private readonly ys1 document;
		internal readonly MakefileReader parser;
		private readonly Dictionary<string, ComponentVariable> variables;

		public bool IsLoaded
		{
			get { return document.i_2; }
		}

		public MakefileSession(ProjectPath makefile, ys1 document)
		{
			variables = new Dictionary<string, ComponentVariable>();
			this.document = document;
			parser = new MakefileReader(makefile.h, document.e_2);
		}

		/// <summary>
		/// Cached by name only, so a later call with another kind, classifier or filter gets the
		/// first result. A null returned when create is false is not cached.
		/// </summary>
		public ComponentVariable GetOrAddVariable(string name, MakefileReader.MakefileVariableKind kind, Func<MakefileReader.MakefileVariable, LineClassification> classifier = null, bool create = true, Predicate<MakefileReader.e1> filter = null)
		{
			ComponentVariable variable;
			if (variables.TryGetValue(name, out variable))
				return variable;

			// Finds the first parsed definition whose name and kind match and which the optional
			// filter accepts.
			MakefileReader.e1 definition = (MakefileReader.e1)parser.k2.FirstOrDefault(entry =>
			{
				MakefileReader.e1 candidate = entry as MakefileReader.e1;
				return candidate != null && candidate.k == name && candidate.a == kind && (filter == null || filter(candidate));
			});

			tv1 tokens;
			if (definition != null)
				tokens = document.g_2(new pt1(new SourceCoordinates(((MakefileReader.MakefileVariable)definition).h, 0), new SourceCoordinates(definition.n, document.e_2[definition.n].Length)));
			else
			{
				if (!create)
					return null;

				// With no classifier the new definition goes after the last line, e.g. index 9 of
				// a ten-line file.
				int line = document.e_2.Length - 1;
				if (classifier != null)
				{
					LineClassification result = LineClassification.Unclassified;
					line = parser.k2.FirstOrDefault(entry => (result = classifier(entry)) != 0)?.n ?? line;
					if (result == LineClassification.InsertBefore)
						line--;
				}

				definition = new MakefileReader.e1(name, "", kind, 0, 0);
				// Keeps the index at 0 for an empty document or a match on the first line, where
				// stepping back gives -1.
				line = Math.Max(0, line);
				// Inserts at column int.MaxValue, the end of that line. The empty definition is
				// inserted at once, so the new variable is already in the document.
				tokens = document.b_2(new SourceCoordinates(line, int.MaxValue), new string[] { definition.ToString() });
			}

			variables[name] = variable = new ComponentVariable(name, definition, tokens, document);
			return variable;
		}
	}

	public class ComponentVariable
	{
		private readonly string variableName;
		private readonly MakefileReader.e1 entry;
		private readonly tv1 tokens;
		private readonly ys1 document;
		/// <summary>
		/// When set, UpdateTokens writes no lines, so the definition text vanishes from the
		/// document. Every value setter clears the flag first.
		/// </summary>
		private bool isDirty;

		public ComponentVariable(string variableName, MakefileReader.e1 entry, tv1 tokens, ys1 document)
		{
			this.variableName = variableName;
			this.entry = entry;
			this.tokens = tokens;
			this.document = document;
		}

		internal void AppendValues(IEnumerable<string> values, bool distinct = true)
		{
			// Existing values come first and new ones follow. With distinct set, only the first
			// occurrence of each value is kept, e.g. [a,b] plus [b,c] gives [a,b,c].
			IEnumerable<string> allValues = entry.i().Concat(values);
			isDirty = false;
			if (distinct)
				allValues = allValues.Distinct();
			entry.f(allValues.ToArray());
			UpdateTokens();
		}

		public string[] Values
		{
			get { return entry.i(); }
			set
			{
				isDirty = false;
				entry.f(value);
				UpdateTokens();
			}
		}

		public void MarkDirty()
		{
			isDirty = true;
			UpdateTokens();
		}

		public string Value
		{
			get { return entry.e(); }
			set
			{
				isDirty = false;
				entry.m(value);
				UpdateTokens();
			}
		}

		public bool IsWritable
		{
			get { return document.i_2; }
		}

		/// <summary>
		/// Rewrites the token range with the entry's current text, one element per line with
		/// trailing carriage returns removed, so CRLF text doesn't keep stray '\r' characters.
		/// </summary>
		private void UpdateTokens()
		{
			if (isDirty)
			{
				tokens.a_2(new string[0]);
				return;
			}
			tokens.a_2(entry.ToString().Split(new char[] { '\n' }).Select(line => line.TrimEnd(new char[] { '\r' })).ToArray());
		}

		internal void RemoveValues(params string[] values)
		{
			isDirty = false;
			// Removes every occurrence of each listed value; Except also drops duplicates among
			// the values that remain.
			entry.f(entry.i().Except(values).ToArray());
			UpdateTokens();
		}

		public zs1 ToLines()
		{
			return new ValueLineList(this);
		}

		/// <summary>
		/// Editable snapshot of a variable's values. Changes stay in the list until Flush copies
		/// them back through owner.Values.
		/// </summary>
		private class ValueLineList : tq2, zs1
		{
			private List<ValueLine> lines;
			private readonly ComponentVariable owner;
			private bool modified;

			private void MarkModified()
			{
				modified = true;
			}

			public ValueLineList(ComponentVariable owner)
			{
				lines = new List<ValueLine>();
				this.owner = owner;
				// Filled once from the owner's values at construction; later changes to the owner
				// are not reflected.
				foreach (string value in this.owner.Values)
					lines.Add(new ValueLine(this, value));
			}

			public IEnumerable<IListItem> Lines
			{
				get { return lines.ToArray(); }
			}

			public int Priority
			{
				get { return 0; }
			}

			public string[] Values
			{
				get { return lines.Select(line => line.Text).ToArray(); }
			}

			public string Name
			{
				get { return owner.variableName; }
			}

			public IListItem AddLine(string text)
			{
				modified = true;
				ValueLine line = new ValueLine(this, text);
				lines.Add(line);
				return line;
			}

			/// <summary>
			/// Skips the write-back when nothing changed, so viewing a list does not rewrite the
			/// makefile. The flag is cleared only after a successful write.
			/// </summary>
			public void Flush()
			{
				if (!modified)
					return;
				owner.Values = Values;
				modified = false;
			}

			public void RemoveLines(HashSet<string> values)
			{
				modified = true;
				// Removes every line whose text is in the set, duplicates included.
				lines.RemoveAll(line => values.Contains(line.Text));
			}

			public void SetLines(string[] values)
			{
				modified = true;
				lines = values.EnsureNotNull().Select(value => new ValueLine(this, value)).ToList();
			}

			private class ValueLine : IListItem
			{
				private object tag;
				private string textValue;
				private readonly ValueLineList parent;

				public ValueLine(ValueLineList parent, string text)
				{
					this.parent = parent;
					Text = text;
				}

				public string Text
				{
					get { return textValue; }
					private set { textValue = value; }
				}

				public object Tag
				{
					get { return tag; }
					set { tag = value; }
				}

				public void Commit()
				{
					// Committing one line flushes the whole parent list, including edits made to
					// other lines.
					parent.Flush();
				}

				public void SetText(string text)
				{
					Text = text;
					parent.MarkModified();
				}

				public override string ToString()
				{
					return Text;
				}
			}
		}
	}

	/// <summary>
	/// List-editor backend for one VariableSpec. It starts from the ComponentVariables found for
	/// the spec, adds values through CreateValueItem, and edits paths relative to component.mk's
	/// directory.
	/// </summary>
	private class ComponentVariableProvider : cj2
	{
		private readonly string directory;
		private readonly VariableSpec spec;
		private readonly ProjectContext root;
		private readonly MakefileSession session;
		private readonly ComponentInfo info;
		private readonly MakefileReader.MakefileVariableKind kind;

		public ComponentVariableProvider(ProjectContext root, ComponentInfo info, MakefileSession session, ComponentVariable[] variables, VariableSpec spec, MakefileReader.MakefileVariableKind kind)
			: base(variables.Select(variable => variable.ToLines()).ToArray())
		{
			this.root = root;
			this.info = info;
			this.session = session;
			this.spec = spec;
			this.kind = kind;
			directory = Path.GetDirectoryName(info.makefile.h);
		}

		public override bool IsDirty
		{
			// Reports the session's IsLoaded state.
			get { return session.IsLoaded; }
		}

		protected override zs1 CreateValueItem(string value)
		{
			string name = spec.Name;
			// For scope o.b with at least one alias, relative values are written to the first
			// alias and absolute ones to the main variable.
			if (spec.Scope == o.b && !PathUtils.IsAbsolutePath(value) && spec.Aliases.FirstOrDefault() != null)
				name = spec.Aliases[0];

			zs1 item = session.GetOrAddVariable(name, kind, null, true, null).ToLines();
			// When Scope's underlying value is 0, each alias variable must reference the main
			// variable. A non-empty Prefix gives "$(addprefix -D,$(NAME))", otherwise "$(NAME)",
			// and the reference is appended only if absent.
			if ((int)spec.Scope == 0)
			{
				foreach (string alias in spec.Aliases.EnsureNotNull())
				{
					string reference;
					if (spec.Prefix.IsNullOrEmpty())
						reference = "$(" + spec.Name + ")";
					else
						reference = "$(addprefix -D,$(" + spec.Name + "))";

					ComponentVariable target = session.GetOrAddVariable(alias, MakefileReader.MakefileVariableKind.e, null, true, null);
					if (!target.Values.Contains(reference))
						target.AppendValues(new string[] { reference }, true);
				}
			}
			return item;
		}

		protected override bool CanRemoveItem(zs1 item, string value)
		{
			string name = (item as tq2)?.Name;
			// Outside scope o.b the base decides. Within it, a value may be removed only from the
			// variable it belongs in, absolute in the main one and relative in the first alias, so
			// every other list gives false.
			if (spec.Scope != o.b || name == null)
				return base.CanRemoveItem(item, value);

			bool isRelative = !PathUtils.IsAbsolutePath(value);
			if (name == spec.Name)
				return !isRelative;
			if (name == spec.Aliases.FirstOrDefault())
				return isRelative;
			return false;
		}

		protected override void EditValues(ref string[] values)
		{
			string[] result;
			// Include-directory specs get a directory editor that converts and resolves paths.
			// Other specs get a plain list editor. Entries are separated by ';' in both.
			if ((spec.Name == VariableDefinitions.PrivIncludeDirs.Name || spec.Name == VariableDefinitions.AddIncludeDirs.Name) && directory != null)
				result = ListEditWindow.Run("Edit Directories", (ExpandableListEditor.ListType)4, values, ';', new ax.e2(ConvertPath), new ax.q(ResolvePath), null, null);
			else
				result = ListEditWindow.Run("Edit List", (ExpandableListEditor.ListType)0, values, ';', null, null, null, null);

			// A null result means the edit was cancelled, and the values are left unchanged.
			if (result != null)
				values = result;
		}

		private void ConvertPath(object sender, ref string path, ax.aiq options)
		{
			// A rooted path is made relative to the component directory only when options.a is
			// set. Backslashes always become forward slashes.
			if (options != null && options.a && Path.IsPathRooted(path))
				path = uq1.j(directory, path, false);
			path = path.Replace('\\', '/');
		}

		private void ResolvePath(object sender, ref string path)
		{
			// Relative paths are resolved against the directory holding component.mk, matching how
			// ConvertPath stores them.
			if (!Path.IsPathRooted(path))
				path = Path.Combine(directory, path);
		}
	}
}
