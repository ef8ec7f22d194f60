using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;
using ProjectTreeItem = SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode;

/// <summary>
/// Edits the targets of a CMake project that is loaded through the CMake server (sources added,
/// renamed or removed, target settings) in their CMakeLists.txt files, and remembers each edit
/// until CMake reports the code model again, so that the tree shows the edit at once. A
/// renamed target is found again in the next code model by the place that defines it, so that
/// the settings kept under its old name follow it. Project kinds with their own layout (ESP-IDF
/// components) derive from it.
/// </summary>
internal partial class CMakeSubsystemBase : ITargetWriter<CMakeCodeModel.Target>
{
	protected readonly CMakeProject Project;
	readonly Dictionary<string, ComponentEntry> _Entries = new Dictionary<string, ComponentEntry>();
	readonly Dictionary<string, CMakeFile> _Files = new Dictionary<string, CMakeFile>(StringComparer.InvariantCultureIgnoreCase);
	PendingRename _PendingRename;
	bool _Refreshing;

	public CMakeSubsystemBase(CMakeProject project)
	{
		Project = project;
	}

	#region Pending edits

	/// <summary>
	/// The edits of one target that CMake has not reported yet: sources added (AddedSources, relative to the
	/// target's source directory), the target removed (Removed), sources renamed or removed (ChangedSources, by old
	/// relative path; the value's NewPath is the new path, or null for a removed source), and references
	/// added (AddedReferences, by path) or removed (RemovedReferences).
	/// </summary>
	public class ChangeSet
	{
		public readonly List<string> AddedSources = new List<string>();
		public bool Removed;
		public readonly Dictionary<string, SourceChange> ChangedSources = new Dictionary<string, SourceChange>(StringComparer.InvariantCultureIgnoreCase);
		public readonly Dictionary<string, BuildRequest3> AddedReferences = new Dictionary<string, BuildRequest3>(StringComparer.InvariantCultureIgnoreCase);
		public readonly HashSet<string> RemovedReferences = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

		public bool IsEmpty => AddedSources.Count == 0 && !Removed && ChangedSources.Count == 0 && AddedReferences.Count == 0 && RemovedReferences.Count == 0;
	}

	/// <summary>What became of a source: its new path (NewPath), or null when it was removed.</summary>
	public class SourceChange
	{
		public string NewPath;
	}

	/// <summary>
	/// The pending edits of one target, as the subsystem keeps them. MarkEdited marks the target's
	/// CMakeLists.txt as being edited, so the target counts as changed even before an edit is
	/// recorded in the change set.
	/// </summary>
	public class ComponentEntry : ChangeSet
	{
		public bool IsEdited { get; private set; }

		public void MarkEdited()
		{
			IsEdited = true;
		}
	}

	/// <summary>The state the subsystem keeps with a code model (e.g. the components it added itself).</summary>
	public class ProjectState
	{
	}

	/// <summary>A target that the last code model shows under a new name: OldTarget is the old target, NewTarget the new one.</summary>
	public class CMakeSettingsResult
	{
		public readonly CMakeCodeModel.Target OldTarget;
		public readonly CMakeCodeModel.Target NewTarget;

		public CMakeSettingsResult(CMakeCodeModel.Target oldTarget, CMakeCodeModel.Target newTarget)
		{
			OldTarget = oldTarget;
			NewTarget = newTarget;
		}

		/// <summary>
		/// Puts the new name in place of the old one throughout the virtual folder tree and tells
		/// whether anything changed.
		/// </summary>
		public bool RenameInFolders(IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
		{
			string oldName = PipelineTargetItem.GetTargetNameOrNull(OldTarget), newName = PipelineTargetItem.GetTargetNameOrNull(NewTarget);
			if (oldName == null || newName == null || oldName == newName)
				return false;

			bool changed = false;
			foreach (var folder in folders.EnsureNotNull())
			{
				int index = folder.Contents?.IndexOf(oldName) ?? -1;
				if (index != -1)
				{
					folder.Contents[index] = newName;
					changed = true;
				}
				changed |= RenameInFolders(folder.Subfolders);
			}
			return changed;
		}
	}

	class PendingRename
	{
		public CMakeCodeModel.Target Target;
		public string DefinitionFile;
		public int DefinitionLine;
	}

	/// <summary>The key the edits of a target are kept under: its source directory and its name.</summary>
	protected virtual string GetComponentKey(CMakeCodeModel.Target target)
	{
		return PathHelper.NormalizePath(target.sourceDirectory ?? "") + "|" + target.name;
	}

