/*
 * Runs the project's library and platform operations, mostly as command lines in the project
 * directory, and then refreshes the project. Adding items keeps only files inside the target's
 * source root. Creating, fetching and removing a library each start a command. Its CommandSession
 * logs the output and, on exit, either refreshes or drops the library from the managed set and
 * shows the log. The managed set is copied into every target's j7 settings on UpdateTargetSources.
 * ManagePlatforms compares the configured MCU names with those checked in a window and adds or
 * removes the matching packages.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class MbedLibrariesFolder : ProjectOperationsBase
{
	/// <summary>
	/// Names of libraries added through RunAndAddNewLibrary; a failed command takes its name out
	/// again, and ClearPendingSources empties the set.
	/// </summary>
	readonly HashSet<string> _ManagedLibraries;
	readonly ProjectContext2 _Project;

	public MbedLibrariesFolder(ProjectContext2 project) : base(project)
	{
		_ManagedLibraries = new HashSet<string>();
		_Project = project;
	}

	public override void AddItems(ProjectItem item, SourceFile[] files, ItemInfo info, VirtualSourceFolder folder)
	{
		base.f();

		PathResolver sourceRoot = (item.b.i as RootSourceContainer)?.a;
		if (sourceRoot == null)
			throw new Exception("Unknown root source directory for target");

		string itemPath = GetItemPath(item);

		List<SourceFile> inside = new List<SourceFile>();
		List<SourceFile> outside = new List<SourceFile>();
		foreach (var file in files)
		{
			// A path relative to the source root that starts with .. lies outside it, e.g.
			// ../shared/x.c is outside while src/x.c is inside.
			if (file.b(sourceRoot).s.StartsWith(".."))
				outside.Add(file);
			else
				inside.Add(file);
		}

		// Outside files are only reported in the message and are not passed on below.
		if (outside.Count > 0)
			sp1.t("The following files are outside the source directory for " +
				 ov.d(item.FullPath) + " and will be ignored by mbed:\r\n" +
				 string.Join("\r\n", outside.Select(it => "\t" + it.q).ToArray()), new object[0]);

		i(itemPath, inside);
		_Project.x();
	}

	protected override void MoveItem(SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FolderGroupNode folder, string oldName, string newName, SourceFile[] files)
	{
		string fullLibPath = _Project.g(folder.e).g;
		// With a null new name the directory goes to ks1.m instead of being moved.
		if (newName == null)
		{
			ks1.m(fullLibPath);
			return;
		}

		Directory.Move(fullLibPath, ov.e(fullLibPath, ov.d(newName)));
	}

	public void ManagePlatforms()
	{
		try
		{
			// Configurations whose settings are not mbed settings, or whose MCU name is null, are
			// skipped.
			var configurations = _Project.b1.Configurations.Select(c => (c.BuildSettingsExtension as MbedBuildSubsystemSettingsExtension)?.MCUName).WhereNotNull().ToArray();
			var sharedCheckout = (_Project?.b1.Build as MbedBuildSubsystemSettings)?.SharedCheckout;
			string sharedCheckoutPath = uj.h(sharedCheckout, _Project.y1.g, false);

			// Falls back to the project directory when no shared checkout path is resolved.
			var window = new MbedPlatformsWindow(sharedCheckoutPath ?? _Project.y1.g, configurations);

			if (qx1.d2(window) == true)
			{
				var selected = window.CheckedPlatforms ?? new string[0];

				// Set differences give the changes, e.g. configured {A,B} and checked {B,C} add C
				// and remove A.
				var targetAdd = selected.Except(configurations).ToArray();
				var targetRemove = configurations.Except(selected).ToArray();

				List<PackageEntry> add = new List<PackageEntry>();
				List<PackageEntry> remove = new List<PackageEntry>();

				foreach (var a in targetAdd)
					_Project.d.b(a, add);
				foreach (var r in targetRemove)
					_Project.d.e(r, remove);

				// Each package is requested once, even when several platforms need it.
				foreach (var package in add.Select(p => p.c).Distinct())
					qx1.t1.v?.a5(package, null, false);

				// Packages to remove are matched ignoring case.
				HashSet<string> removedPackages = remove.Select(p => p.c).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				qx1.t1.v?.g3(new Predicate<string>(package => removedPackages.Contains(package)));
			}
		}
		catch (Exception ex)
		{
			// Any failure goes to sp1.y rather than escaping to the caller.
			sp1.y(ex);
		}
	}

	protected override string GetItemFullPath(ProjectItem a)
	{
		return a?.FullPath;
	}

	protected override void RenameFileReferences(SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode folder, string name, out bool rebuild)
	{
		if (name != null)
			folder.i(name);
		// Renaming never asks for a rebuild.
		rebuild = false;
	}

	public override bool GetItemCategory(SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode item, out StatusValue status)
	{
		// Items the base rejects keep its result, and every accepted item is reported Present
		// whatever status the base gave.
		if (!base.GetItemCategory(item, out status))
			return false;
		status = StatusValue.Present;
		return true;
	}

	protected override void ClearPendingSources()
	{
		base.ClearPendingSources();
		_ManagedLibraries.Clear();
	}

	public override TargetGroup[] UpdateTargetSources(TargetGroup[] a)
	{
		// Every j7 among the targets' entries receives a fresh array of the currently managed
		// names.
		foreach (var v in a)
			foreach (var kv in (v.c?.f).EnsureNotNull())
				if (kv.Value.i is j7 s)
					s.f = _ManagedLibraries.ToArray();
		return base.UpdateTargetSources(a);
	}

	public void ImportLibrary(MbedLibrary library)
	{
		base.f();

		// The project is refreshed only when the version window returns true.
		if (MbedLibraryVersionWindow.RunOrThrow(library.b))
		{
			n();
			_Project.f(false);
		}
	}

	public void RemoveLibrary(string libraryName, bool toTrash)
	{
		base.f();
		n();
		// Runs rm with the quoted name in the project directory; the session has no callback, so
		// success only refreshes the project.
		x3.f(_Project.y1.g, "rm " + QuoteArgument(libraryName), new CommandSession(this, libraryName, null), new ModifiedEnvirionment.Record[0]);
	}

	private class CommandSession : ITextOutput
	{
		/// <summary>
		/// Keeps every output line so that a failing command can show them all.
		/// </summary>
		readonly List<string> messageLog = new List<string>();
		readonly Action<string> _AppendToLog;
		readonly MbedLibrariesFolder helper;
		readonly Action _Callback;
		readonly string _LibraryName;

		public CommandSession(MbedLibrariesFolder owner, string libraryName, Action action)
		{
			helper = owner;
			_LibraryName = libraryName;
			_Callback = action;
			var log = qx1.t1.v?.c3(f8.b, true);
			// When no log is returned, lines skip that log but are still kept in messageLog.
			_AppendToLog = line => log?.a(line);
		}

		public void LineReceived(IManagedCommand source, IO.StdStream stream, string line)
		{
			_AppendToLog(line);

			l62.l1.c(line);
			messageLog.Add(line);
		}

		public void SessionTerminated(IManagedCommand source, int? exitCode)
		{
			// Only exit code 0 counts as success; a null code takes the failure branch.
			if (exitCode == 0)
				qx1.q2(delegate
				{
					_Callback?.Invoke();
					helper._Project.f(false);
				});
			else
				qx1.q2(delegate
				{
					// Takes back the name that RunAndAddNewLibrary registered before the command
					// ran, then refreshes and shows the collected output.
					helper._ManagedLibraries.Remove(_LibraryName);
					helper._Project.c1_2();
					sp1.m("Mbed-cli exited with code " + exitCode, messageLog);
				});
		}
	}

	public void AddNewLibrary()
	{
		base.f();

		try
		{
			var name = StringInputWindow.Run("Enter the Library Name", "Please enter the new library name:", "Name:", "");
			if (string.IsNullOrEmpty(name))
				return;

			// Spaces and names whose directory already exists are rejected before any command
			// runs.
			if (name.Contains(" "))
				throw new Exception("Library names cannot contain spaces");

			if (Directory.Exists(Path.Combine(_Project.y1.g, name)))
				throw new Exception(name + " already exists");

			RunAndAddNewLibrary(name, "new --library " + QuoteArgument(name), delegate
			{
				// Runs only after a successful command and writes a placeholder source named after
				// the library into its folder, e.g. Foo\Foo.cpp.
				File.WriteAllText(_Project.y1.g + "\\" + name + "\\" + name + ".cpp", "//TODO: place your library code here");
			});
		}
		catch (Exception ex)
		{
			sp1.y(ex);
		}
	}

	public void AddOnlineLibrary()
	{
		try
		{
			var url = StringInputWindow.Run("Enter the Online Library URL", "Please enter the online library URL:", "URL:", "");
			if (string.IsNullOrEmpty(url))
				return;
			RunAndAddNewLibrary(ov.d(url), "add " + QuoteArgument(url), null);
		}
		catch (Exception ex)
		{
			sp1.y(ex);
		}
	}

	private void RunAndAddNewLibrary(string name, string cmdLine, Action action)
	{
		base.f();

		// The name is registered before the command runs, so refreshes in the meantime already
		// include it; CommandSession removes it if the command fails.
		_ManagedLibraries.Add(name);
		_Project.c1_2();

		if (cmdLine != null)
		{
			n();
			x3.f(_Project.y1.g, cmdLine, new CommandSession(this, name, action), new ModifiedEnvirionment.Record[0]);
			return;
		}

		// With a null command line the project is refreshed at once without starting a command.
		n();
		_Project.f(false);
	}

	static string QuoteArgument(string value)
	{
		// Embedded double quotes are removed, not escaped, e.g. a"b becomes "ab".
		return "\"" + (value ?? "").Replace("\"", "") + "\"";
	}
}
