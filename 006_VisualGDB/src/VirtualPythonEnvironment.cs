using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;

/// <summary>
/// Python environment with dependencies enumerated in a layout and installed into a virtualenv
/// </summary>
class VirtualPythonEnvironment : PythonEnvironment {
	readonly PythonEnvironment parent;

	/// <summary>
	/// Dependencies of this virtualEnv
	/// </summary>
	public EnvironmentLayout Layout;

	const string layoutFile = "PythonEnvironmentLayout.txt";

	public VirtualPythonEnvironment(string path, PythonEnvironment parent, EnvironmentLayout info)
		: base(path, parent) {
		this.parent = parent;
		Layout = info;
	}

	public bool IsUpToDate {
		get {
			string cachedLayout = Path.Combine(RootPath, layoutFile);
			if (!File.Exists(cachedLayout))
				return false;
			// Any change to the parent path, the parent version or the layout fingerprint
			// invalidates the environment. The comparison ignores case.
			string currentLayout = parent.RootPath + "\r\n" + parent.InstalledVersion + "\r\n" + Layout.Fingerprint;
			if (StringComparer.InvariantCultureIgnoreCase.Compare(File.ReadAllText(cachedLayout), currentLayout) != 0)
				return false;
			return true;
		}
	}

	/// <summary>
	/// Mark initialization completed
	/// </summary>
	public void WriteLayoutFile(EnvironmentLayout newLayout = null) {
		string cachedLayout = Path.Combine(RootPath, layoutFile);
		string currentLayout = parent.RootPath + "\r\n" + parent.InstalledVersion + "\r\n" + (newLayout ?? Layout).Fingerprint;
		File.WriteAllText(cachedLayout, currentLayout);
	}

	/// <summary>
	/// Tasks that pip-install the dependencies of the layout
	/// </summary>
	public List<TaskItem> GetInstallTasks(EnvironmentLayout desc) {
		var rs = new List<TaskItem>();
		foreach (var r in desc.Names)
			rs.Add(new TaskItem("Installing " + r, this.CreatePythonAction("-m pip install " + r)));

		foreach (var b in desc.Files)
			rs.Add(new TaskItem("Processing " + Path.GetFileName(b), this.CreatePipInstallAction(b)) { SkipCondition = new MissingFileFilter(b).IsMissing });
		return rs;
	}

	/// <summary>
	/// Tasks that create the virtual environment and install its dependencies
	/// </summary>
	public List<TaskItem> GetCreateTasks() {
		List<TaskItem> actions = new List<TaskItem> {
			new TaskItem("Installing virtualenv package", parent.CreatePythonAction("-m pip install virtualenv")),
			new TaskItem("Creating virtual environment", parent.CreatePythonAction("-m virtualenv \"" + RootPath.Replace('\\', '/') + "\"")),
		};

		// Pip bootstrap tasks go first, because the virtualenv install relies on pip in the
		// parent.
		actions.InsertRange(0, parent.GetPipBootstrapTasks());
		actions.AddRange(GetInstallTasks(Layout));
		return actions;
	}

	class MissingFileFilter {
		string m_Path;
		public MissingFileFilter(string path) {
			m_Path = path;
		}

		public bool IsMissing(IBuildTask context) {
			return !File.Exists(m_Path);
		}
	}
}


public class EnvironmentLayout {
	/// <summary>
	/// Create a layout from the provided requirement files
	/// </summary>
	public static EnvironmentLayout ForFiles(params string[] b) {
		EnvironmentLayout result = new EnvironmentLayout();
		result.Files.AddRange(b);
		return result;
	}

	/// <summary>
	/// Create a layout from the provided package names
	/// </summary>
	public static EnvironmentLayout ForNames(params string[] r) {
		EnvironmentLayout result = new EnvironmentLayout();
		result.Names.AddRange(r);
		return result;
	}

	/// <summary>
	/// Dependencies in the combined format
	/// </summary>
	public string Fingerprint {
		// Names appear wrapped in asterisks. Files contribute their full path and last write time,
		// so touching a requirements file changes the fingerprint. Missing or unreadable files are
		// left out.
		get {
			StringBuilder result = new StringBuilder();
			foreach (var r in Names)
				result.AppendLine("*" + r + "*");
			foreach (var b in Files)
				try {
					if (File.Exists(b))
						result.AppendLine(string.Format("{0}|{1}", Path.GetFullPath(b), File.GetLastWriteTime(b).ToFileTimeUtc()));
				} catch {
				}
			return result.ToString();
		}
	}

	/// <summary>
	/// Packages to be installed via pip
	/// </summary>
	public List<string> Names = new List<string>();
	/// <summary>
	/// Requirement files to be installed via pip when they exist
	/// </summary>
	public List<string> Files = new List<string>();
}

abstract class ToolchainProjectBase : IBuildStepHost, IResourceHolder, IDisposable {
	public virtual void Dispose() { }
	public virtual void Apply(IDataSink sink) {
	}
	public virtual bool IsEnabled { get { return true; } }
	/// <summary>
	/// Defaults return values of readonly fields that are never assigned here, so they stay at
	/// their defaults unless overridden.
	/// </summary>
	public virtual string OutputDirectory { get {
		return m_ID;
		} 
	} readonly string m_ID;
	public virtual BSPEngine.ToolchainKey ToolchainKey { 
	get {
		return m_ToolchainType;
		} 
	} readonly BSPEngine.ToolchainKey m_ToolchainType;
	public abstract string ComputeCommand(IRemoteSession session, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping component, IDELevelProjectInfoForBuilding project);
	public void Prepare(VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping component, IDELevelProjectInfoForBuilding project,
		ref string rootDir, out bool mayFixPath)
	{
		mayFixPath = false;
	}
	public virtual void Register(BuildDirectoryOption info) {
		info.SetDirectoryOverride("$(BuildDir)", false);
	}

	public virtual void Finish(IBuildMessageSource source, ProjectContext4 context) {
	}

	public abstract BuildRunner GetEnvironment(ProjectContext4 context);
	public virtual IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object helperParameter) {
		return null;
	}
}

abstract class ProjectTaskBase : BuildRunner, IDisposable {
	public abstract bool RunTask(bool rebuild, EventWaitHandle abortEvent);
	public abstract bool WaitForTask(EventWaitHandle abortEvent);
	// The runner's build is the task run; its clean is the second task entry point.
	bool BuildRunner.Build(bool rebuildAll, EventWaitHandle cancelRequested) => RunTask(rebuildAll, cancelRequested);
	bool BuildRunner.Clean(EventWaitHandle cancelRequested) => WaitForTask(cancelRequested);
	public virtual void Dispose() {
	}
	public virtual bool CanCancel {
		get {
			return false;
		}
	}
	public virtual IMakeFileUpdater GetMakeFileUpdater(string path) {
		return null;
	}
}