	/// <summary>Targets that only run commands and have no sources of their own to edit.</summary>
	protected virtual bool IsUtilityTarget(CMakeCodeModel.Target target)
	{
		return target.type == "UTILITY" || target.type == "INTERFACE_LIBRARY";
	}

	/// <summary>
	/// The pending edits of a target. With <paramref name="existingOnly"/> a target that has none
	/// gives null; otherwise an empty set is made for it.
	/// </summary>
	protected ComponentEntry GetEntry(CMakeCodeModel.Target target, bool existingOnly)
	{
		if (target == null)
			return null;
		string key = GetComponentKey(target);
		if (_Entries.TryGetValue(key, out var entry) || existingOnly)
			return entry;
		return _Entries[key] = new ComponentEntry();
	}

	/// <summary>The edits of the target that CMake has not reported yet; null when there are none.</summary>
	public ChangeSet GetPendingChanges(CMakeCodeModel.Target target)
	{
		return GetEntry(target, true);
	}

	protected virtual bool HasPendingChanges => _PendingRename != null || _Entries.Values.Any(e => e.IsEdited || !e.IsEmpty);

	/// <summary>
	/// True from a refresh that started while edits were pending (OnRefreshStarted) until the next code model
	/// arrives (OnCodeModelReceived): the new model holds those edits, so they are not added on top of it again.
	/// </summary>
	public bool IsRefreshing => _Refreshing;

	/// <summary>A refresh of the code model starts.</summary>
	public void OnRefreshStarted()
	{
		if (HasPendingChanges)
			_Refreshing = true;
	}

	/// <summary>
	/// A new code model arrived: it shows every edit made so far, so the pending edits are
	/// dropped. A pending target rename stays until GetSavedComponents has found the new name.
	/// </summary>
	public void OnCodeModelReceived()
	{
		_Refreshing = false;
		ResetState();
	}

	/// <summary>Forgets the pending edits and the CMakeLists.txt files read for them.</summary>
	protected virtual void ResetState()
	{
		_Entries.Clear();
		_Files.Clear();
	}

	/// <summary>
	/// Looks for the target renamed since the last code model: the target of the new model that
	/// the same statement defines under another name. state is the subsystem's own state for the
	/// model (none here).
	/// </summary>
	public virtual CMakeSettingsResult GetSavedComponents(CMakeCodeModel model, out ProjectState state)
	{
		state = null;
		var rename = _PendingRename;
		if (rename == null || model == null)
			return null;
		_PendingRename = null;

		foreach (var target in AllTargets(model))
		{
			var definition = target.crossReferences?.backtrace?.FirstOrDefault();
			if (definition?.path == null || definition.lineNumber != rename.DefinitionLine)
				continue;
			if (!PathHelper.AreEqual(definition.path, rename.DefinitionFile, false) || target.name == rename.Target.name)
				continue;
			return new CMakeSettingsResult(rename.Target, target);
		}
		return null;
	}

	static IEnumerable<CMakeCodeModel.Target> AllTargets(CMakeCodeModel model)
	{
		return model.configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()).SelectMany(p => p.targets.EnsureNotNull());
	}

	#endregion

	#region CMakeLists.txt files

	/// <summary>
	/// The CMakeLists.txt (or other CMake script) at <paramref name="path"/>, read once until the
	/// pending edits are dropped.
	/// </summary>
	protected CMakeFile GetFile(string path)
	{
		string key = PathHelper.NormalizePath(path);
		if (!_Files.TryGetValue(key, out var file))
			_Files[key] = file = new CMakeFile(new ParseContext2(Project.FileLoader, new SourcedPath(path)));
		return file;
	}

	/// <summary>One CMake script: its path (FilePath), its statements (Statements), and its set() variables (GetSetStatement).</summary>
	public class CMakeFile
	{
		readonly ParseContext2 _File;

		public CMakeFile(ParseContext2 file)
		{
			_File = file;
		}

		public string FilePath => _File.RawFilePath;

		public IEnumerable<CMakeArgument> Statements => _File.Statements.Select(s => new CMakeArgument(s)).ToArray();

		/// <summary>The statement at a zero-based line of the file; null when none starts there.</summary>
		public CMakeVariable StatementAtLine(int line)
		{
			var statement = _File.GetStatementAtLine(line);
			return statement == null ? null : new CMakeVariable(statement);
		}

