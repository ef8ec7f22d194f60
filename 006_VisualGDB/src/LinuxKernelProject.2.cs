/*
 * Runs a Linux kernel project: it loads the project settings, runs a configuration process and
 * turns that process's progress into the tree's root node and IntelliSense data. Reconfigure is
 * the entry point. It drops the ayz context, stops any process held in b1 and reaches
 * StartConfiguration, either at once or through RestartConfiguration. StartConfiguration builds a
 * new context and subscribes OnConfigurationProgress. Progress events are passed to UpdateState,
 * which sets ConfigState and swaps CurrentState between a ViewModeNode placeholder and a
 * KernelItem. Other members run downloads, uploads, make commands and the configurator against the
 * remote host.
 */
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.GUI.WPF;
using VisualGDB.Linux_Packages;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using ConfigMode = VisualGDB.VisualGDBSettings.ConfigMode;
using MeldeTia.Tools;

#nullable enable

internal partial class LinuxKernelProject : IProjectHost, b81, IAsyncLifecycle, IDisposable, IProjectNode, IProjectFeature, ITargetAdapter<ProjectNode>
{
	/// <summary>
	/// Throws unless the project settings are LinuxKernelProjectSubsystemSettings. The project
	/// starts with a ViewModeNode placeholder as CurrentState and a single DefaultConfiguration.
	/// </summary>
	public LinuxKernelProject(Icons a, VisualGDBProjectSettings2 b)
		: base(b)
	{
		g = a;
		base.o1 = true;
		o2 = new vd(this);
		z2 = ayy.Project as LinuxKernelProjectSubsystemSettings;
		if (z2 == null)
			throw new Exception(string.Format("{0} is not a CMake-based project", (object)ayy.SavedFileName));
		o1 = ExtensionHost.w.d?.i1(Activity.c, true);
		CurrentState = new ViewModeNode(this);
		// A missing mode-settings block or an empty GUID gets a new GUID, which is saved at once.
		// This also ensures that ProjectModeSettings is non-null, which ModeSettings and
		// ProjectGuid depend on.
		if ((z2.ProjectModeSettings?.ProjectGUID ?? System.Guid.Empty) == System.Guid.Empty)
        {
			if (z2.ProjectModeSettings==null)
				z2.ProjectModeSettings = new LinuxKernelProjectModeSettings();
			z2.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			ayy.SaveOrThrow();
        }

		UpdateState(null, null);
		Configurations = new IFileSource[] { new DefaultConfiguration() };
		base.d = true;
	}

	internal static IAsyncLifecycle Open(Icons a, string b)
	{
		// The check is case-sensitive, so a path ending in .VKRNLRELEASE is loaded as project
		// settings instead of opening as an IRefreshable.
		if (b.EndsWith(".vkrnlrelease"))
		{
			return new IRefreshable(a, b);
		}
		VisualGDBProjectSettings2 settings = vg2.b(new ProjectSettingsFileInfo(b), false);
		return new LinuxKernelProject(a, settings);
	}

	public void RefreshSafely()
	{
		try
		{
			// Reapplies state with no new result, which clears a past error. Exceptions are shown
			// to the user instead of propagating.
			UpdateState(null, null);
		}
		catch (Exception ex)
		{
			MessageBoxService.o(ex);
		}
	}

	public static void DownloadKernel(ju b, bool a)
	{
		try
		{
			if (b == null)
				throw new Exception("Missing project context");
			d9 buildSettings = b.d3<d9>();
			// A true flag copies the tree from the remote path l to w, passing the *.o and *.cmd
			// patterns. Otherwise only vmlinux is fetched, for example from /usr/src/linux/vmlinux
			// into the local d folder, with a backslash added. Every failure, including a null
			// context, ends in a message box.
			if (a)
			{
				b.a.o(buildSettings.l, b.w, "Downloading Kernel files...", "Downloading Linux Kernel files...", null, new string[]
				{
					"*.o",
					"*.cmd"
				});
				MessageBoxService.n("The kernel tree has been downloaded successfully", new object[0]);
				return;
			}
			string remoteRoot = buildSettings.l + "/vmlinux";
			string localFile = buildSettings.d + "\\vmlinux";
			ExtensionHost.w.y<int>(new q32<int>(delegate (f2 progress)
			{
				// If k2 returns false, its error text is thrown so that the outer catch reports
				// it. The callback forwards the done and total counts as progress.
				if (!b.a.k2(remoteRoot, localFile, out string error, delegate (long done, long total)
				{
					progress.ReportTaskProgress(done, total, null);
				}))
					throw new Exception(error);
				return 0;
			}), "Downloading Linux kernel", 0, new string[]
			{
				"Downloading Linux kernel..."
			});
			MessageBoxService.n("The kernel image has been downloaded successfully.", new object[0]);
		}
		catch (Exception ex)
		{
			MessageBoxService.t(ex, true);
		}
	}

