/*
 * Manages an mbed project's libraries and target platforms through the host and the mbed command
 * line. It also filters files added to a target by the target's source root. Commands run in the
 * host's t2.h directory, with a listener that collects output. While a library is being added, its
 * name sits in a pending set that SetIncludedFolders writes into every u12 settings entry. A
 * successful command reloads the host, running the optional success action first. A failed one
 * drops the name from the pending set, refreshes the view and shows the exit code with the
 * captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

partial class MbedLibrariesNode : ProjectOperationsBase
{
	/// <summary>
	/// Names of libraries whose add command is still running. It is cleared by ResetItems and on
	/// command failure.
	/// </summary>
	private readonly HashSet<string> _PendingLibraries;
	private readonly ProjectHost _Host;

	public MbedLibrariesNode(ProjectHost host) : base(host)
	{
		_PendingLibraries = new HashSet<string>();
		_Host = host;
	}

	public override void AddItems(ProjectItem configuration, l11[] files, oa options, VirtualSourceFolder folder)
	{
		this.f();
		// The target's source root comes from its b61 settings; without one, adding is refused.
		var rootDirectory = (configuration.f.h as b61)?.a;
		if (rootDirectory == null)
			throw new Exception("Unknown root source directory for target");

		string sourcePath = GetItemFullPath(configuration);
		var insideFiles = new List<l11>();
		var outsideFiles = new List<l11>();

		foreach (var file in files)
		{
			// A path relative to the root that starts with ".." lies outside it. For example, root
			// C:\p\src and file C:\p\lib\x.c give ..\lib\x.c, which goes to the outside list.
			if (file.n(rootDirectory).s.StartsWith(".."))
				outsideFiles.Add(file);
			else
				insideFiles.Add(file);
		}

		// Outside files only trigger a warning listing them; they are not added.
		if (outsideFiles.Count > 0)
			UserPrompt.q("The following files are outside the source directory for " + PathUtils.GetFileName(configuration.FullPath) + " and will be ignored by mbed:\r\n" + string.Join("\r\n", outsideFiles.Select(file => "\t" + file.e).ToArray()), new object[0]);

		// Only files under the root are passed to e, after which the host's l1 runs.
		this.e(sourcePath, insideFiles);
		_Host.l1();
	}

	protected override void MoveItem(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FolderGroupNode item, string oldName, string newName, l11[] files)
	{
		string directory = _Host.n(item.l).h;
		// A null new name means the folder is handed to m52.z instead of being moved.
		if (newName == null)
		{
			m52.z(directory);
			return;
		}

		// Only the file-name part of newName is used, so the folder is renamed within its current
		// parent.
		Directory.Move(directory, PathUtils.Combine(PathUtils.GetDirectoryName(directory), PathUtils.GetFileName(newName)));
	}

	public void SelectPlatforms()
	{
		try
		{
			// Current platforms are the MCU names of every configuration with mbed build settings;
			// configurations without them are skipped.
			string[] currentPlatforms = ((ProjectBase)_Host).i1.Configurations.Select(configuration => (configuration.BuildSettingsExtension as MbedBuildSubsystemSettingsExtension)?.MCUName).WhereNotNull().ToArray();
			var checkout = (((ProjectBase)_Host)?.i1.Build as MbedBuildSubsystemSettings)?.SharedCheckout;
			// Falls back to the project directory when no shared checkout directory is resolved.
			string checkoutDirectory = mk2.g(checkout, _Host.t2.h, false);
			var window = new MbedPlatformsWindow(checkoutDirectory ?? _Host.t2.h, currentPlatforms);

			if (DebugLog.t(window) == true)
			{
				string[] selectedPlatforms = window.CheckedPlatforms ?? new string[0];
				// Set differences of the two lists. For example, current {A, B} and checked {B, C}
				// give added {C} and removed {A}.
				string[] addedPlatforms = selectedPlatforms.Except(currentPlatforms).ToArray();
				string[] removedPlatforms = currentPlatforms.Except(selectedPlatforms).ToArray();
				var addedLibraries = new List<zr>();
				var removedLibraries = new List<zr>();

				foreach (string platform in addedPlatforms)
					_Host.g.g(platform, addedLibraries);

				foreach (string platform in removedPlatforms)
					_Host.g.c(platform, removedLibraries);

				// Each added library name is passed on once, even if several platforms need it.
				foreach (string library in addedLibraries.Select(library => library.b).Distinct())
					DebugLog.q.h_2?.d_2(library, null, false);

				// Removed names are matched without regard to case.
				var removedNames = removedLibraries.Select(library => library.b).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				DebugLog.q.h_2?.w2(name => removedNames.Contains(name));
			}
		}
		catch (Exception ex)
		{
			UserPrompt.l(ex);
		}
	}

	protected override string GetItemFullPath(ProjectItem configuration)
	{
		return configuration?.FullPath;
	}

	protected override void RenameFileReferences(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FileNode item, string newName, out bool handled)
	{
		if (newName != null)
			item.g(newName);
		// Always reports the rename as not handled after updating the node.
		handled = false;
	}

	public override bool GetItemCategory(SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FileNode item, out ItemEditPolicy state)
	{
		// The base result decides whether the item has a state at all; known items are then always
		// reported as ItemEditPolicy.c.
		if (!base.GetItemCategory(item, out state))
			return false;

		state = ItemEditPolicy.c;
		return true;
	}

	protected override void ResetItems()
	{
		base.ResetItems();
		// Pending names are cleared together with the base items.
		_PendingLibraries.Clear();
	}

	public override nt1[] SetIncludedFolders(nt1[] folders)
	{
		foreach (var folder in folders)
		{
			foreach (var entry in DataExtensions.EnsureNotNull(folder.c?.l))
			{
				// Every u12 settings entry in every folder receives a snapshot of the pending
				// names, taken before base processing.
				if (entry.Value.h is u12 settings)
					settings.b = _PendingLibraries.ToArray();
			}
		}

		return base.SetIncludedFolders(folders);
	}

	public void UpdateLibraryVersion(MbedLibrary library)
	{
		this.f();
		// The reload runs only when the version window reports success.
		if (MbedLibraryVersionWindow.RunOrThrow(library.Folder))
		{
			m();
			_Host.t(false);
		}
	}

	public void RemoveLibrary(string name, bool deleteFiles)
	{
		this.f();
		m();
		// The name is quoted, and the listener has no success action, so success just reloads the
		// host.
		go1.e(_Host.t2.h, "rm " + QuoteArgument(name), new CommandOutputListener(this, name, null), new ModifiedEnvirionment.Record[0]);
	}

	private void RunLibraryCommand(string name, string command, Action onSuccess)
	{
		this.f();
		// The name is marked pending and the view refreshed before the command starts, so the
		// library shows while it is being created.
		_PendingLibraries.Add(name);
		_Host.n1_4();

		// With no command, the host reloads at once and no listener is created.
		if (command != null)
		{
			m();
			go1.e(_Host.t2.h, command, new CommandOutputListener(this, name, onSuccess), new ModifiedEnvirionment.Record[0]);
			return;
		}

		m();
		_Host.t(false);
	}

	private static string QuoteArgument(string argument)
	{
		// Escapes inner double quotes and wraps the result in quotes. For example, ab"c becomes
		// "ab\"c", and null becomes "".
		return "\"" + (argument ?? "").Replace("\"", "\\\"") + "\"";
	}

	public void AddLibrary()
	{
		this.f();
		try
		{
			var name = StringInputWindow.Run("Enter the Library Name", "Please enter the new library name:", "Name:", "");
			// An empty or cancelled input returns quietly. Spaces or an existing folder raise an
			// error that is shown to the user.
			if (string.IsNullOrEmpty(name))
				return;
			if (name.Contains(" "))
				throw new Exception("Library names cannot contain spaces");

			if (Directory.Exists(Path.Combine(_Host.t2.h, name)))
				throw new Exception(name + " already exists");

			RunLibraryCommand(name, "new --library " + QuoteArgument(name), delegate
			{
				// After a successful create, a stub .cpp named after the library is written inside
				// the new library folder.
				File.WriteAllText(_Host.t2.h + "\\" + name + "\\" + name + ".cpp", "//TODO: place your library code here");
			});
		}
		catch (Exception ex)
		{
			UserPrompt.l(ex);
		}
	}

	public void AddOnlineLibrary()
	{
		try
		{
			var text = StringInputWindow.Run("Enter the Online Library URL", "Please enter the online library URL:", "URL:", "");
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			// The library name is the last path segment of the URL, for example the text after the
			// final slash.
			RunLibraryCommand(PathUtils.GetFileName(text), "add " + QuoteArgument(text), null);
		}
		catch (Exception ex)
		{
			UserPrompt.l(ex);
		}
	}

	private partial class CommandOutputListener : ITextOutput
	{
		/// <summary>
		/// Every output line is kept so it can be shown if the command fails.
		/// </summary>
		private readonly List<string> _Output;
		private readonly MbedLibrariesNode _Owner;
		private readonly string _LibraryName;
		private readonly Action _OnSuccess;

		public CommandOutputListener(MbedLibrariesNode owner, string libraryName, Action onSuccess)
		{
			_Output = new List<string>();
			_Owner = owner;
			_LibraryName = libraryName;
			_OnSuccess = onSuccess;
			_Log = DebugLog.q.h_2?.m1_2(LogChannel.a, true);
		}

		public void LineReceived(IManagedCommand session, ReceiveSource stream, string line)
		{
			// Each line goes to the log scope, if one was opened, to a12.m1 and to the buffer.
			_Log?.b_2(line);
			a12.m1.f(line);
			_Output.Add(line);
		}

		public void SessionTerminated(IManagedCommand session, int? exitCode)
		{
			// Only an exit code of exactly 0 counts as success; a null or non-zero code takes the
			// failure path.
			if (exitCode == 0)
			{
				DebugLog.y2(() =>
				{
					_OnSuccess?.Invoke();
					_Owner._Host.t(false);
				});
				return;
			}

			// On failure the pending name is removed and the view refreshed before the error is
			// shown.
			DebugLog.y2(() =>
			{
				_Owner._PendingLibraries.Remove(_LibraryName);
				_Owner._Host.n1_4();
				UserPrompt.h("Mbed-cli exited with code " + exitCode, _Output);
			});
		}
	}
}