		/// <summary>
		/// The set(<paramref name="name"/> ...) statement. When there is none and
		/// <paramref name="create"/> is set, an empty one is inserted before the statement at
		/// <paramref name="line"/> (at the top of the file for line 0).
		/// </summary>
		public CMakeVariable GetSetStatement(string name, bool create, int line)
		{
			var existing = _File.Statements.FirstOrDefault(s => string.Equals(s.Name, "set", StringComparison.InvariantCultureIgnoreCase) && s.Arguments.FirstOrDefault()?.Content == name);
			if (existing != null)
				return new CMakeVariable(existing);
			if (!create)
				return null;

			var anchor = _File.Statements.LastOrDefault(s => s.Source.End.Line < line);
			var statement = _File.InsertStatement(ExecutionMode.Sequential, anchor, new QueryDefinition("set", new[] { name }), out int _);
			return new CMakeVariable(statement);
		}

		/// <summary>Appends "command(arguments)" at the end of the file.</summary>
		public CMakeVariable Append(string command, string[] arguments)
		{
			return new CMakeVariable(_File.InsertStatement(ExecutionMode.Parallel, null, new QueryDefinition(command, arguments), out int _));
		}

		/// <summary>Writes the file's edited lines back to disk when any changed.</summary>
		public void Save()
		{
			var buffer = _File.GetCurrentFile()?.Buffer;
			if (buffer == null || !buffer.IsModified)
				return;
			File.WriteAllLines(buffer.FileName, buffer.Lines);
			buffer.IsModified = false;
		}
	}

	/// <summary>A statement of a CMake script: its command name (Name) and where it starts (Position).</summary>
	public class CMakeArgument
	{
		readonly ArgumentSource _Statement;

		public CMakeArgument(ArgumentSource statement)
		{
			_Statement = statement;
		}

		public string Name => _Statement.Name;

		public StatementPosition Position => new StatementPosition(_Statement.Source.Start.Line);

		public override string ToString() => _Statement.Text;
	}

	/// <summary>The zero-based line (Line) a statement starts at.</summary>
	public struct StatementPosition
	{
		public readonly int Line;

		public StatementPosition(int line)
		{
			Line = line;
		}
	}

	/// <summary>One argument of a statement: its text (Text).</summary>
	public class CMakeCommand
	{
		public readonly string Text;

		public CMakeCommand(string text)
		{
			Text = text;
		}

		public override string ToString() => Text;
	}

	/// <summary>An argument that names a source file.</summary>
	public class CMakeCommandSource : CMakeCommand
	{
		public CMakeCommandSource(string text) : base(text)
		{
		}
	}

	/// <summary>The arguments of a statement as its editors see them (Items).</summary>
	public class StatementArguments
	{
		public readonly CMakeCommand[] Items;

		public StatementArguments(CMakeCommand[] arguments)
		{
			Items = arguments;
		}
	}

	/// <summary>
	/// A statement whose arguments are a list after a first, fixed argument: set(NAME values...)
	/// or add_executable(TARGET sources...). AllArguments lists every argument (the first one included), AddValue
	/// adds a value, RemoveValue removes every argument equal to a value, Commit writes the statement, Delete deletes
	/// it, and ArgumentsWithSources gives its arguments with the values as sources.
	/// </summary>
	public class CMakeVariable
	{
		readonly ArgumentSource _Statement;

		public CMakeVariable(ArgumentSource statement)
		{
			_Statement = statement;
		}

		/// <summary>The command name ("set", "add_executable", ...).</summary>
		public string Name => _Statement.Name;

		/// <summary>The text of every argument, the first one included.</summary>
		public IEnumerable<string> Arguments => _Statement.Arguments.Select(a => a.Content).ToArray();

		public IEnumerable<CMakeCommand> AllArguments => _Statement.Arguments.Select(a => new CMakeCommand(a.Content)).ToArray();

		/// <summary>Puts <paramref name="text"/> in place of the first argument (the variable or target name).</summary>
		public void ReplaceFirst(string text)
		{
			if (_Statement.Arguments.Count == 0)
				_Statement.Arguments.Add(text);
			else
				_Statement.Arguments[0] = new CMakeNode.TokenNode(text, true);
		}