	private void OnConfigurationProgress(object b, sk2.h a)
	{
		// The work runs through ExtensionHost.w1. Events from any process other than the current
		// b1 are dropped, so a cancelled or replaced configuration cannot overwrite the state.
		ExtensionHost.w1(delegate ()
		{
			try
			{
				if (b != b1)
				{
					return;
				}
				// When a.c is set, b1 is cleared before UpdateState, so IsConfiguring is already
				// false while the view is rebuilt. base.d is reset afterwards.
				if (a.c)
				{
					b1 = null;
				}
				o2.a();
				UpdateState(a.a, a.b);
				if (a.c)
				{
					base.d = false;
				}
			}
			catch (Exception ex)
			{
				// A failure while applying progress becomes the error state instead of escaping
				// the delegate.
				UpdateState(null, ex);
			}
		}, false);
	}

	private void UpdateState(ProjectNode.l a, Exception b)
	{
		// A null result keeps the previous h, while the error is always replaced. For example,
		// after a failure RefreshSafely clears n but keeps h. ConfigState becomes b on error, a
		// when a result is passed and c otherwise. A non-null h then forces a.
		h = (a ?? h);
		n = b;
		h = o2.h(h);
		if (b != null)
		{
			o1?.k(b.ToString());
		}
		if (b != null)
		{
			ConfigState = LinkMode.b;
		}
		else
		{
			ConfigState = ((a != null) ? LinkMode.a : LinkMode.c);
		}
		if (h != null)
		{
			ConfigState = LinkMode.a;
			// The existing KernelItem is updated in place when it accepts the update. Only
			// otherwise is a new root created, so ItemsChanged fires only when the root object
			// changes.
			if (!((CurrentState as KernelItem)?.Update(h) == true))
			{
				CurrentState = new KernelItem(this, h, true);
				ItemsChanged?.Invoke(this, EventArgs.Empty);
			}
			KernelItem kernelItem = CurrentState as KernelItem;
			// The root is expanded exactly when an error is present, and in that case o1.l is also
			// called.
			bool f = b != null;
			if (kernelItem.IsExpanded != f)
			{
				kernelItem.IsExpanded = f;
			}
			if (f)
			{
				o1?.l();
			}
			// Each call that has a result installs a new IntelliSenseProvider built from the
			// current h.
			aza.q(new IntelliSenseProvider(this, h));
		}
		else
		{
			if (!(CurrentState is ViewModeNode))
			{
				CurrentState = new ViewModeNode(this);
				ItemsChanged?.Invoke(this, EventArgs.Empty);
			}
			(CurrentState as ViewModeNode)?.SetMode(ConfigState);
		}
	}

	public void ExecuteCommand(string a)
	{
		ExtensionHost.w.d.b1(RemoteHost, new vo.c(a));
	}

	public void RaiseNodeEvent(ExpandTarget a)
	{
		// The handler is copied into a local before the null check and the call. The target it
		// carries is what CreateBuildInfo later reads.
		EventHandler<BuildEventArgs> handler = ConfigurationChanged;
		if (handler == null)
		{
			return;
		}
		NodeEventArgs args = new NodeEventArgs();
		args.a = r3.b;
		args.Target = a;
		handler(this, args);
	}

	public void ApplyKernelRelease(KernelVersion a)
	{
		// The lh1 is disposed at the end. Only a result that is an IRefreshable gets refreshed.
		// ModuleBuildDirectory throws when no context is configured.
		using (lh1 lh = new lh1(ActiveRemoteHost))
		{
			KernelRelease kernelRelease = lh.b1(a, false);
			if (ExtensionHost.w.d.m(lh.x(kernelRelease, ModuleBuildDirectory, RemoteHost)) is IRefreshable refreshable)
			{
				refreshable.q1();
			}
		}
	}

