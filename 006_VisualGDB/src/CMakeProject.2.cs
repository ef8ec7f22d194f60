/*
 * Integrates a CMake-based project with the IDE. It runs a CMakeModelSession for the active
 * configuration, saves the replies it gets as CodeModel.json, BuildFiles.json and Cache.json in a
 * per-configuration directory, and turns the code model into the target tree that builds,
 * debugging, header discovery and IntelliSense read. Control usually starts in ReloadProjectModel,
 * which rebuilds the ProjectContext in bmu and the session in s4. The session's model then arrives
 * through OnModelReceived, which moves onto the UI thread and ends in CurrentModel and
 * RefreshState, where the main target is chosen and ProjectChanged is raised. Build and debug
 * requests read the same shared fields (m4 for the active configuration, m2 for the main target,
 * n1 for per-target settings) to fill the IDE-level info objects. Nested wrapper classes let
 * property pages edit settings and write them back on EndCommit.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Backend;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings;
using VisualGDB.Core;
using VisualGDB.Core.CMakeClient;
using VisualGDB.GUI.WPF;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.ComponentModel;
using BSPEngine;
using BuildTarget = BuildRequest3;

internal partial class CMakeProject : BuildMessageParserBase, x22, rl, IDisposable, z5, ih2, hz, q43<CMakeServerClient.Message.Reply.CodeModel.Target>, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor
{
	public ImageList ProjectImages { get { return k4.c; } }
	/// <summary>
	/// Read from ProjectModeSettings in the constructor, which first creates and saves a new GUID
	/// if the settings hold none, so the value stays stable across loads.
	/// </summary>
	public Guid ProjectGuid { get; private set; }

	public Type[] SupportedServiceTypes
	{ get { return m3; } }

	/// <summary>
	/// Picks the concrete project class from the build settings. An Android extension is checked
	/// before an ESP-IDF extension, and everything else becomes a plain CMakeProject, whose
	/// constructor throws when Build is not CMakeBuildSubsystemSettings.
	/// </summary>
	internal static rl CreateProject(vi2 OwnerProvider, VisualGDBProjectSettings2 Settings)
	{ if (Settings.Build is CMakeBuildSubsystemSettings cs && cs.ProjectModeSettings?.AndroidExtension is CMakeBuildSubsystemSettings.AndroidSettings ands) return new r03(OwnerProvider, Settings, ands); if (Settings.Build is CMakeBuildSubsystemSettings cs2 && cs2.ProjectModeSettings?.ESPIDFExtension is CMakeBuildSubsystemSettings.ESPIDFSettings espidfs) return new do2(OwnerProvider, Settings, espidfs); return new CMakeProject(OwnerProvider, Settings); }

	/// <summary>
	/// Starts a session bound to the CMake debugger endpoint. It fills the debug info first, then
	/// reloads the model with the configured debugger port so the new CMake session is launched
	/// with that port, and only then hands the endpoint to the launcher.
	/// </summary>
	internal void StartDebugSession()
	{
		var Config = m4;
		var Info = new IDELevelProjectInfoForDebugging();
		// When no main target exists yet (for example before the first model arrives), a
		// placeholder executable target rooted at "/" keeps ApplyDebugTarget from throwing.
		ApplyDebugTarget(m2 ?? new TargetItem(this, new CMakeServerClient.Message.Reply.CodeModel.Target { name = "dummy.elf", fullName = "dummy.elf", sourceDirectory = "/" }, false), Config, Info);
		int Port = qx1.t1.w.CMake.CMakeDebuggerPort;
		ReloadProjectModel(false, false, Port);

		// Read after the reload on purpose: ReloadProjectModel disposes and replaces bmu, so
		// reading it earlier would pick up the old context's host. Falls back to "localhost" when
		// there is no context or host.
		string HostName = bmu?.e2?.HostName ?? "localhost";
		GDBSessionLaunchOptions Options = new GDBSessionLaunchOptions()
		{
			MainSettingsFile = new ProjectSettingsFileInfo(bms.SavedFileName),
			ProjectInfo = Info,
			CMakeEndpoint = new GDBSessionLaunchOptions.CMakeDebuggerEndpoint() { Hostname = HostName, Port = Port }
		};

		qx1.t1.v.z2(Options, false);
	}

	/// <summary>
	/// Lets the user pick a directory and stores it as an extra CMake search path. When bmu.l1 is
	/// true the directory comes from qx1.v using a UI object for RemoteHost. Otherwise a local file
	/// dialog is used and the folder of the chosen .cmake file is taken. The model is reloaded
	/// afterwards so CMake sees the new path.
	/// </summary>
	public void AddReferenceDirectory(s13 From)
	{
		string Dir;

		if (bmu?.l1 == true)
			using (us1 UI = qx1.t1.d1.y(RemoteHost))
				Dir = qx1.v2(new cm2(UI.z2), null, null, null, m13.p.a, false);
		else
		{
			var dlg = new Microsoft.Win32.OpenFileDialog() { Filter = "CMake Files|*.cmake", Title = "Add a CMake directory" };
			// Cancelling the dialog throws OperationCanceledException, so callers must treat a
			// cancel as a normal way to abort.
			if (dlg.ShowDialog() != true)
				throw new OperationCanceledException();
			// Keeps only the folder and uses forward slashes, for example "C:\sdk\cmake\Foo.cmake"
			// becomes "C:/sdk/cmake".
			Dir = Path.GetDirectoryName(dlg.FileName).Replace('\\', '/');
		}

		// s13.f adds to the prefix directories and any other value adds to the module directories.
		// EnsureNotNull lets the first addition work when the array is still null.
		if (From == s13.f)
			v.ExtraPrefixDirectories = v.ExtraPrefixDirectories.EnsureNotNull().AppendSlow(Dir).ToArray();
		else
			v.ExtraModuleDirectories = v.ExtraModuleDirectories.EnsureNotNull().AppendSlow(Dir).ToArray();

		z1();

		ReloadProjectModel(false);
		sp1.o("Successfully added a reference to " + Dir + " to project settings.");
	}

	/// <summary>
	/// Registers an executable the user picks as a debug-only target. RefreshState later merges it
	/// into the model as a synthetic target. The host to browse is bmu.v when bmu.a4 is set and
	/// bmu.e2 otherwise, and a missing context throws before any UI is shown.
	/// </summary>
	internal void SelectDebugExecutable()
	{
		if (bmu == null)
			throw new Exception("No project context");
		var hs = bmu.a4 ? bmu.v : bmu.e2;
		string App = null;

		// A valid remote host is browsed through xy1.v starting at "/". Otherwise a local dialog
		// is used and its path is converted to forward slashes.
		if (RemoteHostSettings.IsValid(hs))
			App = xy1.v(null, hs, "/", m13.p.a);
		else
		{
			var dlg = new System.Windows.Forms.OpenFileDialog { Title = "Locate an executable to debug ", Filter = "*.*" };

			if (dlg.ShowDialog() == DialogResult.OK)
				App = dlg.FileName.Replace('\\', '/');
		}

		// Both a cancelled dialog and an empty remote selection end here as
		// OperationCanceledException.
		if (App == null)
			throw new OperationCanceledException();

		var Target = new DebugOnlyTarget { Path = App };

		// OnProjectChanged runs before z1, so RefreshState merges the new target into the current
		// model straight away.
		ModeSettings.DebugOnlyTargets = ModeSettings.DebugOnlyTargets.EnsureNotNull().AppendSlow(Target).ToArray();
		OnProjectChanged();
		z1();
	}

	/// <summary>
	/// With RediscoverHeaders, discovery runs on a new thread, and that thread posts
	/// OnHeadersDiscovered, which calls back here with false. Without it, the tree is rebuilt from
	/// the current model, or nothing happens if no model has loaded yet.
	/// </summary>
	public void ReloadProject(bool RediscoverHeaders = false)
	{
		if (RediscoverHeaders)
			new Thread(DiscoverHeadersInBackground).Start();
		else
		{
			if (CurrentModel == null)
				return;
			RefreshState();
		}
	}

	/// <summary>
	/// The lighter s4.o1 path is used only when the state is lz2.b, a session exists and no clean
	/// is asked for. In every other case the whole model is reloaded, deleting the cache first when
	/// Clean is set.
	/// </summary>
	public void ReconfigureProject(bool Clean)
	{
		if (v_2.d == lz2.b && s4 != null && !Clean)
			s4.o1();
		else
			ReloadProjectModel(Clean, false, 0);
	}

	/// <summary>
	/// Walks the node tree depth first. A TargetItem is returned, and its children are searched
	/// only when it is also a tl2. Other nodes are treated as containers whose children are walked.
	/// For root → folder → TargetItem A (not tl2), only A is yielded and A's children are skipped.
	/// </summary>
	protected static IEnumerable<TargetItem> EnumerateTargets(qx Item)
	{
		if (Item is TargetItem Target)
		{
			yield return Target;
			if (!(Target is tl2))
				yield break;
		}

		foreach (var Child in Item.w.EnsureNotNull())
			foreach (var t in EnumerateTargets(Child))
				yield return t;
	}

	/// <summary>
	/// Uses the active configuration m4. When it is null, ApplyConfigurationInfo returns early and
	/// the info stays empty.
	/// </summary>
	public override IDELevelProjectInfoForPropertyEditing CreatePropertyEditingInfo()
	{
		var Info = new IDELevelProjectInfoForPropertyEditing();
		ApplyConfigurationInfo(Info, m4);
		return Info;
	}

	/// <summary>
	/// First asks the path mapper with the final flag set to true. If that gives nothing and the
	/// path style is not RemoteUnix, it retries with false. A null after both tries throws with a
	/// message asking the user to choose another location.
	/// </summary>
	public string MapLocalPathToGdb(string a)
	{
		var w = bmu ?? throw new Exception("Failed to map path. Missing project context.");
		string s = w.h.LocalSourcePathToGDBSourcePath(a, w.r1, true);

		if (s != null)
			return s;

		if (w.h.PathStyle != GDBPathStyle.RemoteUnix)
			s = w.h.LocalSourcePathToGDBSourcePath(a, w.r1, false);

		if (s == null)
			throw new Exception("Don't know how to map " + a + " to the path on the target system. Please select another location.");

		return s;
	}

	/// <summary>
	/// The base handler runs first, then the model is rebuilt from the reloaded settings.
	/// </summary>
	public override void OnProjectReloaded()
	{
		base.OnProjectReloaded();
		ReloadProjectModel(false);
	}

	/// <summary>
	/// Rebuilds the visible project state from CurrentModel. An optional kw1 replaces v_2 first.
	/// Then debug-only targets are merged into the model, changes reported by t1.m1 are applied to
	/// settings, the main target node is chosen, and ProjectChanged is raised. With no model, the
	/// tree root becomes a j03 placeholder that is given the state.
	/// </summary>
	private void RefreshState(kw1? m = null)
	{
		if (m != null)
			v_2 = m.Value;

		var mm2 = v_2.d;
		var Model = CurrentModel?.a;
		Model?.DiscoverReferencesAndExtraOutputs(ProjectItemSettings.RedundantTargetMode);
		// lz2.e is the state every failure path sets, and f5 holds the exception recorded by those
		// paths, so its text is shown only for a failed state.
		if (mm2 == lz2.e && f5 != null)
			f4?.a(f5.ToString());

		OnModelStateChanged(bmu, k, mm2);

		if (Model != null)
		{
			bool f = false;
			// The flag f limits the merge to the first project found across all configurations.
			// Targets tagged with AssociatedDebugOnlyTarget are removed before fresh ones are
			// appended, so repeated refreshes do not pile up duplicates. Entries with an empty
			// path become null in CreateDebugOnlyTarget and are dropped by WhereNotNull.
			if (ModeSettings.DebugOnlyTargets != null)
				foreach (var p in Model.configurations.EnsureNotNull().SelectMany(s => s.projects.EnsureNotNull()))
					if (!f)
						if (ModeSettings?.DebugOnlyTargets != null)
						{
							p.targets = p.targets.EnsureNotNull().Where(t => t.AssociatedDebugOnlyTarget == null).Concat(ModeSettings.DebugOnlyTargets.Select(CreateDebugOnlyTarget)).WhereNotNull().ToArray();
							f = true;
						}

			// When t1.m1 returns an IBuildSettings.i2, settings keyed by the name of r.c move to
			// the name of r.a: the main target setting is updated, and the per-target entry in n1
			// is moved to the new key. Then r.b may update the virtual folders. Each of these
			// changes calls z1.
			if (t1.m1(Model, out z31 e) is IBuildSettings.i2 r)
			{
				if (v.MainCMakeTarget == TargetItem.NameOf(r.c))
				{
					v.MainCMakeTarget = TargetItem.NameOf(r.a);
					z1();
				}
				if (n1.TryGetValue(TargetItem.TargetName(r.c), out var zz))
				{
					n1[TargetItem.TargetName(r.a)] = zz;
					n1.Remove(TargetItem.TargetName(r.c));
					z1();
				}
				if (r.b(v.ProjectModeSettings.VirtualFolders))
					z1();
			}

			var Failed = mm2 == lz2.e;
			// Called with the failure flag and the changes from t1.m1. The result is null when the
			// tree has neither the configured main target nor any executable.
			var m2 = FindOrCreateTargetNode(Model, Failed, e);

			if (Failed)
				f4?.f();

			// The local m2 hides the field, so this.m2 is needed. The pending-refresh mark moves
			// from the old main target to the new one.
			this.m2?.SetPendingRefresh(false);
			this.m2 = m2;
			m2?.SetPendingRefresh(true);
		}
		else
		{
			if (!(b1_2 is j03))
				b1_2 = new j03(this);
			(b1_2 as j03)?.b(mm2);
		}

		// Listeners get s4?.e only in the failed state and null otherwise, so they must handle a
		// null argument.
		if (mm2 == lz2.e)
			ProjectChanged?.Invoke(this, s4?.e);
		else
			ProjectChanged?.Invoke(this, null);
	}

	/// <summary>
	/// Reuses the existing CMakeCodeModelItem when LoadModel accepts the new model and replaces it
	/// otherwise, which includes when the root is still a j03. The main target is the one whose
	/// name equals v.MainCMakeTarget, falling back to the first executable.
	/// </summary>
	protected virtual TargetItem FindOrCreateTargetNode(CMakeServerClient.Message.Reply.CodeModel Model, bool Failed, z31 Changes)
	{
		if (!((b1_2 as CMakeCodeModelItem)?.LoadModel(Model) ?? false))
			b1_2 = new CMakeCodeModelItem(this, Model);

		if ((b1_2 as CMakeCodeModelItem).IsFailed != Failed)
			(b1_2 as CMakeCodeModelItem).IsFailed = Failed;

		var targets = EnumerateTargets(b1_2).ToArray();

		var r = targets.FirstOrDefault(IsMainTarget) ?? targets.FirstOrDefault(t => t.IsExecutable);
		return r;
	}

	public void RunForSource(ChildItemNode a, bool x = false)
	{
		z2(a.h(), x);
	}

	public override void OnProjectChanged()
	{
		base.OnProjectChanged();
		ReloadProject(false);
		bmv.q();
	}

	/// <summary>
	/// When bmu.l1 is set, bmt is null and k4.e is not a ws, the target's output b.g is uploaded to
	/// b.m. A failed upload is passed to sp1.y and does not stop the refresh below. q4 keeps a
	/// nested call from repeating the refresh while i_2.r2 runs, and finally clears it even if r2
	/// throws.
	/// </summary>
	public void UploadBinary(CMakeTargetItem a)
	{
		ChildItemNode b = a.q;
		try
		{
			if (bmu?.l1 == true && bmt == null)
				if (!(bmu.k4?.e is ws))
				{
					f4?.a("Uploading " + b.g + " to " + b.m + "...");
					if (!bmu.k4.i1(b.m, b.g, null))
						throw new Exception("Failed to upload " + b.g + " to " + b.m);
				}
		}
		catch (Exception ex)
		{
			sp1.y(ex);
		}

		if (!q4)
		{
			try
			{
				q4 = true;
				i_2.r2(n => (n as CMakeTargetItem)?.b?.e is jd2);
			}
			finally { q4 = false; }
			t1.z();
			ReloadProjectModel(false);
		}
	}

	/// <summary>
	/// Carries a build request to CreateBuildInfo: c is the target to build, a is the install flag
	/// (it hides the base field a, which holds the build context), and b asks to disconnect the raw
	/// terminal.
	/// </summary>
	private class BuildRequestArgs : BuildEventArgs
	{
		public CMakeServerClient.Message.Reply.CodeModel.Target c;
		public new bool a;
		public bool b;
	}

	/// <summary>
	/// Offers every current target as a candidate owner for a header directory. The exact owner is
	/// a target whose source list contains FilePath, comparing resolved paths without regard to
	/// case. The break ends only the inner loop, so a later target listing the same file replaces
	/// an earlier match. A null FilePath yields no candidates and no owner.
	/// </summary>
	public GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string FilePath)
	{
		List<object> Values = new List<object>();
		object ExactOwner = null;
		if (FilePath != null)
			foreach (var t in Targets)
			{
				Values.Add(t);
				foreach (var s in t.CodeTarget.AllSources)
					if (g(t.CodeTarget.sourceDirectory + "/" + s).g.ToLower() == FilePath.ToLower())
					{
						l62.l1.c("Found " + FilePath + " in the source file list for " + t.a1_2 + ".");
						ExactOwner = t;
						break;
					}
			}

		// A single candidate becomes the owner even when the file was not found in its sources.
		if (Values.Count == 1)
			ExactOwner = Values[0];

		return new DiscoveredHeaderDirectoryAddContext[]
		{
			new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.CMake, Values.ToArray(), ExactOwner)
		};
	}

	/// <summary>
	/// Appends discovered directories to the selected target's include path. Each path is made
	/// absolute against e3 or as given, then rewritten relative to the target's source directory. A
	/// context that is not a SpecificTarget holding a TargetItem throws.
	/// </summary>
	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> Paths, DiscoveredHeaderDirectoryAddContext Context)
	{
		TargetItem target = (Context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as TargetItem;
		if (target == null)
			throw new Exception("Cannot add CMake include directory without a known target");

		var Properties = new CppGeneral(target);

		var CurText = Properties.IncludeDirectories.b_2?.ToString() ?? "";
		List<string> Dirs = new List<string>();
		Dirs.Add(CurText);

		foreach (var d in Paths)
		{
			string CMakePath = d.BuildPath;
			string BuildPath;
			bool IsAbsolute;
			// A path for which ov.g holds is resolved against e3, which ReloadProjectModel sets
			// from the session's a value. A drive-letter e3 goes through Path.GetFullPath, and any
			// other e3 through ov.j and ov.b, which does not count as absolute.
			if (ov.g(CMakePath))
			{
				if (e3.Length >= 2 && e3[1] == ':')
				{
					BuildPath = Path.GetFullPath(Path.Combine(e3, CMakePath));
					IsAbsolute = true;
				}
				else
				{
					BuildPath = ov.b(ov.j(e3, CMakePath));
					IsAbsolute = false;
				}
			}
			else
			{
				BuildPath = CMakePath;
				// A path given as is counts as absolute only when its second character is ':'. For
				// example "D:/lib/inc" is absolute, and fd1.h then makes it relative to the
				// target's source directory.
				IsAbsolute = (BuildPath.Length >= 2 && BuildPath[1] == ':');
			}

			if (IsAbsolute)
				CMakePath = fd1.h(target.CodeTarget.sourceDirectory, BuildPath, false).Replace('\\', '/');
			else
				CMakePath = ov.f(target.CodeTarget.sourceDirectory, BuildPath, true);

			Dirs.Add(CMakePath.Replace('\\', '/'));
		}

		// Empty entries, including an empty starting text, are dropped before joining. For an
		// empty CurText and the new entries "inc" and "../common", the result is "inc;../common".
		CurText = string.Join(";", Dirs.Where(s => !string.IsNullOrEmpty(s)).ToArray());
		Properties.IncludeDirectories.b_2 = CurText;

		// The new value is written through BeginCommit and EndCommit, then i_2.r2 is called with a
		// predicate that accepts every node.
		Properties.BeginCommit();
		Properties.EndCommit();

		i_2.r2(n => true);
	}

	/// <summary>
	/// Matches by suffix without regard to case and returns paths under the directory of n_4. For
	/// example ExtraFiles ["dbg/a.natvis"] and a = ".natvis" give Dir/dbg/a.natvis.
	/// </summary>
	public override string[] GetExtraFilesMatching(string a)
	{
		var ExtraFiles = v.ProjectModeSettings.ExtraFiles.EnsureNotNull();
		string Dir = Path.GetDirectoryName(n_4);

		return ExtraFiles.Where(p => p.EndsWith(a, StringComparison.InvariantCultureIgnoreCase)).Select(p => Path.Combine(Dir, p)).ToArray();
	}

	/// <summary>
	/// Chooses by the file's owner: an mm handles the rename itself, a TargetItem passes its code
	/// target to t1.o, and any other owner throws NotSupportedException.
	/// </summary>
	public v32 RenameSourceFile(SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode a, string b)
	{
		if (a.e is mm t)
		{
			return t.a(a, b);
		}

		if (a.e is TargetItem tt)
		{
			return t1.o(tt.CodeTarget, a, b);
		}

		throw new NotSupportedException("Don't know how to rename a source file from " + a.e);
	}

	/// <summary>
	/// Checks the local disk when a.d is ak1.c or when there is no bmt. Otherwise the check goes
	/// through bmt.l.
	/// </summary>
	public bool FileExists(ChildItemNode a)
	{
		if (a.d == ak1.c || bmt == null)
			return File.Exists(a.g);

		return bmt.l(a.g);
	}

	/// <summary>
	/// A TargetItem owner goes to t1.o with a null new name. An mm owner handles the deletion
	/// itself, and the default v32 is returned in that case.
	/// </summary>
	public v32 DeleteSourceFile(SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode a)
	{
		v32 r = default(v32);

		if (a.e is mm t)
		{
			t.c(a);
		}
		else if (a.e is TargetItem t2)
		{
			r = t1.o(t2.CodeTarget, a, null);
		}
		else
			throw new NotSupportedException("Don't know how to delete a source file from " + a.e);
		return r;
	}

	public void RaiseTargetActivated(CMakeServerClient.Message.Reply.CodeModel.Target Target, VisualGDB.ProjectEngine.VirtualProjectBuildType Context, bool Install = false, bool DisconnectRawTerminal = false)
	{
		// With no subscriber the request is dropped silently.
		var Handler = BuildRequested;
		if (Handler == null)
			return;

		// BuildRequestArgs.a hides BuildEventArgs.a, so the cast is needed to set the base field to the
		// context, while Args.a holds the install flag.
		var Args = new BuildRequestArgs { c = Target };
		((BuildEventArgs)Args).a = Context;
		Args.a = Install;
		Args.b = DisconnectRawTerminal;
		Handler.Invoke(this, Args);
	}

	public bool HasBackingItem(SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode a)
	{
		return a.e != null;
	}

	/// <summary>
	/// Called from the constructor before v and n1 are assigned, so an override must not rely on
	/// them.
	/// </summary>
	protected virtual IBuildSettings CreateCodeModelCache()
	{
		return new IBuildSettings(this);
	}

	/// <summary>
	/// The order matters. The code-model cache is created before the settings are checked, a
	/// non-CMake Build throws, the root starts as a j03 placeholder, and the first RefreshState
	/// reports state lz2.c. m4 stays null until SetActiveConfiguration, so no model is loaded
	/// during construction.
	/// </summary>
	public CMakeProject(vi2 a, VisualGDBProjectSettings2 b) : base(b)
	{
		m3 = new Type[] { typeof(s13), typeof(CommandId) };
		ProjectStorage = new pt1();
		k4 = a;
		y1 = new StartupTargetProvider(this);
		t1 = CreateCodeModelCache();
		v = bms.Build as CMakeBuildSubsystemSettings;
		if (v == null)
			throw new Exception(bms.SavedFileName + " is not a CMake-based project");

		f4 = qx1.t1.v?.c3(f8.b, true);
		b1_2 = new j03(this);

		// One check covers both a missing ProjectModeSettings and a GUID that was never set. The
		// settings are saved at once, so the new GUID sticks.
		if ((v.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
		{
			if (v.ProjectModeSettings == null)
				v.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings();
			v.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			bms.SaveOrThrow();
		}

		ProjectGuid = v.ProjectModeSettings.ProjectGUID;
		ProjectItemSettings = v.ProjectModeSettings.ProjectItemSettings;
		// Per-target settings are keyed by TargetID, and a null ID becomes the empty key.
		n1 = v.ProjectModeSettings.TargetSpecificSettings.ToOverridingDictionary(s => s.TargetID ?? "", null);
		c1_4 = BuildMessageParserBase.a3<ConfigurationBase>(CreateConfigurations());
		f4?.a("Loaded " + bms.SavedFileName + ". Waiting for VS to set the active configuration...");
		RefreshState(kw1.b(lz2.c));
	}

	/// <summary>
	/// Offers the four standard CMake build types. Only Debug is created with the flag set to true.
	/// </summary>
	protected virtual ConfigurationBase[] CreateConfigurations()
	{
		return new CMakeBuildConfiguration[] { new CMakeBuildConfiguration(this, "Debug", true), new CMakeBuildConfiguration(this, "Release", false), new CMakeBuildConfiguration(this, "RelWithDebInfo", false), new CMakeBuildConfiguration(this, "MinSizeRel", false) };
	}

	public void ApplyExtraFiles(SettingsFileList a)
	{
		v.ProjectModeSettings.ExtraFiles = a.d.ToArray();
		z1();
	}

	public virtual IEnumerable<BuildTarget> GetSourceItems()
	{
		// The model's own source items come first, followed by the extra settings files resolved
		// against the directory of the settings file.
		return new BuildTarget[] { CurrentModel.c, new SettingsFileList(Path.GetDirectoryName(bms.SavedFileName), v.ProjectModeSettings.ExtraFiles) };
	}

	public event EventHandler<BuildEventArgs> BuildRequested;

	/// <summary>
	/// Non-CMake configurations and the configuration already active are ignored. Any real change
	/// triggers a full reload, and the first call is what starts loading a model.
	/// </summary>
	public void SetActiveConfiguration(ConfigurationBase d)
	{
		if (!(d is CMakeBuildConfiguration f))
			return;
		if (m4 == d)
			return;

		f4?.a(bms?.SavedFileName + ": active configuration changed to " + f.k);
		m4 = f;
		ReloadProjectModel(false);
	}

	public event s6 ProjectChanged;

	/// <summary>
	/// Fills the configuration name, platform and CMake-specific info. The configuration name is
	/// formatted by ConfigurationNameCase. Install and staging prefixes are taken from the cache
	/// variables, with the names compared in upper case. A null Config leaves the info untouched.
	/// </summary>
	protected virtual void ApplyConfigurationInfo(IDELevelProjectInfoForBuilding b, CMakeBuildConfiguration Config)
	{
		if (Config == null)
			return;

		b.ConfigurationNameOverride = Config.k;
		b.ExplicitPlatformName = Config.i;
		var si = new CMakeSpecificIDEInfo { CurrentConfiguration = Config.c(v.ProjectModeSettings.ConfigurationNameCase) };
		b.ProjectSpecificInfo = si;

		foreach (var e in CacheVariables.EnsureNotNull())
		{
			if (e.b.ToUpper() == "CMAKE_INSTALL_PREFIX")
				si.InstallPrefix = e.a;
			else if (e.b.ToUpper() == "CMAKE_STAGING_PREFIX")
				si.StagingPrefix = e.a;
		}

		// Uses the main target m2, not a target tied to Config, to add the variable keyed n with
		// that target's path.
		if (m2 is TargetItem t)
		{
			Dictionary<string, string> d = new Dictionary<string, string>() { [n] = m2?.q.m };
			b.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(d);
		}
	}

	/// <summary>
	/// Walks the tree again on every access, so callers in loops should keep the result.
	/// </summary>
	public virtual TargetItem[] Targets
	{ get { return EnumerateTargets(b1_2).ToArray(); } }

	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings ModeSettings
	{ get { return v.ProjectModeSettings; } }

	/// <summary>
	/// Takes file nodes from the first jd2 child of the root and returns an empty array when there
	/// is none.
	/// </summary>
	public SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode[] SourceItems { get { return b1_2.w.OfType<jd2>().FirstOrDefault()?.a() ?? new SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode[0]; } }

	/// <summary>
	/// Fills debug info for one target. The configuration info and Natvis files come first. For
	/// remote builds, or when LD_LIBRARY_PATH should be set, the artifacts to deploy are collected
	/// from the target and everything it references. Finally the target path, arguments and working
	/// directory are exported as project variables.
	/// </summary>
	protected virtual void ApplyDebugInfo(IDELevelProjectInfoForDebugging c, CMakeBuildConfiguration Config, TargetItem Target)
	{
		ApplyConfigurationInfo(c, Config);

		string bd = Path.GetDirectoryName(bms.SavedFileName);
		c.AllNatvisFiles = v.ProjectModeSettings.ExtraFiles?.Select(e => Path.Combine(bd, e)).ToArray();

		// Natvis files are set before this check, but a missing target still aborts the whole
		// call.
		if (Target == null)
			throw new ProjectConfigurationException("No startup target defined for " + bms.SavedFileName + ". Please select a startup target via VisualKernel Project Properties");

		var ps = n1.GetOrDefault(Target.SettingsKey);

		// td is the default working directory. It starts as ov.k of the target's output path and
		// becomes "$(DeployDir)" when the target is deployed remotely.
		string td = ov.k(Target.q.m);
		if (IsRemoteBuild || v.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
		{
			HashSet<CMakeServerClient.Message.Reply.CodeModel.Target> tt = new HashSet<CMakeServerClient.Message.Reply.CodeModel.Target> { Target.CodeTarget };

			int SerializedCount;
			// Builds the transitive set of referenced targets, repeating until a pass adds
			// nothing. For A → B → C: pass 1 adds B, pass 2 adds C, pass 3 adds nothing and stops.
			// ToArray takes a snapshot because the set cannot change while it is being enumerated.
			do
			{
				SerializedCount = tt.Count;

				foreach (var t in tt.ToArray())
					foreach (var r in (t.ParsedReferences?.References).EnsureNotNull())
						if (r.RelatedTarget != null)
							tt.Add(r.RelatedTarget);
			} while (tt.Count != SerializedCount);

			if (IsRemoteBuild)
			{
				c.FirstDependentArtifactIsPrimaryTarget = true;
				// The deployment directory falls back from the setting to bmu.d2.u and then to
				// "/tmp".
				c.DeploymentDirectory = v.ProjectModeSettings.DeploymentDirectory ?? bmu?.d2?.u ?? "/tmp";
			}

			List<string> ExtraPaths = new List<string>();
			foreach (var at in Targets)
			{
				var s = n1.GetOrDefault(at.SettingsKey);
				// A target is included when it is in the reference closure, or when its settings
				// ask to deploy it even without a reference.
				if (s.Deployment.DeployIfNotSpecificallyReferenced || tt.Contains(at.CodeTarget))
					if (IsRemoteBuild)
					{
						DependentArtifact da = new DependentArtifact()
						{
							BuildHost = bmu.e2,
							DeploymentHost = bmu.v
						};
						// Debug-only targets already sit on the target machine, so they are never
						// deployed, and their build and deployment paths are the same.
						var dbgTarget = at.CodeTarget.AssociatedDebugOnlyTarget;
						if (dbgTarget != null)
						{
							da.DeploymentCondition = DeploymentCondition.Never;
							da.BuildPath = da.DeploymentPath = dbgTarget.Path;
						}
						else
						{
							da.DeploymentCondition = s.Deployment.Mode;
							da.BuildPath = at.q.m;
							// "%(FileName)" in the deployment path pattern is replaced with
							// at.q.o. With no custom path and q.o = "libfoo.so", the result is
							// "$(DeployDir)/libfoo.so".
							da.DeploymentPath = (s.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", at.q.o);
						}

						// The debugged target goes first, which is what
						// FirstDependentArtifactIsPrimaryTarget states. Every other target's
						// deployment path becomes a library search path.
						if (at == Target)
						{
							c.DependentArtifacts.Insert(0, da);
							td = "$(DeployDir)";
						}
						else
						{
							ExtraPaths.Add(da.DeploymentPath);
							c.DependentArtifacts.Add(da);
						}

						// Unless versioned binaries are excluded, every guessed related path is
						// deployed next to the main artifact under the name ov.d gives it.
						if (!s.Deployment.DoNotDeployVersionedBinaries)
						{
							foreach (var p in at.CodeTarget.OtherPathsGuessedFromReferences.EnsureNotNull())
							{
								var o = da.Clone();
								o.BuildPath = p;
								o.DeploymentPath = (s.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", ov.d(p));
								c.DependentArtifacts.Add(o);
							}

							foreach (var o in at.CodeTarget.UnverifiedReferencedLibraries.EnsureNotNull())
							{
								try
								{
									// Unverified libraries are added only when bmu.l1 is false and
									// the file exists locally, and never with automatic
									// deployment. An exception on one library skips just that
									// library.
									if (!bmu.l1 && File.Exists(o))
									{
										var oa = da.Clone();
										oa.DeploymentCondition = DeploymentCondition.Never;
										oa.BuildPath = o;
										oa.DeploymentPath = (s.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", ov.d(o));
										c.DependentArtifacts.Add(oa);
									}
								}
								catch
								{
								}
							}
						}
					}
					else if (at != Target)
						ExtraPaths.Add(at.q.m);
			}

			// For remote builds these are deployment paths. Otherwise they are the build outputs
			// of the other included targets, and the debugged target itself is left out.
			if (v.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
				c.ExtraLibrariesForLDLibraryPath = ExtraPaths.ToArray();
		}

		// A per-target working directory, once set, wins. Otherwise td is written into the
		// target's settings.
		if (ps.Debug.WorkingDirectory.IsNullOrEmpty())
			ps.Debug.WorkingDirectory = td;

		Dictionary<string, string> md = new Dictionary<string, string>()
		{
			[n] = Target.q.m,
			[a1] = ps.Debug.Arguments,
			[w1] = ps.Debug.WorkingDirectory
		};
		c.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(md);
	}

	/// <summary>
	/// Restarts CMake model loading for the active configuration. It tears down the old session,
	/// rebuilds the ProjectContext (fixing the toolchain ID if needed), shows any cached model,
	/// then starts a new CMakeModelSession. Its reply comes back through OnModelReceived. Any
	/// exception thrown here is recorded in f5 and puts the project into the failed state.
	/// </summary>
	public void ReloadProjectModel(bool Clean, bool IsRetry = false, int DebuggerPort = 0)
	{
		try
		{
			var Model = m4;
			// Before a configuration is active there is nothing to load, so this returns without
			// error.
			if (Model == null)
				return;
			// The old session's handler is removed before disposing it, so a late reply from it is
			// never processed here.
			if (s4 != null)
			{
				s4.q -= OnModelReceived;
				s4.Dispose();
				s4 = null;
			}
			f4?.f();
			var Info = new IDELevelProjectInfoForBuilding();
			ApplyConfigurationInfo(Info, Model);

			bmu?.Dispose();

			bmu = new ProjectContext(bms, qx1.t1.d1, null, ProjectContext.anv.d, yt.c, Info);
			var ws = bms.Build as BuildSubsystemSettingsWithToolchain;
			// A toolchain with no ID gets one resolved from the build host. The context is then
			// rebuilt with yt.b so it uses the new ID.
			if (ws?.Toolchain != null && ws.ToolchainID.ID == null)
			{
				ws.ToolchainID = qx1.t.l.b1(bmu.e2, ws.Toolchain, bmu.p);
				base.a1();
				bmu = new ProjectContext(bms, qx1.t1.d1, null, ProjectContext.anv.d, yt.b, Info);
			}

			// When bmu.w is null but an ID is set, qx1.t.l.i1 may return a different ID. A
			// different ID is stored and passed to the ss2 service. The context is rebuilt in both
			// cases.
			if (bmu.w == null && bmu.b1.ID != null)
			{
				var wa = bmu;
				var bd = qx1.t.l.i1(wa.b1, wa.e2, wa.p, null, null);
				if (!bd.Equals(wa.b1))
				{
					ws.ToolchainID = bd;
					base.a1();
					wa.m2<ss2>()?.n(bd);
				}

				bmu = new ProjectContext(bms, qx1.t1.d1, null, ProjectContext.anv.d, yt.b, Info);
			}

			base.e3();
			// y2 is the directory for the cached JSON replies: BinaryDirectory (or f2) after
			// expansion by bmu.r1, under bmu.a2 or the qf2 fallback. It is created before the
			// cache is read.
			var dir = bmu.r1.b_2(v.BinaryDirectory ?? f2);
			y2 = Path.Combine(bmu.a2 ?? ((qf2)bmu).s, dir);

			Directory.CreateDirectory(y2);

			// A cached model that is missing or unreadable leaves the current model as it is.
			CurrentModel = LoadCachedModel(y2) ?? CurrentModel;

			var cp = bmu.t2<u6>(false).i(bmu, true);
			k = cp;

			// Refreshing in state lz2.c shows the cached model while the new session works.
			RefreshState(kw1.b(lz2.c));

			// A clean reload deletes cp.h before the session starts.
			if (Clean)
			{
				f4?.a("Deleting " + cp.h + "...");
				bmu.k4.t2(cp.h);
			}

			var bb = bmu.x2()?.IsCygwin == true;
			// Session arguments: the two directories from cp, the "-D" options from the CMake
			// command line followed by cp.i, the generator (the project's own or the global
			// default), and the debugger port, where 0 is the default.
			var mt = new CMakeModelSession.akg
			{
				a = cp.a,
				d = cp.h,
				e = so2.g(bmu.r1.b_2(v.CMakeCommand.Arguments)).
					Where(e => e.StartsWith("-D")).
					Select(u6.k.e.a).Concat(cp.i).Select(s => s.b(false)).ToArray(),

				c = v.CMakeMakefileType ?? qx1.t1.w.CMake.DefaultCMakeGenerator,
				b = DebuggerPort
			};

			// Paths are made full only for local builds outside Cygwin.
			if (!bmu.l1 && !bb)
			{
				mt.a = Path.GetFullPath(mt.a);
				mt.d = Path.GetFullPath(mt.d);
			}

			// e3 is later read by BuildFile and AddIncludeDirectories.
			e3 = mt.a;

			// The environment is layered: the CMake command's environment, then the toolchain
			// environment merged in, then the records from cp.g, and finally expansion through
			// bmu.r1.
			var envi = v.CMakeCommand.Environment?.Clone() ?? new ModifiedEnvirionment();
			envi = ModifiedEnvirionment.Merge(bmu?.w?.ComputedToolchain?.Environment, envi, true);
			foreach (var e in cp.g.EnsureNotNull())
				envi.Records.Add(new ModifiedEnvirionment.Record(e.d, e.c));

			envi = bmu.r1.t(envi, true);

			iv IoService;

			// Chooses the process backend: f22 when bmu.l1 is true, er for a Cygwin toolchain, and
			// pg1 otherwise.
			if (bmu.l1)
				IoService = new f22(bmu.k4, bmu.r1.b_2(v.CMakeCommand.Command), envi);
			else if (bb)
				IoService = new er(bmu.x2().Location, bmu.r1.b_2(v.CMakeCommand.Command), envi);
			else
				IoService = new pg1(qx1.a3(qx1.k2.b, false), envi);

			// f1 is set when b1 is set or automatic project refresh is turned off.
			s4 = new CMakeModelSession(IoService, mt, bmu.l1) { f1 = b1 || !ProjectItemSettings.AutoRefreshProject };

			((CMakeServerClient)s4).i1 += Line => f4?.a(Line);

			var MessageRegex = RegularExpressionCollection.Instance.BuildMessages.CMakeMessage.Regex;
			// Each session message is parsed with the CMake message regex through kb2.i, and the
			// handler sets args.a to true.
			s4.g2 += (sender, args) => { args.b = kb2.i(MessageRegex, bmu, args.c); args.a = true; };

			((CMakeServerClient)s4).u += OnFileChanged;
			s4.y += OnCMakeServerStopped;
			((CMakeServerClient)s4).b += (sender, args) => qx1.f2(() =>
			{
				// Runs through qx1.f2. Text is shown only when args.d is false and the text is not
				// empty; otherwise the shown status is cleared by passing null.
				if (!args.d && !string.IsNullOrEmpty(args.a))
					qx1.t1.v?.n("CMake: " + args.a, args.c, args.b);
				else
					qx1.t1.v?.n(null, 0, 0);
			}, false);

			((CMakeServerClient)s4).p += (Server, Error, IsFatal) =>
			{
				// Every error is logged to f4. Only fatal errors lead to the version prompt and
				// the retry below.
				f4?.a(Error.Message);
				if (IsFatal)
				{
					// The old-version prompt appears at most once (h4) and only when bmu.l1 is
					// true. It appears when the reported version compares below "3.8" or Server.e2
					// is set.
					if (Server.y1 != null)
						if (p82.c(Server.y1, "3.8", false) < 0 || Server.e2)
							if (!h4)
								if (bmu?.l1 ?? false)
								{
									var Version = Server.y1;
									h4 = true;
									qx1.f2(() =>
									{
										if (sp1.l("Looks like you are using an old CMake build (" + Version + ") that does not support CMake Server Mode. The Advanced CMake Project Subsystem requires requires at least CMake 3.8 (3.10+ is recommended for 2-way synchronization). Show more details?"))
											g62.a(g62.b.i);
									}, false);
								}

					// Runs on a new thread. The first fatal error (not a retry) tries to upload
					// sources and reload once with IsRetry set, which prevents an endless loop.
					// Otherwise, or if that throws, the error is stored in f5 and the failed state
					// is set on the UI thread.
					new Thread(() =>
					{
						try
						{
							if (!IsRetry && UploadSourcesForCMakeServer())
								qx1.f2(() => ReloadProjectModel(false, true, 0), false);
							else
							{
								f5 = Error;
								qx1.f2(SetFailedState, false);
							}
						}
						catch (Exception ex)
						{
							f5 = ex;
							qx1.f2(SetFailedState, false);
						}
					}).Start();
				}
			};

			// The model handler is attached before s4.m2 is called.
			s4.q += OnModelReceived;

			s4.m2();
		}
		catch (Exception cz)
		{
			f5 = cz;
			RefreshState(kw1.b(lz2.e));
		}
	}

	protected virtual void OnModelStateChanged(ProjectContext a, u6.k b, lz2 c) { }

	private void OnCMakeServerStopped(object Sender, EventArgs e)
	{
	}

	/// <summary>
	/// Returns false unless bmu.l1 is true. Otherwise it runs an ev operation for the active
	/// configuration and returns true whatever the result of c_2 is, so the caller always retries
	/// in that case.
	/// </summary>
	private bool UploadSourcesForCMakeServer()
	{
		if (bmu?.l1 != true)
			return false;

		f4?.a("Uploading sources to the build machine to initialize CMake Server...");
		var Info = new IDELevelProjectInfoForBuilding();
		ApplyConfigurationInfo(Info, ActiveConfiguration);
		using (var dop = new ev(bms, qx1.t1.d1, Info, new ProjectContextOutputHandler(this)))
		{
			dop.j.c_2(false, out var Es);
		}

		return true;
	}

	/// <summary>
	/// Only "fileChange" messages that carry a path are logged.
	/// </summary>
	private void OnFileChanged(object sender, lj.k1 b)
	{
		if (b?.a?.path != null)
			if (b?.a?.name == "fileChange")
				f4?.a(b.a.path + " has changed");
	}

	/// <summary>
	/// Only CodeModel.json is required. Missing build-file or cache files are passed as null. A
	/// read or parse error is logged and gives null, so the caller keeps its current model.
	/// </summary>
	private CMakeModelSession.r1 LoadCachedModel(string Dir)
	{
		try
		{
			var Model = Path.Combine(Dir, "CodeModel.json");
			var Files = Path.Combine(Dir, "BuildFiles.json");
			var Cache = Path.Combine(Dir, "Cache.json");

			CMakeServerClient.Message.Reply.CodeModel cm = null;
			CMakeServerClient.Message.Reply.BuildFiles bf = null;
			CMakeServerClient.Message.Reply.Cache c = null;
			if (File.Exists(Model))
				cm = r41.b(typeof(CMakeServerClient.Message.Reply.CodeModel), g33.c(File.ReadAllText(Model))) as CMakeServerClient.Message.Reply.CodeModel;
			if (File.Exists(Files))
				bf = r41.b(typeof(CMakeServerClient.Message.Reply.BuildFiles), g33.c(File.ReadAllText(Files))) as CMakeServerClient.Message.Reply.BuildFiles;
			if (File.Exists(Cache))
				c = r41.b(typeof(CMakeServerClient.Message.Reply.Cache), g33.c(File.ReadAllText(Cache))) as CMakeServerClient.Message.Reply.Cache;

			if (cm != null)
				return new CMakeModelSession.r1(cm, bf, c);
		}
		catch (Exception cz)
		{
			l62.l1.m(cz, "Failed to load cached code model");
		}

		return null;
	}

	private void SetFailedState()
	{
		RefreshState(kw1.b(lz2.e));
	}

	/// <summary>
	/// Disposes the session, does not start a new one, and puts the project into the failed state.
	/// </summary>
	public void ResetModel()
	{
		if (s4 != null)
		{
			s4.Dispose();
			s4 = null;
		}
		RefreshState(kw1.b(lz2.e));
	}

	/// <summary>
	/// Uses the main target m2, so ApplyDebugInfo throws ProjectConfigurationException when no
	/// startup target is set.
	/// </summary>
	public sealed override IDELevelProjectInfoForDebugging CreateDebugInfo()
	{
		IDELevelProjectInfoForDebugging Info = new IDELevelProjectInfoForDebugging();
		ApplyDebugInfo(Info, ActiveConfiguration, m2);
		return Info;
	}

	/// <summary>
	/// When d_8 is set, base.a1 runs before the debug info is built. Then the user is offered fixes
	/// when the debug settings do not point at the selected target or do not inherit the per-target
	/// working directory and arguments. StartInVisualGDB runs the session on a worker thread;
	/// otherwise the launch goes through qx1.t1.v.z2.
	/// </summary>
	internal void StartDebugging(ConfigurationBase Config, bool StartInVisualGDB, bool LaunchFlag, TargetItem Target)
	{
		var Info = new IDELevelProjectInfoForDebugging();
		if (d_8)
		{
			base.a1();
			d_8 = false;
		}

		ApplyDebugTarget(Target, Config as CMakeBuildConfiguration, Info);

		if (bms.Debug is DirectDebugSubsystemSettingsBase DebugSettings)
		{
			var MainExe = DebugSettings.LaunchGDBSettings as GDBLaunchParametersWithMainEXE;
			// "$(TargetPath)", "$(SelectedCMakeTarget)" and Python launch settings are left alone.
			// Any other explicit program prompts the user.
			if (MainExe != null && MainExe.DebuggedProgram != null && MainExe.DebuggedProgram != "$(TargetPath)" && MainExe.DebuggedProgram != "$(SelectedCMakeTarget)" && !(MainExe is GDBLaunchParametersPython) && sp1.s("The project debug settings are not configured to debug the startup or selected target. Do you want to fix the debug settings?"))
			{
				MainExe.DebuggedProgram = "$(TargetPath)";
				base.a1();
			}

			if (DebugSettings.LaunchGDBSettings is GDBLaunchParametersNewInstance NewInstance)
				if (NewInstance.WorkingDirectory != "$(SelectedCMakeTargetLaunchDir)" || NewInstance.ProgramArguments != "$(SelectedCMakeTargetArgs)")
					if (sp1.s("The project debug settings are not configured to inherit the per-target working directory/program arguments specified via VS Properties. Do you want to fix the debug settings?"))
					{
						NewInstance.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
						NewInstance.ProgramArguments = "$(SelectedCMakeTargetArgs)";
						z1();
						base.a1();
					}
		}

		var Options = new GDBSessionLaunchOptions() { MainSettingsFile = new ProjectSettingsFileInfo(bms.SavedFileName), ProjectInfo = Info };

		if (StartInVisualGDB)
		{
			new Thread(() => RunDebugSession(Options)).Start();
			return;
		}

		qx1.t1.v.z2(Options, LaunchFlag);
	}

	/// <summary>
	/// Errors are handled on the UI thread through qx1.f2. Every error reaches sp1.w, and a
	/// cancellation does not open the failure window.
	/// </summary>
	private void RunDebugSession(GDBSessionLaunchOptions Options)
	{
		zb1 Session = null;
		try
		{
			using (Session = new zb1(bms, qx1.t1.d1, Options, null, true))
			{
				var Results = new xs1();
				Session.y.n = Results;
				Session.s(Results);
			}
		}
		catch (Exception ex)
		{
			qx1.f2(() =>
			{
				sp1.w(ex);
				if (!(ex is OperationCanceledException))
					qx1.d2(new DebuggingFailedWindow(ex, Session?.y));
			}, false);
		}
	}

	/// <summary>
	/// Uses the given target, then the main target. Python launches fall back to the first target
	/// in the tree, where First throws if the tree has none. Anything else without a target throws
	/// ProjectConfigurationException.
	/// </summary>
	protected virtual void ApplyDebugTarget(TargetItem Target, CMakeBuildConfiguration Config, IDELevelProjectInfoForDebugging Info)
	{
		var dd = Target ?? m2;
		if (dd == null)
			if ((bms.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings is GDBLaunchParametersPython)
				dd = EnumerateTargets(b1_2).First();
		if (dd == null)
			throw new ProjectConfigurationException("No startup target defined for CMake project. Please define a startup target by right-clicking on it.");
		ApplyDebugInfo(Info, Config, dd);
	}

	public void OnConfigurationSelected(ConfigurationBase Config)
	{
	}

	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ProjectItemSettings { get; private set; }

	public pt1 ProjectStorage { get; protected set; }

	public override ChildItemNode BuildFile
	{ get { return g(e3); } }

	/// <summary>
	/// The setter sorts the model before storing it. It creates a CodeModelSourceProvider only when
	/// the model has a code model, and otherwise passes null to bmv.z.
	/// </summary>
	internal CMakeModelSession.r1 CurrentModel
	{
		get { return a3; }
		set
		{
			SortModel(value?.a);
			a3 = value;
			ff Provider = null;
			if (value?.a != null)
				Provider = new CodeModelSourceProvider(this, value.a, bmu);
			bmv.z(Provider);
		}
	}

	/// <summary>
	/// Sorts projects and their targets by name, with null names treated as "". The model's arrays
	/// are replaced, and nothing happens unless SortTargetsByName is set.
	/// </summary>
	private void SortModel(CMakeServerClient.Message.Reply.CodeModel a)
	{
		if (a?.configurations == null)
			return;

		foreach (var c in a.configurations)
			if (c.projects != null && ProjectItemSettings.SortTargetsByName)
			{
				c.projects = c.projects.OrderBy(p => p.name ?? "").ToArray();
				foreach (var p in c.projects)
					if (p.targets != null)
						p.targets = p.targets.OrderBy(t => t.name ?? "").ToArray();
			}
	}

	/// <summary>
	/// Builds a synthetic EXECUTABLE target from a user-selected path. Empty paths give null. An
	/// empty directory from ov.k becomes "/". AssociatedDebugOnlyTarget lets RefreshState strip
	/// these targets and ApplyDebugInfo skip deploying them.
	/// </summary>
	private CMakeServerClient.Message.Reply.CodeModel.Target CreateDebugOnlyTarget(DebugOnlyTarget target)
	{
		if (string.IsNullOrEmpty(target?.Path))
			return null;
		string dir = ov.k(target.Path).ReplaceIfNullOrEmpty("/");

		return new CMakeServerClient.Message.Reply.CodeModel.Target
		{
			buildDirectory = dir,
			sourceDirectory = dir,
			type = "EXECUTABLE",
			name = ov.d(target.Path),
			fullName = ov.d(target.Path),
			artifacts = new string[] { target.Path },
			AssociatedDebugOnlyTarget = target,
			MatchingArtifactFullPath = target.Path
		};
	}

	public ej GetBuildServer(bool a = true)
	{ return qx1.t1.v?.c3(f8.b, a); }

	public override string ActiveConfigurationName => m4?.k;

	/// <summary>
	/// False when there is no project context yet.
	/// </summary>
	public bool IsRemoteBuild
	{ get { return bmu?.a4 == true; } }

	public RemoteHostSettings RemoteHost => bmu.e2;

	/// <summary>
	/// Null until a model with a cache exists. Entries with a null key are dropped, b takes the key
	/// and a takes the value.
	/// </summary>
	public ec[] CacheVariables
	{
		get
		{
			var Target = CurrentModel?.b;
			var Cache = Target?.cache;
			if (Cache == null)
				return null;
			return Cache.Select(c => new ec { b = c.key, a = c.value }).Where(e => e.b != null).ToArray();
		}
	}

	public override SccInformation SourceControl
	{
		get
		{
			return ModeSettings.SourceControl;
		}
		set
		{
			ModeSettings.SourceControl = value;
			z1();
		}
	}

	public Type EditorType { get { return null; } }

	yk<CMakeServerClient.Message.Reply.CodeModel.Target> q43<CMakeServerClient.Message.Reply.CodeModel.Target>.h1 { get { return t1; } }

	public v52 PathKind
	{ get { return v52.a; } }
	public u01 SourceTreeOptions
	{ get { return new u01 { a = ProjectItemSettings.SortSourcesByName, c = ProjectItemSettings.FoldSingleItemPathLevels }; } }

	public override rp2 CreatePropertyContext()
	{ return new rp2(b1, null, CreatePropertyEditingInfo(), false, null, yt.c); }

	/// <summary>
	/// Returns the folder for a target, or for a sub-path a when one is given. With bb set and no
	/// sub-path, it looks for a common source folder. A single distinct folder is used as is. With
	/// several, the shortest is used when every other starts with it, for example "src" and
	/// "src/sub" give "src". Otherwise, or on any error, it falls back to the source directory.
	/// </summary>
	public virtual string GetSourceFolderPath(CMakeServerClient.Message.Reply.CodeModel.Target c, string a, bool bb)
	{
		if (!a.IsNullOrEmpty())
			return c.sourceDirectory + "/" + a;
		if (!bb)
			return c.sourceDirectory;

		try
		{
			var Files = c.AllSources.Select(s => ov.k(ov.f(c.sourceDirectory, s, true))).Distinct().ToArray();
			if (Files.Length == 1)
				return ov.j(c.sourceDirectory, Files[0]);
			else if (Files.Length > 1)
			{
				var SortedPath = Files.OrderBy(s => s.Length).ToArray();
				if (SortedPath.Skip(1).FirstOrDefault(s => !s.StartsWith(SortedPath[0])) == null)
					return ov.j(c.sourceDirectory, SortedPath[0]);
			}
		}
		catch
		{
		}
		return c.sourceDirectory;
	}

	/// <summary>
	/// For CMake targets this returns true in every case, and a may be null when no folder exists
	/// and CreateMissingFolders is false. With CreateMissingFolders, a settings entry keyed by the
	/// target name is added to n1 if needed.
	/// </summary>
	public override bool TryGetVirtualFolder(jn1 c, out VirtualSourceFolder a, bool CreateMissingFolders = false)
	{
		if (c is CMakeServerClient.Message.Reply.CodeModel.Target t7)
		{
			if (n1.TryGetValue(TargetItem.TargetName(t7), out var csps))
			{
				a = csps.RootVirtualSourceFolder;
				if (a == null && CreateMissingFolders)
					a = csps.RootVirtualSourceFolder = new VirtualSourceFolder();
			}
			else
			{
				if (CreateMissingFolders)
				{
					n1[TargetItem.TargetName(t7)] = new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings
					{
						RootVirtualSourceFolder = (a = new VirtualSourceFolder()),
						TargetID = TargetItem.TargetName(t7)
					};
				}
				else
					a = null;
			}

			return true;
		}
		return base.TryGetVirtualFolder(c, out a, CreateMissingFolders);
	}

	public override string GetNodeName(object Node)
	{
		if (Node is SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode o6)
			return o6.d;
		return base.GetNodeName(Node);
	}

	/// <summary>
	/// Runs on a worker thread. finally posts OnHeadersDiscovered through qx1.q2, so the tree is
	/// refreshed even when discovery throws.
	/// </summary>
	private void DiscoverHeadersInBackground()
	{
		try
		{
			if (CurrentModel?.a is CMakeServerClient.Message.Reply.CodeModel Model)
				DiscoverHeaders(Model);
		}
		catch (Exception cz)
		{
			l62.l1.m(cz, "failed to discover headers for targets");
		}
		finally
		{
			qx1.q2(OnHeadersDiscovered);
		}
	}

	private void OnHeadersDiscovered()
	{
		ReloadProject(false);
	}

	private bool IsMainTarget(TargetItem a)
	{ return TargetItem.NameOf(a.CodeTarget) == v.MainCMakeTarget; }

	/// <summary>
	/// Installed as the build's ReconfigureProjectCallback. It refuses in the failed state and
	/// otherwise returns true even when there is no session.
	/// </summary>
	private bool TryReconfigure(ProjectContext bmu2)
	{
		if (this.v_2.d == lz2.e)
			return false;
		s4?.i1(bmu2);
		return true;
	}

	/// <summary>
	/// Skipping the build needs all of these: the setting is on, a session exists, the state is
	/// lz2.b, p.b(300) holds, p.q1 holds, and, when bmu.l1 is true, Context.q.c() is true.
	/// </summary>
	public bool IsUpToDate(bool a, ConfigurationBase CurrentConfig)
	{
		if (!v.ProjectModeSettings.ProjectItemSettings.UseCMakeUpToDateCheck)
			return false;
		var p = s4;
		if (p == null || v_2.d != lz2.b)
			return false;
		if (!p.b(300))
			return false;
		if (!p.q1)
			return false;
		var Context = bmu;
		if (Context?.l1 == true)
			if (!(Context.q?.c() == true))
				return false;
		return true;
	}

	/// <summary>
	/// Builds the info for one build request. Ninja builds keep their own build directory, and a
	/// per-target build is named by fullName unless the whole subdirectory is built.
	/// AlternateNameForBuilding overrides that name. The install flag is applied even when no
	/// target is given.
	/// </summary>
	protected override IDELevelProjectInfoForBuilding CreateBuildInfo(ConfigurationBase Config0, BuildEventArgs Request)
	{
		if (!(Config0 is CMakeBuildConfiguration Config))
			throw new Exception("Invalid CMake configuration object");

		IDELevelProjectInfoForBuilding Info = new IDELevelProjectInfoForBuilding();
		ApplyConfigurationInfo(Info, Config);
		Info.CMakeInfo.ReconfigureProjectCallback = TryReconfigure;

		if (Request is BuildRequestArgs bs)
		{
			if (bs.c != null)
			{
				var MF = v.CMakeMakefileType == "Ninja";
				if (!MF)
					Info.CMakeInfo.BuildDirectoryOverride = bs.c.buildDirectory;

				if (!ProjectItemSettings.BuildAllTargetsInSubdir)
					Info.CMakeInfo.SpecificTargetName = bs.c.fullName;

				if (n1.TryGetValue(TargetItem.TargetName(bs.c), out var ct) && !string.IsNullOrEmpty(ct.AlternateNameForBuilding))
					Info.CMakeInfo.SpecificTargetName = ct.AlternateNameForBuilding;
				Info.CMakeInfo.DisconnectRawTerminal = bs.b;
			}
			Info.CMakeInfo.Install = bs.a;
		}

		return Info;
	}

	/// <summary>
	/// When the model is in the failed state, a reload is queued on the UI thread.
	/// </summary>
	protected override void OnBuildStarting()
	{
		s4?.u();
		if (v_2.d == lz2.e)
			qx1.f2(ReloadAfterFailure, false);
	}

	/// <summary>
	/// Always ends with OperationCanceledException, whatever the user answers, so it aborts the
	/// calling command.
	/// </summary>
	public static void ShowCMakeVersionWarning()
	{
		if (sp1.l("Your CMake version does not report source locations for target-related statements. Many editing and navigation functions will not work. Do you want to see instructions on fixing this?"))
			g62.a(g62.b.i);
		throw new OperationCanceledException();
	}

	/// <summary>
	/// Moves the r_2 mark from the old main target to the new one and stores the new target's name
	/// in v.MainCMakeTarget.
	/// </summary>
	public void SetMainTarget(TargetItem Target)
	{
		if (m2 != null)
			m2.r_2 = false;
		m2 = Target;
		v.MainCMakeTarget = TargetItem.NameOf(Target?.CodeTarget);
		Target.r_2 = true;
		z1();
	}

	private void ReloadAfterFailure()
	{
		ReloadProjectModel(false);
	}

	/// <summary>
	/// The deployment page is added only for remote builds.
	/// </summary>
	public el2[] GetPropertyPages()
	{
		var Result = new el2[] { new el2 { b = new SolutionExplorerPropertyWrapper(this), a = k4.b.c } };

		if (IsRemoteBuild)
			Result = Result.AppendSlow(new el2 { b = new DeploymentSettingsWrapper(this), a = k4.b.e }).ToArray();
		return Result;
	}

	private partial class SolutionExplorerPropertyWrapper : ws1
	{
		/// <summary>
		/// Every property in this wrapper reads and writes _Settings directly. Changes take effect
		/// only when EndCommit finds them different from the project's settings.
		/// </summary>
		[Category("Sorting/Grouping"), cd1("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
		public bool GroupSourcesByTypes
		{
			get { return _Settings.GroupSourcesByTypes; }
			set { _Settings.GroupSourcesByTypes = value; }
		}

		[Category("Sorting/Grouping"), cd1("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
		public bool GroupSourcesByPaths
		{
			get { return _Settings.GroupSourcesByPaths; }
			set { _Settings.GroupSourcesByPaths = value; }
		}

		[Category("Sorting/Grouping"), cd1("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
		public bool GroupTargetsByPaths
		{
			get { return _Settings.GroupTargetsByPaths; }
			set { _Settings.GroupTargetsByPaths = value; }
		}

		[Category("Sorting/Grouping"), cd1("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		public bool SortTargetsByNames
		{
			get { return _Settings.SortTargetsByName; }
			set { _Settings.SortTargetsByName = value; }
		}

		[Category("Sorting/Grouping"), cd1("Sort Sources By Name", "If enabled, sources will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		public bool SortSourcesByNames
		{
			get { return _Settings.SortSourcesByName; }
			set { _Settings.SortSourcesByName = value; }
		}

		[Category("Sorting/Grouping"), cd1("Combine Trivial Folder Nodes", "If enabled, nested folder nodes with only 1 child will be automatically combined (e.g. 2x '..' into '../..').")]
		public bool FoldSingleItemPathLevels
		{
			get { return _Settings.FoldSingleItemPathLevels; }
			set { _Settings.FoldSingleItemPathLevels = value; }
		}

		[Category("Up-to-date Checks"), cd1("Reload Project Automatically", "Automatically reload the project if CMake reports it as outdated.")]
		public bool AutoRefreshProject
		{
			get { return _Settings.AutoRefreshProject; }
			set { _Settings.AutoRefreshProject = value; }
		}

		[Category("Up-to-date Checks"), cd1("Rely on CMake up-to-date Check", "If this option is enabled, VisualKernel will query CMake whether the project is up-to-date and will skip the build if it is.")]
		public bool UseCMakeUpToDateCheck
		{
			get { return _Settings.UseCMakeUpToDateCheck; }
			set { _Settings.UseCMakeUpToDateCheck = value; }
		}

		[Category("Usability"), cd1("Hide Redundant Targets", "This option allows hiding CMake targets that are reported multiple types within different projects (this normally happens when one CMake-level project references another one)")]
		public CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetMode
		{
			get { return _Settings.RedundantTargetMode; }
			set { _Settings.RedundantTargetMode = value; }
		}

		[Category("Usability"), cd1("Build all Targets in a Target's subdirectory", "If enabled, selecting 'Build Target' on a target in Solution Explorer will build all targets in that directory.")]
		public bool BuildAllTargetsInSubdir
		{
			get { return _Settings.BuildAllTargetsInSubdir; }
			set { _Settings.BuildAllTargetsInSubdir = value; }
		}

		public SolutionExplorerPropertyWrapper(CMakeProject project)
		{
			_Project = project;
			_Settings = _Project.ProjectItemSettings;
		}

		public void BeginCommit()
		{ }

		/// <summary>
		/// When the settings differ, they are stored on the project, the tree is rebuilt and z1 is
		/// called.
		/// </summary>
		public void EndCommit()
		{
			if (!_Settings.Equals(_Project.ProjectItemSettings))
			{
				_Project.ProjectItemSettings = _Settings;
				_Project.ReloadProject(false);
				_Project.z1();
			}
		}
	}

	private partial class DeploymentSettingsWrapper : ws1
	{
		/// <summary>
		/// Takes a snapshot of the two deployment settings. EndCommit writes them back and calls z1
		/// only when one of them changed.
		/// </summary>
		public DeploymentSettingsWrapper(CMakeProject project)
		{
			_Project = project;
			DeploymentDirectory = _Project.v.ProjectModeSettings.DeploymentDirectory;
			SetLDLibraryPathFromDependentArtifacts = _Project.v.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts;
		}

		public void BeginCommit()
		{ }

		public void EndCommit()
		{
			if (_Project.v.ProjectModeSettings.DeploymentDirectory != DeploymentDirectory ||
				_Project.v.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts != SetLDLibraryPathFromDependentArtifacts)
			{
				_Project.v.ProjectModeSettings.DeploymentDirectory = DeploymentDirectory;
				_Project.v.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
				_Project.z1();
			}
		}
	}

	private partial class StartupTargetProvider : ha
	{
		public StartupTargetProvider(CMakeProject a)
		{ this.a = a; }

		/// <summary>
		/// Only executable targets are offered as startup targets.
		/// </summary>
		public object[] f_2
		{ get { return a.Targets.Where(c => c.IsExecutable).ToArray(); } }

		public object b_2
		{
			get { return a.m2; }
			set
			{
				// Any value that is not a TargetItem is rejected with an exception.
				if (value is TargetItem w)
					a.SetMainTarget(w);
				else
					throw new Exception("Invalid property value");
			}
		}

		public bool g_2 { get { return false; } }

		public bool h_2(object a)
		{ return false; }
	}

	private partial class ProjectContextOutputHandler : lq2
	{
		public ProjectContextOutputHandler(CMakeProject a)
		{ this.a = a; }

		/// <summary>
		/// Forwards every output line to f4. r is always false, and there is no abort event.
		/// </summary>
		public void HandleProjectContextOutputLine(string s, out bool r)
		{
			a.f4?.a(s);
			r = false;
		}

		public EventWaitHandle TryGetAbortEvent()
		{ return null; }
	}

	private abstract partial class HeaderDiscoveryBase
	{
		/// <summary>
		/// Holds the shared discovery state: a collects found files, c resolves paths, d lists the
		/// folders to scan and b asks for a recursive scan.
		/// </summary>
		protected HeaderDiscoveryBase(PathResolver Include, string[] Folders, bool Recursive)
		{
			this.a = new List<SourceFile>();
			this.c = Include;
			this.d = Folders;
			this.b = Recursive;
		}
	}

	private partial class ExtensionHeaderDiscovery : HeaderDiscoveryBase
	{
		/// <summary>
		/// Extensions are compared without regard to case through ov.l.
		/// </summary>
		public ExtensionHeaderDiscovery(PathResolver Include, string[] Folders, bool Recursive, string[] HeaderExtensions) : base(Include, Folders, Recursive)
		{ a = HeaderExtensions.ToHashSet(StringComparer.InvariantCultureIgnoreCase); }

		public override bool e(string s)
		{ return a.Contains(ov.l(s)); }
	}

	private partial class RegexHeaderDiscovery : HeaderDiscoveryBase
	{
		/// <summary>
		/// In this class d holds the patterns. An empty list accepts every file, and otherwise any
		/// pattern matching the file name from ov.d accepts it.
		/// </summary>
		public override bool e(string s)
		{
			if (d.Count == 0)
				return true;

			string fn = ov.d(s);
			foreach (var r in d)
				if (r.IsMatch(fn))
					return true;

			return false;
		}

		public gi1 b()
		{ return new gi1 { a = base.a.ToArray(), c = this.a, b = c }; }
	}

	protected class ProjectConfigurationException : Exception
	{
		public ProjectConfigurationException(string Message) : base(Message)
		{ }
	}

	/// <summary>
	/// Finds headers for each target in the model. Per-target settings can override the discovery
	/// mode and folders and add resource directories. Folders are scanned on the local disk when
	/// bmt is null and through bmt otherwise. An error on one target is logged and the next target
	/// is still processed.
	/// </summary>
	private void DiscoverHeaders(CMakeServerClient.Message.Reply.CodeModel a)
	{
		if (a is null)
			return;
		using (l62.l1.l("Locating headers for CMake targets...", -1))
			foreach (var t in a.AllTargets)
				try
				{
					List<HeaderDiscoveryBase> sz = new List<HeaderDiscoveryBase>();
					ExtensionHeaderDiscovery HeaderDiscovery = null;

					PathResolver i = new PathResolver(t.sourceDirectory, v52.c);
					var df = ModeSettings.DefaultHeaderDiscoveryMode;
					string[] Dirs = null;
					if (n1.TryGetValue(TargetItem.TargetName(t), out var s))
					{
						Dirs = s.AlternateHeaderDirectories;
						if (s.HeaderDiscoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.Default)
							df = s.HeaderDiscoveryMode;

						foreach (ResourceDirectoryReference r in s.ResourceDirectories.EnsureNotNull())
							sz.Add(new RegexHeaderDiscovery(i, r, t));
					}

					// The None and Default modes skip extension discovery.
					// HeaderDirectoryAndSubdirectories makes the scan recursive. Without
					// configured extensions the list is v3 split on ';'.
					if (df != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && df != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.Default)
					{
						// With no alternate folders the scan starts at i.e. Otherwise each
						// configured folder is resolved through i.g.
						if (Dirs == null || Dirs.Length == 0)
							Dirs = new string[] { i.e };
						else
							Dirs = Dirs.Select(d => i.g(d)).ToArray();
						sz.Add(HeaderDiscovery = new ExtensionHeaderDiscovery(i, Dirs, df == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.HeaderDirectoryAndSubdirectories, ModeSettings.HeaderExtensions ?? v3.Split(';')));
					}

					foreach (var va in sz)
						foreach (var u in va.d)
						{
							if (bmt == null)
							{
								// Each folder is mapped to a local path first, and folders that do
								// not exist locally are skipped.
								var r = bmu.h.GDBSourcePathToLocalSourcePath(u, bmu.r1, bmu.l1, false);
								if (r != null && Directory.Exists(r))
									foreach (var q in Directory.GetFiles(r, "*", va.b ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
										if (va.e(q))
										{
											// The file's path relative to the local folder is
											// rebuilt under the original folder u before being
											// resolved, so results keep the target's own path
											// form.
											var w = fd1.h(r, q, false);
											va.a.Add(va.c.b(ov.j(u, w)));
										}
							}
							else
							{
								SourceFile[] Found;
								// A recursive scan asks bmt.c for the whole tree. A flat scan
								// lists the single folder bmt.u1 + "/" + u through bmt.t and
								// filters its entries.
								if (va.b)
									Found = bmt.c(u).Where(p => va.e(p)).Select(p => va.c.b(p)).ToArray();
								else
									Found = bmt.t(new string[] { bmt.u1 + "/" + u })[0].b.EnsureNotNull().Where(f => va.e(f.d)).Select(f => va.c.b(ov.j(u, f.d))).ToArray();
								va.a.AddRange(Found);
							}
						}

					// Earlier discovered headers are replaced only when this pass found some.
					// Resource directories are replaced on every pass.
					if (((HeaderDiscoveryBase)HeaderDiscovery)?.a?.Count > 0)
						t.DiscoveredHeaders = ((HeaderDiscoveryBase)HeaderDiscovery).a.ToArray();
					t.ResourceDirectories = sz.OfType<RegexHeaderDiscovery>().Select(o => o.b()).ToArray();
				}
				catch (Exception cz)
				{
					l62.l1.m(cz, "failed to discover headers for " + t.name);
				}
	}

	/// <summary>
	/// Header discovery runs on the thread that delivered the model, before switching to the UI
	/// thread. There, a reply from a session other than the current s4 is ignored. The replies are
	/// saved, the state becomes lz2.b, and the model is installed and shown.
	/// </summary>
	private void OnModelReceived(object b, CMakeModelSession.r1 m)
	{
		try
		{
			DiscoverHeaders(m?.a);
		}
		catch (Exception cz)
		{
			l62.l1.m(cz, "failed to discover headers for targets");
		}

		qx1.f2(() =>
		{
			try
			{
				if (b != s4)
					return;

				try
				{
					// A missing reply deletes its file, so an old cache cannot outlive a newer
					// model. Save errors are logged and do not stop the model from being
					// installed.
					SaveModelFile("CodeModel.json", m.a?.OriginalText, true);
					SaveModelFile("BuildFiles.json", m.c?.OriginalText);
					SaveModelFile("Cache.json", m.b?.OriginalText);
				}
				catch (Exception cz)
				{
					l62.l1.m(cz, "Failed to store CMake code model");
				}

				v_2 = new kw1(lz2.b, true);
				CurrentModel = m;
				t1.p();
				RefreshState();
			}
			catch (Exception cz)
			{
				f5 = cz;
				RefreshState(kw1.b(lz2.e));
			}
		}, false);
	}

	/// <summary>
	/// A null Text deletes the file in y2 if it exists. Otherwise the file is written.
	/// </summary>
	private void SaveModelFile(string FileName, string Text, bool Verbose = false)
	{
		var r = Path.Combine(y2, FileName);
		if (Text == null)
		{
			if (Verbose)
				f4?.a("Deleting " + r + "...");
			if (File.Exists(r))
				File.Delete(r);
		}
		else
		{
			if (Verbose)
				f4?.a("Saving " + r + "...");
			File.WriteAllText(r, Text);
		}
	}

	/// <summary>
	/// The session is disposed first, then bmt, the project context and f4.
	/// </summary>
	public void Dispose()
	{
		f4?.a("Shutting down CMake project for " + bms.SavedFileName + "...");
		s4?.Dispose();
		bmt?.Dispose();
		bmu?.Dispose();
		f4?.Dispose();
	}

	public bool IsReadOnly()
	{ return false; }

	public void OnMessage(string b)
	{ }

	/// <summary>
	/// Copies the in-memory item settings and per-target settings back into v before calling r2.
	/// </summary>
	void z5.c_2(string m, bool a)
	{
		v.ProjectModeSettings.ProjectItemSettings = ProjectItemSettings;
		v.ProjectModeSettings.TargetSpecificSettings = n1.Values.ToArray();
		r2(m, a);
	}

	public bool IsCMakeConfiguration(ConfigurationBase C0)
	{
		return C0 is CMakeBuildConfiguration;
	}

	public CMakeBuildConfiguration ActiveConfiguration { get { return m4; } }

	/// <summary>
	/// Passes no target, so ApplyDebugTarget falls back to the main target.
	/// </summary>
	public void SetConfiguration(ConfigurationBase d, bool StartInVisualGDB)
	{
		StartDebugging(d, StartInVisualGDB, false, null);
	}

	private partial class CodeModelSourceProvider : ff
	{
		/// <summary>
		/// When Context.l1 is true, tries to look up the build host name through ba2. Any error is
		/// ignored and c stays unset.
		/// </summary>
		public CodeModelSourceProvider(CMakeProject Owner, CMakeServerClient.Message.Reply.CodeModel Model, ProjectContext Context)
		{
			this.d = Owner;
			this.a = Model;
			this.b = Context;

			if (Context?.l1 == true)
				try
				{
					if (RemoteHostSettings.ExtractHostName(Context.e2, out var n))
						this.c = new ba2().c(n, true);
				}
				catch { }
		}

		/// <summary>
		/// Adds every source of every target with file groups. A file's flag is true only when m
		/// has a true entry for the ov.l form of its path. The changes from e are then applied on
		/// top.
		/// </summary>
		public void b_2(SourceFileCollection a, Dictionary<string, bool> m)
		{
			foreach (var t in (this.a?.AllTargets).EnsureNotNull())
			{
				if (t.fileGroups != null)
				{
					foreach (var f in t.fileGroups)
						if (f.sources != null)
							foreach (var s in f.sources)
							{
								try
								{
									var sp = d.g(t.sourceDirectory + "/" + s).g;
									a[sp] = m.TryGetValue(ov.l(sp), out var tt) & tt;
								}
								catch { }
							}
					e(a, t, m);
				}
			}
		}

		public void g(SourceFileCollection a, Dictionary<string, bool> m)
		{
			// Does nothing while d.t1.j is set.
			if (!d.t1.j)
				foreach (var t in (this.a?.AllTargets).EnsureNotNull())
					e(a, t, m);
		}

		/// <summary>
		/// Applies changes recorded in t1 for one target. Added sources are inserted. Moved entries
		/// remove the old path and add the new one, and a null new path means a plain removal.
		/// Without a dictionary, every inserted path is marked true.
		/// </summary>
		private void e(SourceFileCollection a, CMakeServerClient.Message.Reply.CodeModel.Target Target, Dictionary<string, bool> bModifi)
		{
			var Info = d.t1.x1(Target);
			if (Info == null)
				return;

			foreach (var s in Info.b)
			{
				string Path = d.g(Target.sourceDirectory + "/" + s).g;
				a[Path] = bModifi != null ? bModifi.GetOrDefault(ov.l(Path)) : true;
			}
			foreach (var t in Info.h)
			{
				a.Remove(d.g(Target.sourceDirectory + "/" + t.Key).g);
				if (t.Value.a != null)
				{
					string NewPath = d.g(Target.sourceDirectory + "/" + t.Value.a).g;
					a[NewPath] = bModifi != null ? bModifi.GetOrDefault(ov.l(NewPath)) : true;
				}
			}
		}

		public bool c_2(string a)
		{
			return this.b?.j3(a, c) == true;
		}

		/// <summary>
		/// Builds one compiler setup per file group from its defines, include paths, sysroot and
		/// flags. Every group whose language is not "C" has b set. Each source path is mapped to
		/// its group's setup, with case ignored, so a file listed in two groups keeps the later
		/// one. When a is given, change tracking via g is queued through qx1.w1.
		/// </summary>
		public c22 a_2(CFLAGSFilters cf, SourceFileCollection a, Dictionary<string, bool> bModifi, IntelliSenseSetupProgressObject iso, JalsaVioProfile cp)
		{
			var types = new List<ut2>();
			var results = new Dictionary<string, ut2>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var t in (this.a?.AllTargets).EnsureNotNull())
			{
				if (t.fileGroups != null)
					foreach (var fg in t.fileGroups)
						if (fg.sources != null)
						{
							var ts = new ut2(cf) { b = (fg.language != "C") };
							types.Add(ts);

							foreach (var d1 in fg.defines.EnsureNotNull())
								((zj2)ts).d.Add(PreprocessorMacro.FromAEqualsBForm(d1, true));

							foreach (var e in fg.includePath.EnsureNotNull())
								ts.j.Add(new zj2.a { c = ov.b(e.path), cgd = e.isSystem ? zj2.i.d : zj2.i.b });

							if (!t.sysroot.IsNullOrEmpty())
								((zj2)ts).e.Add("--sysroot=" + t.sysroot);

							ts.k(so2.g(fg.compileFlags), false);

							foreach (var s in fg.sources)
							{
								try
								{
									var sp = d.g(t.sourceDirectory + "/" + s).g;
									results[sp] = ts;
									var bm = false;
									if (a != null)
										a[sp] = (bModifi?.TryGetValue(ov.l(sp), out bm) == true) & bm;
								}
								catch { }
							}
						}
			}
			if (a != null)
				qx1.w1(() => g(a, bModifi));

			return new c22
			{
				f = results,
				e = types,
				c = d.v_2.a ? ExistingFileReattachingMode.b : ExistingFileReattachingMode.d
			};
		}
	}

	public partial class SettingsFileList : BuildTarget
	{
		/// <summary>
		/// A null file list becomes an empty one. Paths are resolved against BaseDir.
		/// </summary>
		public SettingsFileList(string BaseDir, IEnumerable<string> Files)
		{
			a = new PathResolver(BaseDir, v52.b);
			d = Files?.ToList() ?? new List<string>();
		}

		public string UniqueID
		{ get { return "<settings file list>"; } }

		public List<SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode> c(SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target> Owner)
		{
			return d.EnsureNotNull().Select(f => new SourceNodeBase<CMakeProject, vi2.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode(a.b(f), Owner) { g = 15 }).ToList();
		}
	}
}