		/// <summary>Keeps the first <paramref name="keep"/> arguments and puts <paramref name="values"/> after them.</summary>
		public void ReplaceValues(int keep, string[] values)
		{
			while (_Statement.Arguments.Count > keep)
				_Statement.Arguments.RemoveAt(_Statement.Arguments.Count - 1);
			foreach (var value in values)
				_Statement.Arguments.Add(value);
		}

		public StatementArguments ArgumentsWithSources => new StatementArguments(_Statement.Arguments.Select((a, index) => index == 0 ? new CMakeCommand(a.Content) : new CMakeCommandSource(a.Content)).ToArray());

		public void AddValue(string value)
		{
			_Statement.Arguments.Add(value);
		}

		/// <summary>The first argument (the variable or target name) is never removed.</summary>
		public void RemoveValue(string value)
		{
			for (int index = _Statement.Arguments.Count - 1; index > 0; index--)
			{
				if (_Statement.Arguments[index].Content == value)
					_Statement.Arguments.RemoveAt(index);
			}
		}

		public void Commit()
		{
			_Statement.ApplyEdit(null);
		}

		public void Delete()
		{
			_Statement.Delete();
		}
	}

	/// <summary>A source entry of a target: the statement that lists it (Statement) and the argument itself (Argument).</summary>
	public class SourceFileItem
	{
		public CMakeVariable Statement;
		public CMakeCommandSource Argument;
	}

	/// <summary>Where the sources of a target are listed in its CMake scripts.</summary>
	public abstract class SourceProviderBase
	{
		/// <summary>The target's source entries whose text <paramref name="allow"/> accepts.</summary>
		public abstract SourceFileItem[] GetSourceFiles(Predicate<string> allow);
	}

	/// <summary>
	/// The sources listed by the statement that defines the target (add_executable or
	/// add_library): the arguments after the target name that are not keywords.
	/// </summary>
	class DefinitionSourceProvider : SourceProviderBase
	{
		static readonly HashSet<string> Keywords = new HashSet<string> { "WIN32", "MACOSX_BUNDLE", "EXCLUDE_FROM_ALL", "STATIC", "SHARED", "MODULE", "OBJECT", "INTERFACE", "IMPORTED", "ALIAS" };
		readonly CMakeVariable _Definition;

		public DefinitionSourceProvider(CMakeVariable definition)
		{
			_Definition = definition;
		}

		public override SourceFileItem[] GetSourceFiles(Predicate<string> allow)
		{
			return _Definition.ArgumentsWithSources.Items.Skip(1).OfType<CMakeCommandSource>()
				.Where(s => s.Text != null && !Keywords.Contains(s.Text) && allow(s.Text))
				.Select(s => new SourceFileItem { Statement = _Definition, Argument = s })
				.ToArray();
		}
	}

	/// <summary>
	/// The statement that defines the target, found through the first entry of the target's
	/// backtrace as CMake reports it.
	/// </summary>
	protected CMakeVariable GetDefinition(CMakeCodeModel.Target target)
	{
		var definition = target.crossReferences?.backtrace?.FirstOrDefault();
		if (definition?.path == null)
			throw new Exception("CMake did not report where " + target.name + " is defined");
		return GetFile(definition.path).StatementAtLine(Math.Max(0, definition.lineNumber - 1)) ?? throw new Exception("Could not locate the definition of " + target.name + " in " + definition.path);
	}

	protected virtual SourceProviderBase CreateSourceProvider(ref CMakeCodeModel.Target target)
	{
		return new DefinitionSourceProvider(GetDefinition(target));
	}

	#endregion

	#region Editing targets

	string GetRelativePath(CMakeCodeModel.Target target, string fullPath)
	{
		return PathHelper.GetRelativePath(target.sourceDirectory, fullPath, false).Replace('\\', '/');
	}

	/// <summary>
	/// Adds the sources to the statement that defines the target, skipping the ones it already
	/// lists, records them as pending and puts them in the given virtual folder.
	/// </summary>
	public virtual void AddSourceFiles(CMakeCodeModel.Target target, ChildItemNode[] inputs, BuildSession session, VirtualSourceFolder parentFolder)
	{
		if (IsUtilityTarget(target))
			throw new Exception(target.name + " has no source list that files can be added to");

		var definition = GetDefinition(target);
		var listed = new HashSet<string>(definition.AllArguments.Skip(1).Select(v => v.Text).WhereNotNull(), StringComparer.InvariantCultureIgnoreCase);
		var entry = GetEntry(target, false);
		foreach (var input in inputs)
		{
			string path = GetRelativePath(target, input.FullPath);
			if (listed.Add(path))
			{
				definition.AddValue(path);
				entry.AddedSources.Add(path);
			}
			parentFolder?.Files.Add(path);
		}
		definition.Commit();
	}