	public LinuxKernelProjectModeSettings ModeSettings
	{
		get
		{
			return z2.ProjectModeSettings;
		}
	}

	public VisualGDBProjectSettings2 ProjectSettings
	{
		get
		{
			return ayy;
		}
	}

	public override string ConfigName
	{
		get
		{
			return "Default";
		}
	}

	public Type NodeType
	{
		get
		{
			return g.TreeInfo.NodeType;
		}
	}

	public Guid ProjectGuid
	{
		get
		{
			return z2.ProjectModeSettings.ProjectGUID;
		}
	}

	public Type ConfigurationType
	{
		get
		{
			return typeof(CommandId2);
		}
	}

	public ImageList ProjectImages
	{
		get
		{
			return g.IconList;
		}
	}

	public IFileSource[] Configurations
	{
		get
		{
			return t1;
		}
		private set
		{
			t1 = value;
		}
	}
	public IChildItem CurrentState { get; set; }

	public LinkMode ConfigState
	{
		get
		{
			return t;
		}
		private set
		{
			t = value;
		}
	}

	public override FilePath BuildPath
	{
		get
		{
			ju ju = ayz;
			// Gives a default FilePath while there is no context, for example right after
			// Reconfigure clears ayz.
			if (ju == null)
			{
				return default(FilePath);
			}
			return t(ju.h1.w(ju.d3<ej>().g));
		}
	}

	public event ContextChangedHandler StateChanged;

	public event EventHandler<BuildEventArgs> ConfigurationChanged;

	public event EventHandler ItemsChanged;

	public event EventHandler<jg> TreeChanged;

	protected override IDELevelProjectInfoForBuilding CreateBuildInfo(IFileSource b, BuildEventArgs a)
	{
		// Target is null for any args that are not NodeEventArgs.
		return new BuildProjectInfo
		{
			Target = (a as NodeEventArgs)?.Target
		};
	}

	public void Dispose()
	{
		b1?.Dispose();
	}

	public bool ShouldSkipConfig(bool b, IFileSource a)
	{
		return false;
	}

	public void RunMakefile(string? a)
	{
		try
		{
			// Checks for the Makefile with File.Exists when the path kind is sx1.c, and otherwise
			// through g2, where a null g2 counts as not found. The not-found case and all other
			// errors are shown to the user.
			string a2 = PathHelper.Combine(a, "Makefile");
			FilePath path = t(a2);
			vz1 k = path.k();
			bool flag;
			if (k.c == sx1.c)
			{
				flag = File.Exists(k.d);
			}
			else
			{
				if (g2 == null)
				{
					flag = false;
				}
				else
				{
					flag = g2.k(k.d);
				}
			}
			if (!flag)
			{
				throw new Exception(string.Format("{0} does not exist or is not available on this machine.", (object)a2));
			}
			base.w.a_2(k);
		}
		catch (Exception ex)
		{
			MessageBoxService.o(ex);
		}
	}

	public bool HasParent(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem a)
	{
		return a.l != null;
	}

	public static bool IsMakefileNode(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem a)
	{
		// Compares only the file name, using ordinal case-sensitive equality, so a file named
		// makefile does not match.
		return PathHelper.GetFileName(a?.m) == "Makefile";
	}

	public void UploadFile(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem a)
	{
		string m = a.m;
		try
		{
			// The upload happens only when g2 is null. A failure is shown, and the refresh below
			// still runs.
			if (g2 == null)
			{
				string localFile = t(m).o;
				o1?.k(string.Format("Uploading {0} to {1}...", (object)localFile, (object)m));
				if (!ayz.a.o2(m, localFile))
				{
					throw new Exception(string.Format("Failed to upload {0} to {1}", (object)localFile, (object)m));
				}
			}
		}
		catch (Exception ex)
		{
			MessageBoxService.o(ex);
		}
		// While d2 is set, a nested call skips the refresh, and the finally block clears d2. If
		// c_2 throws, the exception propagates and both o2.r and Reconfigure are skipped.
		if (!d2)
		{
			try
			{
				d2 = true;
				base.w.c_2((IChildItem item) => IsMakefileNode((item as SourceNode)?.f));
			}
			finally
			{
				d2 = false;
			}
			o2.r();
			Reconfigure();
		}
	}

