/*
 * Represents a Python installation and builds command lines that run its interpreter, pip or
 * scripts. Each command carries extra environment: unbuffered output plus any proxy variables.
 * Prepare builds a VirtualPythonEnvironment and, depending on PrepareMode, checks its layout file.
 * It then runs bootstrap, virtualenv and install tasks through ProcessTaskRunner and writes the
 * layout file to mark the environment current. InstalledVersion reads package.xml once and caches
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.Backend;
using BSPEngine;

/// <summary>
/// Encapsulates a Python installation
/// </summary>
class PythonEnvironment {
	/// <summary>
	/// Path to the python installation
	/// </summary>
	public readonly string RootPath;
	/// <summary>
	/// Set only by the protected constructor used for derived environments; it moves the
	/// interpreter path into the scripts subfolder.
	/// </summary>
	readonly bool readOnly;
	string version;
	/// <summary>
	/// Stays false when reading package.xml threw, so the next access tries again; a missing file
	/// caches a null version.
	/// </summary>
	bool checkedVersion;
	public override string ToString() {
		return RootPath;
	}
	ModifiedEnvirionment m_AdditionalEnvironment = new ModifiedEnvirionment();
	public PythonEnvironment(string sourceDir) {
		RootPath = sourceDir;
		m_AdditionalEnvironment.Records.Add(new ModifiedEnvirionment.Record("PYTHONUNBUFFERED", "1"));
		// Proxy records follow PYTHONUNBUFFERED, and passing by ref lets the helper replace a null
		// environment.
		PythonEnvironments.ApplyProxySettings(ref m_AdditionalEnvironment);
	}

	protected PythonEnvironment(string sourceDir, PythonEnvironment parentEnvironment)
		: this(sourceDir) {
		this.readOnly = true;
		// Replaces the records built by the chained constructor with a clone of the parent's
		// environment, including records added to the parent before this call.
		this.m_AdditionalEnvironment = parentEnvironment.m_AdditionalEnvironment.Clone();
	}

	CommandLineAction MakeAction(string command, string arguments, string workDir = null, ModifiedEnvirionment additionalEnv = null) {
		var result = new CommandLineAction() { Command = command, Arguments = arguments, WorkingDirectory = workDir, Environment = ModifiedEnvirionment.Merge(m_AdditionalEnvironment, additionalEnv, true) };
		Logger.Instance.FixCommandAction(result, null);
		return result;
	}

	public CommandLineAction CreatePythonAction(string arguments, string workDir = null, ModifiedEnvirionment additionalEnv = null) {
		// Example: RootPath C:\env gives C:\env\scripts\python.exe for a derived environment and
		// C:\env\python.exe otherwise.
		return MakeAction(readOnly ? RootPath + "\\scripts\\python.exe" : RootPath + "\\python.exe", arguments, workDir, additionalEnv);
	}

	public CommandLineAction CreatePipInstallAction(string requirementsFile) {
		return CreatePythonAction("-m pip install --no-warn-script-location -r \"" + requirementsFile + "\"");
	}
	public CommandLineAction CreateScriptAction(string utilityName, string arguments, string workDir = null, ModifiedEnvirionment additionalEnv = null) {
		return MakeAction(RootPath + "\\scripts\\" + utilityName, arguments, workDir, additionalEnv);
	}

	public void AddEnvironmentRecord(string n, string v) {
		m_AdditionalEnvironment.Records.Add(new ModifiedEnvirionment.Record(n, v));
	}

	public TaskItem[] GetPipBootstrapTasks() {
		// pip counts as installed when lib\site-packages\pip exists, and in that case no bootstrap
		// tasks are returned.
		string pipPath = Path.Combine(RootPath, "lib\\site-packages\\pip");
		if (Directory.Exists(pipPath))
			return new TaskItem[0];
		// Both tasks share this temp path: the first downloads the script into it, and the second
		// runs it and then deletes it.
		string scriptPath = Path.ChangeExtension(HostHelpers.CreateTempFilePath(), ".py");
		// A TaskItem with no command, so RunTasks runs only its OnStart. A failed lookup throws
		// and stops the task list.
		var action1 = new TaskItem("Downloading pip", null) { OnStart = context => {
			string localScript;
			long size = MultiThreadedDownloader.GetContentLength("https://bootstrap.pypa.io/get-pip.py", out localScript);
			if(localScript == null)
				throw new Exception("Failed to download pip script");
			PackageDownloader.DownloadFile(URLWithParameters.FromSingleURL(localScript), size, null, 1, context, scriptPath, null);
		} };
		// OnStart runs after the install command succeeds, so the script is deleted only
		// afterwards; deletion errors are ignored.
		var action2 = new TaskItem("Installing pip", CreatePythonAction("\"" + scriptPath + "\"")) { OnStart = context => {
			try {
				File.Delete(scriptPath);
			} catch {
			}
		} };

		return new[] { action1, action2 };
	}

	public void InstallPackages(string packages, string errorMessage, HelpLauncher.HelpTopic? helpTopic) {
		// Any bootstrap tasks come first, so pip exists before the package install runs. packages
		// is placed into the command line exactly as given.
		var commandsToRun = GetPipBootstrapTasks().AppendSlow(new TaskItem("Installing packages", CreatePythonAction("-m pip install " + packages))).ToArray();

		ProcessTaskRunner.RunTasks(commandsToRun, "Instlaling dependencies", errorMessage, true, null, null);
	}

	public string InstalledVersion {
		get {
			if (!checkedVersion) {
				try {
					string packageSummaryFile = Path.Combine(RootPath, "package.xml");
					if (File.Exists(packageSummaryFile)) {
						version = XmlTools.LoadObject<InstalledAuxiliaryPackageSummary>(packageSummaryFile).PackageVersion;
					}
					checkedVersion = true;
				} catch {
				}
			}
			return version;
		}
	}

	/// <summary>
	/// Returns null only for Auto when the environment is stale, whereas AutoRepair rebuilds it.
	/// Never returns the environment without checking it.
	/// </summary>
	public VirtualPythonEnvironment Prepare(string virtualEnvPath, EnvironmentLayout desc, PrepareMode mode) {
		if (desc == null)
			throw new ArgumentNullException(nameof(desc));
		var virtualEnvironment = new VirtualPythonEnvironment(virtualEnvPath, this, desc);

		bool needToInitialize;
		switch (mode) {
			case PrepareMode.Auto:
			case PrepareMode.AutoRepair:
				needToInitialize = !virtualEnvironment.IsUpToDate;
				break;
			case PrepareMode.Always:
				needToInitialize = true;
				break;
			case PrepareMode.CleanAndAlways:
				try {
					// Deletion errors are ignored, and setup then runs over whatever remains.
					PackageDownloader.DeleteDirectory(virtualEnvPath);
				} catch {
				}
				needToInitialize = true;
				break;
			case PrepareMode.Never:
				needToInitialize = false;
				break;
			default:
				throw new ArgumentException("Invalid value of mode");
		}

		if (needToInitialize) {
			if (mode == PrepareMode.Auto)
				return null;

			List<TaskItem> actions = virtualEnvironment.GetCreateTasks();

			ProcessTaskRunner.RunTasks(actions, "Initializing Python Environment", "Failed to initialize virtual Python environment", true, null, null);
			// Reached only if RunTasks returns, so a failed setup leaves no matching layout file
			// and IsUpToDate stays false.
			virtualEnvironment.WriteLayoutFile(null);
		}
		return virtualEnvironment;
	}

	public enum PrepareMode {
		Auto = 0,
		AutoRepair = 1,
		Always = 2,
		CleanAndAlways = 3,
		Never = 4,
	}
}