	/// <summary>
	/// Renames (<paramref name="newPath"/> set) or removes a source of the target in the
	/// statement that lists it, and records the change as pending. The file itself is moved by
	/// the caller, through the returned operation.
	/// </summary>
	public FileOperation RenameOrRemoveSource(CMakeCodeModel.Target target, ProjectTreeItem file, string newPath)
	{
		string fullPath = file.FullPath;
		string oldPath = GetRelativePath(target, fullPath);
		string newRelativePath = newPath == null ? null : GetRelativePath(target, Path.Combine(Path.GetDirectoryName(fullPath), newPath));

		var entries = CreateSourceProvider(ref target).GetSourceFiles(s => string.Equals(s, oldPath, StringComparison.InvariantCultureIgnoreCase));
		if (entries.Length == 0)
			throw new Exception(oldPath + " is not listed explicitly in the CMake scripts of " + target.name);
		foreach (var item in entries)
		{
			item.Statement.RemoveValue(item.Argument.Text);
			if (newRelativePath != null)
				item.Statement.AddValue(newRelativePath);
			item.Statement.Commit();
		}

		GetEntry(target, false).ChangedSources[oldPath] = new SourceChange { NewPath = newRelativePath };
		return FileOperation.Create(fullPath, newPath);
	}

	/// <summary>
	/// Renames the target in the statement that defines it. The next code model shows the target
	/// under the new name, and GetSavedComponents then moves what was kept under the old name.
	/// </summary>
	public void RenameTarget(CMakeCodeModel.Target target, string newName)
	{
		var backtrace = target.crossReferences?.backtrace?.FirstOrDefault();
		var definition = GetDefinition(target);
		var arguments = definition.AllArguments.ToArray();
		if (arguments.Length == 0 || arguments[0].Text != target.name)
			throw new Exception("The definition of " + target.name + " does not start with its name");
		definition.ReplaceFirst(newName);
		definition.Commit();
		_PendingRename = new PendingRename { Target = target, DefinitionFile = backtrace.path, DefinitionLine = backtrace.lineNumber };
	}

	/// <summary>
	/// The line the tree shows for a target: its kind and the file it builds, e.g. "Executable,
	/// build/app.elf"; targets that build no file (utility targets) give only their kind.
	/// </summary>
	public string GetTargetDescription(CMakeCodeModel.Target target)
	{
		if (target == null)
			return null;

		string kind;
		switch (target.type)
		{
			case "EXECUTABLE": kind = "Executable"; break;
			case "STATIC_LIBRARY": kind = "Static library"; break;
			case "SHARED_LIBRARY": kind = "Shared library"; break;
			case "MODULE_LIBRARY": kind = "Module library"; break;
			case "OBJECT_LIBRARY": kind = "Object library"; break;
			case "INTERFACE_LIBRARY": kind = "Interface library"; break;
			case "UTILITY": kind = "Custom target"; break;
			default: kind = target.type ?? "Target"; break;
		}

		if (target.AssociatedDebugOnlyTarget != null)
			return "Debug-only target, " + target.AssociatedDebugOnlyTarget.Path;
		if (IsUtilityTarget(target) || target.FullPath == null)
			return kind;
		return kind + ", " + target.FullPath;
	}