	public void SetConfiguration(IFileSource a)
	{
		// The same object, compared by reference, does nothing. A different object triggers
		// Reconfigure.
		if (z == a)
		{
			return;
		}
		z = a;
		Reconfigure();
	}

	public override BSPEngine.RawGCCSpecs GetGccSpecs(SettingsUpdater a, k21 c, bool b)
	{
		// The gcc name is the prefix followed by gcc, so arm-linux-gnueabihf- gives
		// arm-linux-gnueabihf-gcc. A null prefix gives plain gcc.
		string text = (a.n as q9)?.b?.Prefix;
		c.j = new ManagedToolchain(new CustomToolchain
		{
			Toolchain = new VisualGDB.Wizard.Toolchains.ToolchainDefinition(true)
			{
				GCC = text + "gcc"
			}
		}, new BSPEngine.ToolchainSource.Other(null), c.e?.g2?.HostName);
		return i8.f(c).j;
	}

	public override void OnActivated()
	{
		base.OnActivated();
		// Every activation restarts configuration from scratch.
		Reconfigure();
	}

	public void CancelConfiguration()
	{
		// Unsubscribes before disposing, so late progress from the old process cannot arrive. It
		// then records an OperationCanceledException and does not start a new run.
		if (b1 != null)
		{
			b1.l -= new EventHandler<sk2.h>(OnConfigurationProgress);
		}
		b1?.Dispose();
		b1 = null;
		UpdateState(null, new OperationCanceledException());
	}

	public bool IsConfiguring
	{
		get
		{
			return b1 != null;
		}
	}

	public bool IsRemoteEnabled
	{
		get
		{
			ju ju = ayz;
			if (ju == null)
			{
				return false;
			}
			// True only when d9 settings exist and their j is exactly true. A null context,
			// missing settings or a null j all give false.
			bool? flag = ju.d3<d9>()?.j;
			bool flag2 = true;
			if (!((flag.GetValueOrDefault() == flag2) & (flag != null)))
			{
				return false;
			}
			return true;
		}
	}

	public ZalmeZa.Commands.RemoteHostSettings ActiveRemoteHost
	{
		get
		{
			// Unlike RemoteHost, this returns null unless IsRemoteEnabled, so ApplyKernelRelease
			// passes null to lh1 for projects without remote build.
			if (!IsRemoteEnabled)
			{
				return null;
			}
			return ayz?.n4;
		}
	}

	public ZalmeZa.Commands.RemoteHostSettings RemoteHost
	{
		get
		{
			return ayz?.n4;
		}
	}

	public string ModuleBuildDirectory
	{
		get
		{
			ju ju = ayz;
			string directory;
			if (ju == null)
			{
				directory = null;
			}
			else
			{
				wh wh = ju.q1<wh>();
				directory = wh?.a;
			}
			string directory2 = directory;
			// Throws instead of returning null when there is no context or no wh settings.
			if (directory2 == null)
			{
				throw new Exception("Could not determine module build directory");
			}
			return directory2;
		}
	}

	public override SccInformation SccInfo
	{
		get
		{
			return a3;
		}
		set
		{
			a3 = value;
		}
	}

	ITargetWriter<ProjectNode> ITargetAdapter<ProjectNode>.Handler
	{
		get
		{
			return o2;
		}
	}

	public void Reconfigure()
	{
		// Errors while disposing the old context are ignored, so the restart still goes ahead.
		try
		{
			ayz?.Dispose();
		}
		catch
		{
		}
		ayz = null;
		// Interlocked.Exchange takes and clears b1 in one step. A running process is unsubscribed
		// and stopped with RestartConfiguration as its callback. restartPending keeps later calls
		// from starting a second process. For example, if Reconfigure is called twice quickly, the
		// second call finds b1 null and restartPending set, so it only clears ayz.
		sk2 sk = System.Threading.Interlocked.Exchange(ref b1, null);
		if (sk != null)
		{
			o1?.k("Cancelling previous configuration process...");
			sk.l -= new EventHandler<sk2.h>(OnConfigurationProgress);
			restartPending = true;
			sk.k(new Action(RestartConfiguration));
		}
		else if (!restartPending)
		{
			StartConfiguration();
		}
	}

