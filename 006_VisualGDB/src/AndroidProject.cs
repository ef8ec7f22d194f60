/*
 * Supports a CMake-based Android project. It builds Debug and Release configurations for each ABI
 * found in the NDK's STL library folders and finds the C/C++ compilers and the most common
 * --target value by parsing the CMake files of a configuration. That compiler information is used
 * to detect GCC specs, and it is cached per toolchain. When a solution file path is known, it also
 * adds an "Android Files" folder node whose filter hides inherited subfolders named in the
 * ignored-subfolders setting. It can also add a gdbserver launcher source file and a compile
 * definition to the first shared library.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using MeldeTia.Tools;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

internal class AndroidProject : ProjectBase
{
	public AndroidProject(ProjectHost parent, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings.AndroidSettings systemIndependentSettings) : base(parent, settings)
	{
		m_CommonSettings = systemIndependentSettings;
		// The setting is a semicolon-separated list of folder names, matched without regard to
		// case.
		m_IgnoredFolders = new IgnoredSubfolderList(IdeHost.Instance.Settings.CMake.IngoredCMakeSubfolders);
	}

	protected override Configuration[] LoadConfigurations()
	{
		try
		{
			var androidDir = IdeHost.Instance.Settings.Android.Tools.NDKPath;
			// The stlport libs folder is tried first and llvm-libc++ second; each subfolder name
			// is taken as an ABI.
			var libsDir = System.IO.Path.Combine(androidDir, @"sources\cxx-stl\stlport\libs");
			if (!System.IO.Directory.Exists(libsDir))
				libsDir = System.IO.Path.Combine(androidDir, @"sources\cxx-stl\llvm-libc++\libs");

			string[] abis = new string[0];
			if (System.IO.Directory.Exists(libsDir))
				abis = System.IO.Directory.GetDirectories(libsDir).Select(a => System.IO.Path.GetFileName(a)).ToArray();
			// With no NDK folder or no subfolders, a fixed list of five ABIs is used instead.
			if (abis.Length == 0)
				abis = new [] { "armeabi", "armeabi-v7a", "arm64-v8a", "x86", "x86_64" };

			List<Configuration> results = new List<Configuration>();
			// Two configurations per ABI, e.g. three ABIs give six configurations: Debug and
			// Release for each.
			foreach (var a in abis)
			{
				results.Add(new AndroidConfigurationItem(this, "Debug", a));
				results.Add(new AndroidConfigurationItem(this, "Release", a));
			}

			return results.ToArray();
		}
		catch (Exception ex)
		{
			// Any failure while scanning is logged, and the base class's configurations are used
			// instead.
			DiagnosticLog.Instance.LogException(ex, "Failed to load NDK platform list");
			return base.LoadConfigurations();
		}
	}

	protected override void ProcessDebugInfo(ProjectItem targetExecutable, CMakeBuildConfiguration s, IDELevelProjectInfoForDebugging projectInfo)
	{
		// Both debug hooks, this one and LoadDebugInfo, do the same launcher setup.
		ConfigureGDBServerLauncher(projectInfo, s);
	}

	internal void AddGdbserverLauncher(CommandContext c)
	{
		try
		{
			// Only the first shared-library target gets the launcher.
			var openSharedLib = KnownLibrariesAndExecutables.Where(a => a.TargetType == "SHARED_LIBRARY").ToArray();
			if(openSharedLib.Length == 0)
				throw new Exception("The project does not contain any shared libraries. gdbserver launcher cannot be added.");

			var t = openSharedLib[0];
			var path = Path.Combine(t.Component.EffectiveProjectDir, "gdbserver_launcher.c");
			// The launcher file is copied from the folder of the running assembly only if absent,
			// so an existing copy is kept.
			if(!File.Exists(path))
				File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "gdbserver_launcher.c"), path);

			using (var bld = new Build())
				EditManager.AddSourceFiles(t.Component, new[] { new FileCreationInfo(t.Component.EffectiveProjectDir, PathKind.Absolute).Copy("gdbserver_launcher.c") }, bld, null, FileAddMode.Default);

			// This define is added to the same target that received the launcher source.
			EditManager.AddCompileDefinitions(t.Component, new[] { "LAUNCH_GDBSERVER_FROM_APP" });

			// The confirmation is shown through InvokeOnMainThread.
			IdeHost.InvokeOnMainThread(new ThreadStart(() =>
			{
				MessageService.ShowInfo("Added gdbserver_launcher.c to the " + t.Name + ". Please ensure it is included in your main library.", new object[0]);
			}));
		}
		catch (Exception ex)
		{
			// Errors are reported to the user rather than rethrown.
			MessageService.ReportError(ex);
		}
	}

	private SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FolderGroupNode GetAndroidLocalFiles()
	{
		string projectPath = VSSolution?.SolutionFilePath;
		// The folder node is rooted at the solution file path and uses AndroidFileFilter to hide
		// ignored inherited subfolders.
		var item = new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FolderGroupNode(new FileCreationInfo(projectPath, PathKind.Absolute).Copy("."), null, null)
		{
			Filter = new AndroidFileFilter(this),
			Icon = ProjectHost.ImageIndex.Android,
			Label = "Android Files"
		};
		AddItem(item, true);
		return item;
	}

	public override IEnumerable<BuildRequest3> LoadItems()
	{
		string projectPath = VSSolution?.SolutionFilePath;

		var result = base.LoadItems();
		// The Android files node is appended only when a solution path exists.
		if (projectPath != null)
			result = result.AppendSlow<BuildRequest3>(GetAndroidLocalFiles());
		return result;
	}

	public override BSPEngine.RawGCCSpecs GetCompilerSpecs(Toolchain thisLoadedConfiguration, BuildFlagsContext context, bool cplusplus)
	{
		// The locator scans files on disk, so it is rebuilt only when the toolchain differs from
		// the cached one.
		if (m_GCCInfo?.Toolchain != thisLoadedConfiguration)
			m_GCCInfo = new AndroidCompilerLocator(thisLoadedConfiguration);

		// The requested language's compiler is preferred; if it was not found, the other one is
		// used.
		string testedCompiler = cplusplus ? m_GCCInfo.CompilerCpp : m_GCCInfo.CompilerC;
		if (testedCompiler == null)
			testedCompiler = m_GCCInfo.CompilerCpp ?? m_GCCInfo.CompilerC;
		if (testedCompiler == null)
			throw new Exception("Failed to locate the compiler for the current configuration");

		var flags = context.Flags;
		// The located --target is added only when the effective flags do not already contain one,
		// so an explicit user setting is kept.
		if (m_GCCInfo.TargetParameter != null && !flags.GetEffectiveCFLAGS(false).Contains("--target="))
			flags = flags.Merge(new BSPEngine.ToolFlags {COMMONFLAGS = "--target=" + m_GCCInfo.TargetParameter });

		DiagnosticLog.Instance.LogLine("Testing " + testedCompiler + " with " + flags.EffectiveCXXFLAGS + "...");
		// Specs are detected by running the compiler with the merged flags and empty input for the
		// chosen language; a null result is logged and returned.
		var specs = BSPEngine.GCCSpecsDetector.DetectSpecs(new BSPEngine.RunGCCWithEmptyInput(_ => 
		{
			return CompilerCommandLine.Build(flags, testedCompiler, _, null);
		}), cplusplus ? "c++" : "c", null);

		if (specs == null)
			DiagnosticLog.Instance.LogLine("Failed to extract specs");
		else
			DiagnosticLog.Instance.LogLine(string.Format("Extracted valid specs with {0} include dirs and {1} macros", specs.RawIncludeDirs.Count, specs.PreprocessorMacros.Count));
		return specs;
	}

	protected override void LoadDebugInfo(IDELevelProjectInfoForDebugging projectInfo, CMakeBuildConfiguration s, ProjectItem targetExecutable)
	{
		ConfigureGDBServerLauncher(projectInfo, s);
	}

	private readonly CMakeBuildSubsystemSettings.AndroidSettings m_CommonSettings;
	private readonly IgnoredSubfolderList m_IgnoredFolders;
	private AndroidCompilerLocator m_GCCInfo;

	/// <summary>
	/// Configuration that carries the ABI it was created for.
	/// </summary>
	private class AndroidConfigurationItem : CMakeBuildConfiguration
	{
		public AndroidConfigurationItem(ProjectBase parent, string name, string abi) : base(parent, name, null)
		{
			m_EffectiveABI = abi;
		}

		public override string Abi => m_EffectiveABI;

		private readonly string m_EffectiveABI;
	}

	private class AndroidFileFilter : IFolderContentFilter
	{
		public AndroidFileFilter(AndroidProject _this)
		{
			m_Parent = _this;
		}

		public void PrepareItem(ISolutionBrowserItem clientSite, ref FilePath path, ref string input)
		{

		}

		public string GetDisplayName(ISolutionBrowserItem clientSite)
		{
			return null;
		}

		public bool ShouldInclude(ISolutionBrowserItem clientSite, string label, bool isInherited)
		{
			// Only inherited items whose label is in the ignored set are hidden; everything else
			// is shown.
			if (isInherited && m_Parent.m_IgnoredFolders.IsIgnored(label))
				return false;
			return true;
		}

		private readonly AndroidProject m_Parent;
	}

	private class IgnoredSubfolderList
	{
		public IgnoredSubfolderList(string list)
		{
			m_Names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			m_List = list;
			// A null list becomes an empty string, and splitting it still adds one empty name to
			// the set.
			foreach (var name in (list ?? "").Split(';'))
				m_Names.Add(name);
		}

		public bool IsIgnored(string name)
		{
			return m_Names.Contains(name);
		}

		private readonly HashSet<string> m_Names;
		private readonly string m_List;
	}

	private class AndroidCompilerLocator
	{
		public AndroidCompilerLocator(Toolchain th)
		{
			DiagnosticLog.Instance.LogLine("Locating Android GCC/clang from CMake...");
			// Throws when the configuration has no CMake directory or the directory does not
			// exist.
			var cmakeDir = th.LoadedConfiguration.Lookup("$(CMakeConfigurationDir)");
			DiagnosticLog.Instance.LogLine("Configuration directory: " + cmakeDir);
			if (cmakeDir == null || !Directory.Exists(cmakeDir))
				throw new Exception("Invalid configuration directory");

			// Matches lines like set(CMAKE_CXX_COMPILER "path"): group 1 is C or CXX and group 2
			// is the compiler path.
			var reCompilerConfig = new Regex(@"set\(CMAKE_(C|CXX)_COMPILER ""(.*)""\)");
			var reTargetFlags = new Regex(@" --target=([^ ]+) ");
			Dictionary<string, int> targetParameters = new Dictionary<string, int>();
			#region Locate the compiler
			foreach (var f in Directory.GetFiles(cmakeDir, "CMake*Compiler.cmake", SearchOption.AllDirectories))
			{
				// Only these two file names are read, compared in lower case; a later match
				// overwrites an earlier one.
				if (Path.GetFileName(f).ToLower() == "cmakeccompiler.cmake" ||
					Path.GetFileName(f).ToLower() == "cmakecxxcompiler.cmake")
				{
					foreach (var l in File.ReadAllLines(f))
					{
						var match = reCompilerConfig.Match(l);
						if (match.Success)
						{
							if (match.Groups[1].Value == "C")
								CompilerC = match.Groups[2].Value;
							if (match.Groups[1].Value == "CXX")
								CompilerCpp = match.Groups[2].Value;
						}
					}
				}
			}
			#endregion

			#region Determine the compiler flags
			int processedFiles = 0;
			foreach (var f in Directory.GetFiles(cmakeDir, "build.make", SearchOption.AllDirectories))
			{
				processedFiles++;
				foreach (var l in File.ReadAllLines(f))
				{
					// The value must be bounded by spaces on both sides; each occurrence in each
					// build.make file increments its count.
					var match = reTargetFlags.Match(l);
					if (match.Success)
					{
						int prev;
						targetParameters.TryGetValue(match.Groups[1].Value, out prev);
						targetParameters[match.Groups[1].Value] = prev + 1;
					}
				}
			}

			DiagnosticLog.Instance.LogLine(string.Format("Located the following --target specifiers in {0} Android CMake build files:", processedFiles));
			foreach (var p in targetParameters)
				DiagnosticLog.Instance.LogLine(string.Format("   {0} : {1}", p.Key, p.Value));
			// The most frequent value wins, e.g. counts {a: 5, b: 2} give a; with no matches the
			// default pair's null key leaves TargetParameter null, and no --target flag is added
			// later.
			TargetParameter = targetParameters.OrderByDescending(a => a.Value).FirstOrDefault().Key;
			// Stored so GetCompilerSpecs can tell whether the cached locator still fits.
			Toolchain = th;
			#endregion
		}

		public Toolchain Toolchain;
		public string CompilerC;
		public string CompilerCpp;
		public string TargetParameter;
	}
}