	/// <summary>
	/// Makes a new target in a directory of the project: writes its first source file (the target
	/// name with ".cpp", unless one exists) and appends the statement made from commandTemplate
	/// ({0} is the target name, {1} the source file) to the directory's CMakeLists.txt. A directory
	/// that had no CMakeLists.txt is added with add_subdirectory() to the closest directory above it
	/// that has one (within the project's sources). The code model shows the target once CMake has
	/// configured the project again, so the project is reconfigured.
	/// </summary>
	public void CreateTarget(FilePath directory, string targetName, string commandTemplate, string sourceText)
	{
		string dir = directory.DisplayPath ?? directory.Path ?? throw new ArgumentException("The directory of the new target is not known");
		if (string.IsNullOrEmpty(targetName))
			throw new ArgumentException("The new target has no name");

		Directory.CreateDirectory(dir);
		string sourceName = targetName + ".cpp";
		string sourcePath = Path.Combine(dir, sourceName);
		if (!File.Exists(sourcePath))
			File.WriteAllText(sourcePath, sourceText ?? "");

		string listsPath = Path.Combine(dir, "CMakeLists.txt");
		bool newListsFile = !File.Exists(listsPath);
		AppendLine(listsPath, string.Format(commandTemplate, targetName, sourceName));

		if (newListsFile)
		{
			string root = Project.MainSourceFile.DisplayPath;
			string parent = Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
			while (!string.IsNullOrEmpty(parent) && !File.Exists(Path.Combine(parent, "CMakeLists.txt")))
			{
				if (root != null && !PathHelper.IsWithinDirectory(parent, root, false))
				{
					parent = null;
					break;
				}
				parent = Path.GetDirectoryName(parent);
			}
			if (!string.IsNullOrEmpty(parent))
				AppendLine(Path.Combine(parent, "CMakeLists.txt"), "add_subdirectory(" + PathHelper.MakeRelative(parent, dir, true).Replace('\\', '/') + ")");
		}

		Project.Reconfigure(false);
	}

	void AppendLine(string listsPath, string line)
	{
		string existing = File.Exists(listsPath) ? File.ReadAllText(listsPath) : "";
		string separator = existing.Length == 0 || existing.EndsWith("\n") ? "" : Environment.NewLine;
		File.AppendAllText(listsPath, separator + line + Environment.NewLine);
		// A copy read earlier no longer matches the file.
		_Files.Remove(PathHelper.NormalizePath(listsPath));
	}

	/// <summary>Deletes the statement that defines the target and records the target as removed.</summary>
	public void RemoveTarget(CMakeCodeModel.Target target)
	{
		GetDefinition(target).Delete();
		GetEntry(target, false).Removed = true;
	}

	public void WriteTarget(CMakeCodeModel.Target target, ChangeInfo change)
	{
		if (change == ChangeInfo.Added && IsUtilityTarget(target))
			throw new Exception(target.name + " has no source list that files can be added to");
		GetEntry(target, false).MarkEdited();
	}

	public void WriteFolders(CMakeCodeModel.Target target, ChildItemNode[] nodes, BuildSession session, VirtualSourceFolder folder, AddOptions options = AddOptions.Default)
	{
		AddSourceFiles(target, nodes, session, folder);
	}

	#endregion

	#region Target settings

	/// <summary>
	/// The settings of one target as its CMake scripts set them: a command's arguments for the
	/// target (target_include_directories(name PRIVATE ...)) or a variable of the target's own
	/// CMakeLists.txt (set(COMPONENT_ADD_INCLUDEDIRS ...)).
	/// </summary>
	public class TargetEditSession
	{
		readonly CMakeSubsystemBase _Owner;
		readonly CMakeCodeModel.Target _Target;
		readonly List<CMakeFile> _Touched = new List<CMakeFile>();

		public TargetEditSession(CMakeSubsystemBase owner, CMakeCodeModel.Target target)
		{
			_Owner = owner;
			_Target = target;
		}

		CMakeFile ListsFile => _Owner.GetFile(Path.Combine(_Target.sourceDirectory, "CMakeLists.txt"));

		/// <summary>The arguments of "command(target scope ...)", e.g. the PUBLIC definitions of the target.</summary>
		public CompilerOption QueryProperty(string command, string scope)
		{
			return new StatementOption(this, command, scope, CMakeSettingKinds.ValueKind.StringList);
		}

		/// <summary>The statement "command(target scope ...)" as one ';'-separated list; setting it creates the statement when missing.</summary>
		public LinkDirective GetOrCreateDirective(string command, string scope)
		{
			return new LinkDirective(QueryProperty(command, scope));
		}

		/// <summary>
		/// A command's arguments for the target when <paramref name="scope"/> is given (or the
		/// name is lower-case, as commands are), else the values of the set() variable of that
		/// name in the target's CMakeLists.txt.
		/// </summary>
		public CompilerOption GetOption(string name, string scope, CMakeSettingKinds.ValueKind kind = CMakeSettingKinds.ValueKind.StringList)
		{
			if (scope != null || name.ToLower() == name)
				return new StatementOption(this, name, scope, kind);
			return new VariableOption(this, name, kind);
		}

		/// <summary>Reads the target's scripts again, dropping edits that were not written.</summary>
		public void Refresh()
		{
			_Touched.Clear();
			_Owner._Files.Clear();
		}