	private void StartConfiguration()
	{
		try
		{
			// Creates the context, makes sure its k folder exists and shows the initial state. The
			// handler is subscribed before z starts the process. On failure the error state is
			// shown, ayz stays set and b1 can remain null.
			ayz = new ju(ayy, ExtensionHost.w.f, null, ju.k1.f, ur.e, null);
			g();
			Directory.CreateDirectory(((dx)ayz).k);
			UpdateState(null, null);
			b1 = new sk2(ayz, g2, o1, g.UIContext, Path.GetFileNameWithoutExtension(base.j2));
			b1.l += new EventHandler<sk2.h>(OnConfigurationProgress);
			b1.z();
		}
		catch (Exception ex)
		{
			UpdateState(null, ex);
		}
	}

	public bool IsVisible(IFileSource a)
	{
		return true;
	}

	internal void LaunchGdbSession(IFileSource b, bool a, bool c)
	{
		// The session is launched from this project's saved settings file, with c passed through.
		// LaunchSession always passes false.
		GDBSessionLaunchOptions options = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ayy.SavedFileName)
		};
		ExtensionHost.w.d.o2(options, c);
	}

	public void LaunchSession(IFileSource a, bool b)
	{
		LaunchGdbSession(a, b, false);
	}

	public override SettingsUpdater CreateConfig()
	{
		return new SettingsUpdater(ayy, null, null, false, null, ur.e);
	}

	public void ConfigureKernel()
	{
		DownloadKernel(ayz, false);
	}

	public void DownloadKernelTree()
	{
		DownloadKernel(ayz, true);
	}

	public void ResetView(string a)
	{
	}

	public void RunAsync(string a, bool b)
	{
		q1(a, b);
	}

	bool restartPending;

	private void RestartConfiguration()
	{
		// Runs as the old process's callback. It clears restartPending and starts a new process
		// through ExtensionHost.w1.
		ExtensionHost.w1(new System.Threading.ThreadStart(() => { restartPending = false; StartConfiguration(); }), false);
	}

	public override string[] GetExtraFiles(string a)
	{
		return new string[0];
	}

	public string ResolvePath(ProjectNode b, string a, bool c)
	{
		// The extension of b.h is the base. An empty or relative base is placed under BuildPath.i,
		// and a is appended when it is non-empty.
		string text = PathHelper.GetExtension(b.h);
		if (string.IsNullOrEmpty(text) || PathHelper.IsRelative(text))
		{
			text = PathHelper.Combine(BuildPath.i, text);
		}
		if (string.IsNullOrEmpty(a))
		{
			return text;
		}
		return PathHelper.Combine(text, a);
	}

	public TreeNode RenameSource(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem a, string b)
	{
		KernelItem cc;
		// Handles only files whose parent is a KernelItem, passing o2.p the item's a, the file and
		// the new name. DeleteSource makes the same call with a null name.
		if ((cc = (a.l as KernelItem)) != null)
		{
			return o2.p(cc.a, a, b);
		}
		throw new NotSupportedException("Don't know how to rename a source file from " + a.l);
	}

	public bool FileExists(FilePath a)
	{
		// Checks locally when the path kind is sx1.c or g2 is null, and otherwise asks g2.
		if (a.a == sx1.c || g2 == null)
		{
			return File.Exists(a.o);
		}
		return g2.k(a.o);
	}

	public TreeNode DeleteSource(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem a)
	{
		KernelItem cc;
		if ((cc = (a.l as KernelItem)) != null)
		{
			return o2.p(cc.a, a, null);
		}
		throw new NotSupportedException("Don't know how to delete a source file from " + a.l);
	}

	private static string QuoteShellArgument(string value)
	{
		// Wraps the value in single quotes for the shell and turns each embedded quote into quote,
		// backslash, quote, quote. For example, it's becomes 'it'\''s'. Null gives '', an empty
		// argument.
		return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
	}

	public void ShowConfigurator()
	{
		ConfigMode defaultConfigMode = ExtensionHost.w.j.Kernel.DefaultConfigMode;
		// With AlwaysAsk the user picks a tool. Cancel has no ConfigMode result, so an
		// OperationCanceledException is thrown to the caller. A ticked checkbox saves the choice
		// as the new default.
		if (defaultConfigMode == ConfigMode.AlwaysAsk)
		{
			AdvancedMessageBox advancedMessageBox = new AdvancedMessageBox("Please select the tool to use for configuring the Linux Kernel.", a, AdvancedMessageBox.MessageBoxImageType.Question, "Remember the choice and don't ask again", new AdvancedMessageBox.ButtonDescription[]
			{
				new AdvancedMessageBox.ButtonDescription
				{
					Name = "Launch graphical configurator (xconfig)",
					Result = ConfigMode.XConfig
				},
				new AdvancedMessageBox.ButtonDescription
				{
					Name = "Launch console configurator (menuconfig)",
					Result = ConfigMode.Menuconfig
				},
				new AdvancedMessageBox.ButtonDescription
				{
					Name = "Cancel",
					IsCancel = true
				}
			});
			advancedMessageBox.ShowDialog();
			object pressedButtonResult = advancedMessageBox.PressedButtonResult;
			bool flag = pressedButtonResult is ConfigMode;
			ConfigMode configMode = (pressedButtonResult is ConfigMode) ? (ConfigMode)pressedButtonResult : default(ConfigMode);
			if (!flag)
			{
				throw new OperationCanceledException();
			}
			defaultConfigMode = configMode;
			if (advancedMessageBox.CheckBoxIsChecked)
			{
				ExtensionHost.w.j.Kernel.DefaultConfigMode = configMode;
				ExtensionHost.w.j.Save();
			}
		}
		pj1 pj = ayz?.q1<pj1>();
		string a2 = ((pj != null) ? pj.p?.CrossCompilationSettings?.Architecture : null);
		// ARCH is added only when an architecture is set. For example, arm gives cd '<build path>'
		// && make menuconfig ARCH='arm'.
		if (!string.IsNullOrEmpty(a2))
		{
			a2 = string.Format(" ARCH={0}", QuoteShellArgument(a2));
		}
		string text;
		// Any mode other than Menuconfig runs xconfig. Before launching, each branch passes cl1.p
		// a different package list: i32.l with i32.m, or i32.l with i32.h.
		if (defaultConfigMode == ConfigMode.Menuconfig)
		{
			text = string.Format("cd {0} && make menuconfig", QuoteShellArgument(BuildPath.i)) + a2;
			cl1.p(RemoteHost, new TestableLinuxPackage[]
			{
				i32.l,
				i32.m
			});
		}
		else
		{
			text = string.Format("cd {0} && make xconfig", QuoteShellArgument(BuildPath.i)) + a2;
			cl1.p(RemoteHost, new TestableLinuxPackage[]
			{
				i32.l,
				i32.h
			});
		}
		ExtensionHost.w.d.b1(RemoteHost, new vo.d(text));
	}

	public partial class DefaultConfiguration : IFileSource
	{
		public string d
		{
			get
			{
				return c;
			}
		}

		public string e
		{
			get
			{
				return f;
			}
		}

		public bool? b
		{
			get
			{
				return a;
			}
		}

		/// <summary>
		/// The name Default matches ConfigName. e is copied from the outer class's a.
		/// </summary>
		public DefaultConfiguration()
		{
			c = "Default";
			f = LinuxKernelProject.a;
		}
	}

	private partial class IntelliSenseProvider : ye1
	{
		private bool UsesReducedIntelliSense
		{
			get
			{
				// True only for module build settings whose IntelliSense mode is not Enabled and
				// that have no custom kernel project reference. Settings of any other type give
				// false.
				LinuxKernelModuleBuildSubsystemSettings settings = a.ayy.Build as LinuxKernelModuleBuildSubsystemSettings;
				return settings != null && settings.IntelliSenseMode != KernelIntelliSenseMode.Enabled && string.IsNullOrEmpty(settings.CustomKernelProjectReference);
			}
		}

		public IntelliSenseProvider(LinuxKernelProject b, ProjectNode.l a)
		{
			f = new List<ProjectNode.l>();
			bes = b.ayz;
			this.a = b;
			// The result is kept only when its a is non-null. When the context reports u2, the
			// remote host name is resolved into e, and any failure is ignored so construction
			// never fails on it.
			if ((a != null ? a.a : null) != null)
			{
				f.Add(a);
			}
			if (bes?.u2 ?? false)
			{
				try
				{
					if (ZalmeZa.Commands.RemoteHostSettings.ExtractHostName(bes.n4, out string hostName))
					{
						e = new bz().j(hostName, true);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// For every result, maps each source path from f and from the records in a's values to the
		/// flag stored in a for its bare file name, or to false. Null entries and .S files in any
		/// letter case are skipped, and later duplicates overwrite earlier ones.
		/// </summary>
		public void b_2(SourceFileCollection b, Dictionary<string, bool> a)
		{
			foreach (ProjectNode.l l in f)
			{
				ProjectSources a2 = l.a;
				foreach (ProjectSources.c o in a2.f.Concat(a2.a.SelectMany(entry => entry.Value.beq).Select(record => record.b)))
				{
					if (o == null)
					{
						continue;
					}
					string text = l.c(o.a, false, this.a);
					if (text.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
					{
						continue;
					}
					b[text] = ((a != null && a.TryGetValue(PathHelper.GetFileName(text), out var value3)) ? value3 : false);
				}
			}
		}

		public bool e_2(string a)
		{
			// Returns false when there is no context.
			return bes?.y3(a, e) ?? false;
		}

		/// <summary>
		/// Builds one yw for each non-.S source, keyed by its resolved path, with task scanning
		/// off. Unlike b_2, e also gets entries for .S files, because it is written before the
		/// extension check.
		/// </summary>
		public CodeModelSetup j(CFLAGSFilters d, SourceFileCollection e, Dictionary<string, bool> b, IntelliSenseSetupProgressObject a, JalsaVioProfile c)
		{
			CodeModelSetup codeModel = new CodeModelSetup
			{
				c = new List<yw>(),
				a = new Dictionary<string, yw>(),
				d = true,
				b = true
			};
			c.SuppressTaskScanning = true;
			a?.UpdateProgress("Building code model...", -1.0);
			foreach (ProjectNode.l fl in f)
			{
				ProjectSources a2 = fl.a;
				// For a kernel-reference result, text becomes a prefix. Absolute d entries that
				// start with it get y4.c.a when their blz is unset.
				string text = (fl as ProjectNode.KernelReferenceItem)?.e;
				if (text != null)
				{
					text = PathHelper.GetExtension(text);
				}
				foreach (ProjectSources.c o in a2.f.Concat(a2.a.SelectMany(entry => entry.Value.beq).Select(record => record.b)))
				{
					if (o == null)
					{
						continue;
					}
					string text2 = fl.c(o.a, false, this.a);
					if (e != null)
					{
						bool value4 = false;
						e[text2] = (b?.TryGetValue(PathHelper.GetFileName(text2), out value4) ?? false) && value4;
					}
					if (text2.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
					{
						continue;
					}
					yw yw = new yw(d);
					yw.l(o.b, true);
					// Relative entries are resolved through the result's c_2, which supplies the
					// new path, a and a flag that can set blz. Each entry is read into a local,
					// changed and written back at the same index.
					for (int num = 0; num < ((y4)yw).d.Count; num++)
					{
						if (PathHelper.IsRelative(((y4)yw).d[num].b))
						{
							y4.f value5 = ((y4)yw).d[num];
							ProjectNode.g g2 = fl.c_2(value5.b, true);
							value5.b = g2.a;
							value5.a = g2.c;
							if (value5.blz == default(y4.c) && g2.b)
							{
								value5.blz = y4.c.a;
							}
							((y4)yw).d[num] = value5;
						}
						else
						{
							y4.f value6 = ((y4)yw).d[num];
							if (value6.blz == default(y4.c) && text != null && value6.b.StartsWith(text))
							{
								value6.blz = y4.c.a;
								((y4)yw).d[num] = value6;
							}
						}
					}
					codeModel.c.Add(yw);
					codeModel.a[text2] = yw;
				}
			}
			return codeModel;
		}
	}

	/// <summary>
	/// Carries the optional target from NodeEventArgs into the build. It is null for builds started
	/// without one.
	/// </summary>
	public class BuildProjectInfo : IDELevelProjectInfoForBuilding
	{
		public ExpandTarget? Target;
	}

	private class NodeEventArgs : BuildEventArgs
	{
		public ExpandTarget Target;
	}
}
