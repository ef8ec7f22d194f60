/*
 * Sets up an Android CMake project by creating one Debug and one Release build configuration for
 * each ABI found in the NDK, and by adding an "Android Files" folder view filtered by a list of
 * ignored subfolder names. Compiler specs are detected by scanning the CMake-generated files in
 * the configuration directory for the C/C++ compiler paths and the most frequent --target value,
 * then probing the chosen compiler. The scan result is cached in _CompilerLocator until a
 * different context arrives. AddGdbserverLauncher places a launcher source into the first
 * shared-library target and sets the matching compile definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

internal class AndroidProject : CMakeProject
{
	readonly CMakeBuildSubsystemSettings.AndroidSettings _Settings;
	readonly IgnoredSubfoldersFilter _IgnoredSubfolders;
	/// <summary>
	/// Created lazily by DetectCompilerSpecs and replaced only when the context changes, so the
	/// CMake files are rescanned once per context.
	/// </summary>
	CompilerLocator _CompilerLocator;

	public AndroidProject(CMakeIcons icons, VisualGDBProjectSettings2 project, CMakeBuildSubsystemSettings.AndroidSettings settings) : base(icons, project)
	{
		_Settings = settings;
		// The setting is a semicolon-separated list of folder names, matched without regard to
		// case.
		_IgnoredSubfolders = new IgnoredSubfoldersFilter(HostHelpers.AppServices.AppSettings.CMake.IngoredCMakeSubfolders);
	}

	/// <summary>
	/// ABI names come from the subfolder names of the NDK's stlport library folder, or of
	/// llvm-libc++ when stlport is absent. Any exception, such as an unset NDK path making
	/// Path.Combine throw, is logged and the base configurations are returned instead.
	/// </summary>
	protected override IFileSource[] CreateConfigurations()
	{
		try
		{
			var ndkPath = HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath;
			string platformsPath = Path.Combine(ndkPath, "sources\\cxx-stl\\stlport\\libs");

			if (!Directory.Exists(platformsPath))
				platformsPath = Path.Combine(ndkPath, "sources\\cxx-stl\\llvm-libc++\\libs");

			string[] abiNames = { };

			if (Directory.Exists(platformsPath))
				abiNames = Directory.GetDirectories(platformsPath).Select(Path.GetFileName).ToArray();

			// When neither folder exists or has subfolders, a fixed list is used: its five ABIs
			// yield ten configurations, Debug then Release for each ABI.
			if (abiNames.Length == 0)
				abiNames = new[] { "armeabi", "armeabi-v7a", "arm64-v8a", "x86", "x86_64" };

			List<IFileSource> builds = new List<IFileSource>();
			foreach (var name in abiNames)
			{
				builds.Add(new AndroidConfiguration(this, "Debug", name, true));
				builds.Add(new AndroidConfiguration(this, "Release", name, false));
			}
			return builds.ToArray();

		}
		catch (Exception ex)
		{
			Diagnostics2.Instance.LogException(ex, "Failed to load NDK platform list");
			return base.CreateConfigurations();
		}

	}

	/// <summary>
	/// The target is not used here; both debug hooks fill projectInfo from the configuration alone.
	/// </summary>
	protected override void PrepareDebugInfo(PipelineTargetItem target, CMakeBuildConfiguration config, IDELevelProjectInfoForDebugging projectInfo)
	{
		PopulateProjectInfo(projectInfo, config);
	}

	/// <summary>
	/// Steps run in order: choose the first shared library, copy the launcher source beside it,
	/// register it as a source file, add the definition and save. Any failure is reported and not
	/// rethrown, and steps already done stay done.
	/// </summary>
	internal void AddGdbserverLauncher(CommandContext args)
	{
		try
		{
			PipelineTargetItem target;
			{
				var sharedLibraries = Targets.Where(t => t.Target?.type == "SHARED_LIBRARY").ToArray();
				if (sharedLibraries.Length == 0)
					throw new Exception("The project does not contain any shared libraries. gdbserver launcher cannot be added.");
				target = sharedLibraries[0];
			}

			string filePath = Path.Combine(target.Target.sourceDirectory, "gdbserver_launcher.c");
			// An existing launcher file in the target's folder is kept and not overwritten.
			if (!File.Exists(filePath))
				File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "gdbserver_launcher.c"), filePath);

			using (var logger = new BuildSession())
			{
				CodeModelProxy.AddSourceFiles(target.Target, new ChildItemNode[] { new PathMatcher(target.Target.sourceDirectory, ItemSortOrder.Default).GetChild("gdbserver_launcher.c") }, logger, null);
			}

			CMakeSubsystemBase.TargetEditSession settings = target.GetTargetModel();
			LinkDirective flags = settings.GetOrCreateDirective("target_compile_definitions", "PRIVATE");
			// The Contains check keeps repeated runs from adding the definition twice. Trim drops
			// the leading separator when the list was empty, so "" becomes
			// "LAUNCH_GDBSERVER_FROM_APP".
			if (!flags.Value.Contains("LAUNCH_GDBSERVER_FROM_APP"))
				flags.Value = (flags.Value + ";LAUNCH_GDBSERVER_FROM_APP").Trim(';');
			settings.SaveModifiedProjectFile();

			ThreadStart nextAction = () =>
			{
				ErrorReporter.LogInfo("Added gdbserver_launcher.c to the " + target.Name2 + ". Please ensure it is included in your main library.");
			};
			ServiceLocator.BeginInvoke(new Action(nextAction));
		}
		catch (Exception ex)
		{
			ErrorReporter.LogException(ex);
		}
	}

	/// <summary>
	/// The extra folder entry is added only when ProjectDirectory is non-null.
	/// </summary>
	public override IEnumerable<BuildTarget> GetSourceFileProviders()
	{
		string gradleDirectory = ProjectDirectory;
		IEnumerable<BuildTarget> providers = base.GetSourceFileProviders();
		if (gradleDirectory != null)
		{
			providers = providers.AppendSlow<BuildTarget>(new FolderItem.FolderEntry
			{
				Path = gradleDirectory,
				Filter = ShouldShowItem,
				Icon = CMakeIcons.ImageIndex.Android,
				Name = "Android Files"
			});
		}
		return providers;
	}

	/// <summary>
	/// Only folders can be hidden; files are always shown.
	/// </summary>
	private bool ShouldShowItem(FolderItem.ChildDescriptor item)
	{
		if (item.IsFolder && _IgnoredSubfolders.IsIgnored(item.Name))
			return false;

		return true;
	}

	/// <summary>
	/// Throws when neither compiler was found, and returns null when spec extraction fails.
	/// </summary>
	public override RawGCCSpecs DetectCompilerSpecs(ProjectContext3 context, ToolchainContext toolchain, bool forCxx)
	{
		if (_CompilerLocator?.Context != context)
			_CompilerLocator = new CompilerLocator(context);

		string compiler = forCxx ? _CompilerLocator.CxxCompiler : _CompilerLocator.CCompiler;
		// Falls back to the other language's compiler. If C++ is requested and only the C compiler
		// was found, the C compiler is probed, but still in "c++" mode.
		if (compiler == null)
			compiler = _CompilerLocator.CxxCompiler ?? _CompilerLocator.CCompiler;

		if (compiler == null)
			throw new Exception("Failed to locate the compiler for the current configuration");

		ToolFlags flags = toolchain.ToolFlags;
		// The triplet is added only when it is known and the effective flags lack their own
		// --target=, so an explicit user target wins.
		if (_CompilerLocator.TargetTriplet != null && !flags.GetEffectiveCFLAGS(false).Contains("--target="))
			flags = flags.Merge(new ToolFlags { COMMONFLAGS = "--target=" + _CompilerLocator.TargetTriplet });

		Diagnostics2.Instance.Log("Testing " + compiler + " with " + flags.EffectiveCXXFLAGS + "...");
		RawGCCSpecs specs = GCCSpecsDetector.DetectSpecs(new RunGCCWithEmptyInput(arguments => ProbeBase.RunTool(flags, compiler, arguments, null)), forCxx ? "c++" : "c");
		if (specs == null)
			Diagnostics2.Instance.Log("Failed to extract specs");
		else
			Diagnostics2.Instance.Log(string.Format("Extracted valid specs with {0} include dirs and {1} macros", specs.RawIncludeDirs.Count, specs.PreprocessorMacros.Count));

		return specs;
	}

	protected override void ConfigureDebugInfo(IDELevelProjectInfoForDebugging projectInfo, CMakeBuildConfiguration config, PipelineTargetItem target)
	{
		PopulateProjectInfo(projectInfo, config);
	}

	private class AndroidConfiguration : CMakeBuildConfiguration
	{
		readonly string _Abi;

		public AndroidConfiguration(CMakeProject owner, string name, string abi, bool isDebug = false) : base(owner, name, isDebug)
		{
			_Abi = abi;
		}

		public override string Abi => _Abi;
	}

	/// <summary>
	/// Splitting a null or empty spec yields one empty string, so the set always holds "" as well.
	/// </summary>
	private class IgnoredSubfoldersFilter
	{
		readonly HashSet<string> _Names;
		readonly string _Spec;

		public IgnoredSubfoldersFilter(string spec)
		{
			_Names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			_Spec = spec;
			foreach (string name in (spec ?? "").Split(';'))
				_Names.Add(name);
		}

		public bool IsIgnored(string name)
		{
			return _Names.Contains(name);
		}
	}

	/// <summary>
	/// Reads CMakeCCompiler.cmake and CMakeCXXCompiler.cmake anywhere under
	/// $(CMakeConfigurationDir) for set(CMAKE_C_COMPILER "...") lines; the last matching line read
	/// wins for each language. It then counts --target= values across every build.make file.
	/// </summary>
	private class CompilerLocator
	{
		public string CCompiler;
		public string CxxCompiler;
		public string TargetTriplet;
		public ProjectContext3 Context;

		public CompilerLocator(ProjectContext3 context)
		{
			Diagnostics2.Instance.Log("Locating Android GCC/clang from CMake...");
			string configurationDir = context.CommandTransformer.Expand("$(CMakeConfigurationDir)");
			Diagnostics2.Instance.Log("Configuration directory: " + configurationDir);
			// Throws when the macro does not expand to an existing directory, so no locator is
			// cached.
			if (configurationDir == null || !Directory.Exists(configurationDir))
				throw new Exception("Invalid configuration directory");

			Regex compilerRegex = new Regex("set\\(CMAKE_(C|CXX)_COMPILER \"(.*)\"\\)");
			// A match needs a space on both sides of the value.
			Regex targetRegex = new Regex(" --target=([^ ]+) ");
			Dictionary<string, int> targetCounts = new Dictionary<string, int>();

			foreach (string file in Directory.GetFiles(configurationDir, "CMake*Compiler.cmake", SearchOption.AllDirectories))
			{
				// The file-name pattern also matches other languages' compiler files, so only the
				// C and CXX files are kept, compared in lower case.
				if (Path.GetFileName(file).ToLower() == "cmakeccompiler.cmake" || Path.GetFileName(file).ToLower() == "cmakecxxcompiler.cmake")
				{
					foreach (string line in File.ReadAllLines(file))
					{
						Match match = compilerRegex.Match(line);
						if (match.Success)
						{
							if (match.Groups[1].Value == "C")
								CCompiler = match.Groups[2].Value;
							if (match.Groups[1].Value == "CXX")
								CxxCompiler = match.Groups[2].Value;
						}
					}
				}
			}

			int buildFileCount = 0;
			foreach (string file in Directory.GetFiles(configurationDir, "build.make", SearchOption.AllDirectories))
			{
				buildFileCount++;
				foreach (string line in File.ReadAllLines(file))
				{
					Match match = targetRegex.Match(line);
					if (match.Success)
					{
						int count;
						targetCounts.TryGetValue(match.Groups[1].Value, out count);
						targetCounts[match.Groups[1].Value] = count + 1;
					}
				}
			}

			Diagnostics2.Instance.Log(string.Format("Located the following --target specifiers in {0} Android CMake build files:", buildFileCount));
			foreach (KeyValuePair<string, int> kv in targetCounts)
				Diagnostics2.Instance.Log(string.Format("   {0} : {1}", kv.Key, kv.Value));

			// Picks the most frequent value; ties go to the value counted first. With no matches,
			// the default pair's Key is null, so TargetTriplet stays null.
			TargetTriplet = targetCounts.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;
			Context = context;
		}
	}
}