		/// <summary>Marks the target as edited, so its edits count as pending until CMake reports them.</summary>
		public void Save()
		{
			_Owner.GetEntry(_Target, false).MarkEdited();
		}

		/// <summary>Writes every script edited through this session back to disk.</summary>
		public void SaveModifiedProjectFile()
		{
			foreach (var file in _Touched.Distinct())
				file.Save();
			Save();
		}

		internal string[] ReadStatement(string command, string scope, out CMakeVariable statement)
		{
			var file = ListsFile;
			statement = file.Statements.Select(s => file.StatementAtLine(s.Position.Line))
				.FirstOrDefault(s => s != null && s.Name == command && s.Arguments.FirstOrDefault() == _Target.name && (scope == null || s.Arguments.ElementAtOrDefault(1) == scope));
			if (statement == null)
				return new string[0];
			return statement.Arguments.Skip(scope == null ? 1 : 2).ToArray();
		}

		internal void WriteStatement(string command, string scope, string[] values)
		{
			var file = ListsFile;
			ReadStatement(command, scope, out var statement);
			if (statement == null)
			{
				if (values.Length == 0)
					return;
				var args = scope == null ? new[] { _Target.name } : new[] { _Target.name, scope };
				statement = file.Append(command, args);
			}
			statement.ReplaceValues(scope == null ? 1 : 2, values);
			statement.Commit();
			_Touched.Add(file);
		}

		internal string[] ReadVariable(string name)
		{
			var variable = ListsFile.GetSetStatement(name, false, 0);
			return variable == null ? new string[0] : variable.Arguments.Skip(1).ToArray();
		}

		internal void WriteVariable(string name, string[] values)
		{
			var file = ListsFile;
			var variable = file.GetSetStatement(name, values.Length > 0, 0);
			if (variable == null)
				return;
			variable.ReplaceValues(1, values);
			variable.Commit();
			_Touched.Add(file);
		}
	}

	/// <summary>A list setting of a target; Value is the list (a string array), never read-only.</summary>
	abstract class ListOption : CompilerOption
	{
		protected readonly CMakeSettingKinds.ValueKind Kind;

		protected ListOption(CMakeSettingKinds.ValueKind kind)
		{
			Kind = kind;
		}

		protected abstract string[] Read();
		protected abstract void Write(string[] values);

		public object[] Choices => null;
		public bool IsReadOnly => false;

		public object Value
		{
			get
			{
				var values = Read();
				if (Kind == CMakeSettingKinds.ValueKind.String || Kind == CMakeSettingKinds.ValueKind.Path)
					return values.FirstOrDefault();
				return values;
			}
			set
			{
				string[] values;
				if (value is string[] list)
					values = list;
				else if (value is IEnumerable<string> sequence)
					values = sequence.ToArray();
				else if (value == null)
					values = new string[0];
				else
					values = new[] { value.ToString() };
				Write(values.Where(v => !string.IsNullOrEmpty(v)).ToArray());
			}
		}

		/// <summary>A setting nobody set is empty.</summary>
		public bool IsDefault(object value)
		{
			if (value == null)
				return true;
			if (value is string text)
				return text.Length == 0;
			return value is IEnumerable<string> sequence && !sequence.Any();
		}
	}

	class StatementOption : ListOption
	{
		readonly TargetEditSession _Session;
		readonly string _Command, _Scope;

		public StatementOption(TargetEditSession session, string command, string scope, CMakeSettingKinds.ValueKind kind) : base(kind)
		{
			_Session = session;
			_Command = command;
			_Scope = scope;
		}

		protected override string[] Read() => _Session.ReadStatement(_Command, _Scope, out _);
		protected override void Write(string[] values) => _Session.WriteStatement(_Command, _Scope, values);
	}

	class VariableOption : ListOption
	{
		readonly TargetEditSession _Session;
		readonly string _Name;

		public VariableOption(TargetEditSession session, string name, CMakeSettingKinds.ValueKind kind) : base(kind)
		{
			_Session = session;
			_Name = name;
		}

		protected override string[] Read() => _Session.ReadVariable(_Name);
		protected override void Write(string[] values) => _Session.WriteVariable(_Name, values);
	}

	/// <summary>The settings of a target, read from and written to its CMake scripts.</summary>
	public TargetEditSession EditTarget(CMakeCodeModel.Target target)
	{
		return new TargetEditSession(this, target);
	}

	#endregion
}
