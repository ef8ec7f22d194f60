/*
 * Project support for Android NDK CMake projects. Build configurations are Debug and Release for
 * each ABI found in the NDK's STL library folder. Compiler specs are read by a ToolchainLocator,
 * which scans the CMake-generated files of the current configuration and is reused while the
 * context object stays the same. The project tree gets an extra Android Files node when an Android
 * project directory exists; its directory filter hides the subfolder names listed in the app's
 * CMake settings. AddGdbserverLauncher copies a bundled C file into the first shared library and
 * adds a compile definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using BSPEngine;

partial class AndroidCMakeProject : ProjectBase
{
	/// <summary>
	/// Android-specific CMake settings passed in by the caller.
	/// </summary>
	readonly CMakeBuildSubsystemSettings.AndroidSettings _Settings;
	readonly IgnoredSubfolderSet _IgnoredFolders;
	/// <summary>
	/// Cache of the last toolchain scan; it is replaced whenever DetectCompilerSpecs gets a
	/// different context object.
	/// </summary>
	ToolchainLocator _ToolchainLocator;

	public AndroidCMakeProject(ProjectHost host, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings.AndroidSettings pSettings) : base(host, settings)
	{
		_Settings = pSettings;
		_IgnoredFolders = new IgnoredSubfolderSet(HostHelpers.AppServices.AppSettings.CMake.IngoredCMakeSubfolders);
	}

	protected override IFileSource[] GetBuildConfigurations()
	{
		try
		{
			string ndkPath = HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath;
			// The stlport library folder is tried first, then llvm-libc++; the subfolder names
			// found there are taken as ABI names.
			string stdcppDir = Path.Combine(ndkPath, @"sources\cxx-stl\stlport\libs");
			if (!Directory.Exists(stdcppDir))
				stdcppDir = Path.Combine(ndkPath, @"sources\cxx-stl\llvm-libc++\libs");
			string[] buildConfigs = new string[0];
			if (Directory.Exists(stdcppDir))
				buildConfigs = Directory.GetDirectories(stdcppDir).Select(Path.GetFileName).ToArray();
			// If no ABI folders are found, a fixed list of five ABIs is used, which gives ten
			// configurations.
			if (buildConfigs.Length == 0)
				buildConfigs = new string[] { "armeabi", "armeabi-v7a", "arm64-v8a", "x86", "x86_64" };

			List<IFileSource> result = new List<IFileSource>();

			foreach (string config in buildConfigs)
			{
				result.Add(new AbiConfiguration(this, "Debug", config));
				result.Add(new AbiConfiguration(this, "Release", config));
			}
			return result.ToArray();
		}
		catch (Exception ex)
		{
			// Any failure, such as an unset NDK path, is logged and the base configuration list is
			// returned instead.
			Logger.Logger4.LogException(ex, "Failed to load NDK platform list");
			return base.GetBuildConfigurations();
		}
	}

	protected override void ConfigureDebugging(CMakeTargetItem target, BuildConfiguration configuration, IDELevelProjectInfoForDebugging info)
	{
		AddPlatformSpecificMacros(info, configuration);
	}

	internal void AddGdbserverLauncher(IBuildContext context)
	{
		try
		{
			// Only the first shared library receives the launcher; other libraries are left
			// unchanged.
			CMakeTargetItem[] libraries = Targets.Where(t => t.Type == "SHARED_LIBRARY").ToArray();
			if (libraries.Length == 0)
				throw new Exception("The project does not contain any shared libraries. gdbserver launcher cannot be added.");

			CMakeTargetItem library = libraries[0];

			string dest = Path.Combine(library.Target2.SourceDirectory, "gdbserver_launcher.c");
			// An existing gdbserver_launcher.c is not overwritten; the copy source sits next to
			// the executing assembly.
			if (!File.Exists(dest))
				File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "gdbserver_launcher.c"), dest);

			using (BuildSession session = new BuildSession())
			{
				EditManager.WriteFolders(library.Target2,
					new ChildItemNode[] { new DebugContext(library.Target2.SourceDirectory, ItemSortOrder.Default).GetChild("gdbserver_launcher.c") },
					session, null, AddOptions.Default);
			}

			// The define is added only to the library that received the file.
			EditManager.AddCompileDefinitions(library.Target2, new string[] { "LAUNCH_GDBSERVER_FROM_APP" });

			// The confirmation dialog is shown through HostHelpers.InvokeBlocking, which waits
			// until the user closes it.
			HostHelpers.InvokeBlocking(() => MessageDialogs.ShowInfo("Added gdbserver_launcher.c to the " + library.Label + ". Please ensure it is included in your main library.", new object[0]));
		}
		catch (Exception ex)
		{
			// Errors are shown to the user and not rethrown, so the caller never sees a failure.
			MessageDialogs.HandleException(ex);
		}
	}

	private SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode CreateAndroidFilesItem()
	{
		// Only called by GetVirtualFolders after it has checked that the directory is not null.
		string dir = AndroidProjectDirectory?.Path;
		var rootFolder = new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode(new DebugContext(dir, ItemSortOrder.Default).GetChild("."), (BuildRequest3[])null, (IItemExpandable)null)
		{
			Provider = new SourceFileFilter2(this),
			CustomIcon = ProjectHost.ImageIndex.Android,
			Label = "Android Files",
		};
		// Registers the root with its local directory, so its contents are listed through
		// SourceFileFilter2.
		AddLocalLocation<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>(rootFolder, true);
		return rootFolder;
	}

	public override IEnumerable<BuildRequest3> GetVirtualFolders()
	{
		string dir = AndroidProjectDirectory?.Path;
		IEnumerable<BuildRequest3> items = base.GetVirtualFolders();
		if (dir != null)
			items = items.AppendSlow((BuildRequest3)CreateAndroidFilesItem());
		return items;
	}

	public override RawGCCSpecs DetectCompilerSpecs(ProjectContext3 context, ToolchainContext toolchain, bool cxx)
	{
		// The cache is compared by object reference, so an equal but different context triggers a
		// fresh scan.
		if ((object)_ToolchainLocator?.Context != (object)context)
			_ToolchainLocator = new ToolchainLocator(context);

		string compiler = cxx ? _ToolchainLocator.CxxCompiler : _ToolchainLocator.CCompiler;
		// If the requested language has no compiler, the other language's compiler is used; C++ is
		// tried before C.
		if (compiler == null)
			compiler = _ToolchainLocator.CxxCompiler ?? _ToolchainLocator.CCompiler;
		if (compiler == null)
			throw new Exception("Failed to locate the compiler for the current configuration");

		ToolFlags flags = toolchain.ToolFlags;
		// Adds the detected --target only when the flags do not already contain one, so an
		// explicit target set by the user takes precedence.
		if (_ToolchainLocator.Target != null && !flags.GetEffectiveCFLAGS(false).Contains("--target="))
			flags = flags.Merge(new ToolFlags { COMMONFLAGS = "--target=" + _ToolchainLocator.Target });

		Logger.Logger4.WriteLine("Testing " + compiler + " with " + flags.EffectiveCXXFLAGS + "...");
		// Runs the compiler on empty input for language c or c++ and parses its include
		// directories and macros; a null result is logged and returned as is.
		RawGCCSpecs specs = GCCSpecsDetector.DetectSpecs(new RunGCCWithEmptyInput(args => ProbeBase.RunTool(flags, compiler, args, null)), cxx ? "c++" : "c", null);
		if (specs == null)
			Logger.Logger4.WriteLine("Failed to extract specs");
		else
			Logger.Logger4.WriteLine(string.Format("Extracted valid specs with {0} include dirs and {1} macros", specs.RawIncludeDirs.Count, specs.PreprocessorMacros.Count));
		return specs;
	}

	protected override void ConfigureLaunch(IDELevelProjectInfoForDebugging info, BuildConfiguration configuration, CMakeTargetItem target)
	{
		AddPlatformSpecificMacros(info, configuration);
	}

	/// <summary>
	/// A build configuration whose shown description is the ABI name, such as arm64-v8a. The Debug
	/// or Release name goes to the base class.
	/// </summary>
	class AbiConfiguration : BuildConfiguration
	{
		readonly string _Abi;

		public AbiConfiguration(ProjectBase project, string configuration, string abi) : base(project, configuration, null)
		{
			_Abi = abi;
		}

		public override string Description
		{
			get
			{
				return _Abi;
			}
		}
	}

	/// <summary>
	/// Directory filter for the Android Files node.
	/// </summary>
	class SourceFileFilter2 : IResolver2
	{
		readonly AndroidCMakeProject _Project;

		public SourceFileFilter2(AndroidCMakeProject project)
		{
			_Project = project;
		}

		public void Resolve(IProjectSettingsProvider2 provider, ref FilePath path, ref string name)
		{
		}

		public string GetName(IProjectSettingsProvider2 provider)
		{
			return null;
		}

		/// <summary>
		/// Files always pass; directories are rejected only when their name is in the ignored set.
		/// </summary>
		public bool Check(IProjectSettingsProvider2 provider, string name, bool isDirectory)
		{
			if (isDirectory && _Project._IgnoredFolders.IsIgnored(name))
				return false;
			return true;
		}
	}

	/// <summary>
	/// Semicolon-separated folder names, compared without regard to case.
	/// </summary>
	class IgnoredSubfolderSet
	{
		readonly HashSet<string> _Names;
		readonly string _List;

		public IgnoredSubfolderSet(string list)
		{
			_Names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			_List = list;
			foreach (string name in (list ?? "").Split(';'))
				_Names.Add(name);
		}

		public bool IsIgnored(string name)
		{
			return _Names.Contains(name);
		}
	}

	/// <summary>
	/// Finds the compilers and the most common --target value by reading CMake output files under
	/// the configuration directory. All scanning happens in the constructor, and the results are
	/// fixed afterwards.
	/// </summary>
	class ToolchainLocator
	{
		public readonly ProjectContext3 Context;
		public readonly string CCompiler;
		public readonly string CxxCompiler;
		public readonly string Target;

		public ToolchainLocator(ProjectContext3 context)
		{
			Logger.Logger4.WriteLine("Locating Android GCC/clang from CMake...");
			// The cast requires a ProjectContext4 and throws for any other context type.
			string configDir = ((ProjectContext4)context).CommandTransformer.ExpandVariables("$(CMakeConfigurationDir)");
			Logger.Logger4.WriteLine("Configuration directory: " + configDir);
			if (configDir == null || !Directory.Exists(configDir))
				throw new Exception("Invalid configuration directory");

			// Matches lines such as set(CMAKE_CXX_COMPILER "path"), capturing the language and the
			// path.
			Regex rgCompiler = new Regex("set\\(CMAKE_(C|CXX)_COMPILER \"(.*)\"\\)");
			// The value must have a space on both sides, so a --target at the very end of a line
			// is not counted.
			Regex rgTarget = new Regex(" --target=([^ ]+) ");
			Dictionary<string, int> targetCounts = new Dictionary<string, int>();

			foreach (string file in Directory.GetFiles(configDir, "CMake*Compiler.cmake", SearchOption.AllDirectories))
			{
				string fileName = Path.GetFileName(file).ToLower();
				// The file pattern also matches other CMake*Compiler.cmake files; only the C and
				// CXX ones are read. A later match overwrites an earlier one.
				if (fileName == "cmakeccompiler.cmake" || fileName == "cmakecxxcompiler.cmake")
				{
					foreach (string line in File.ReadAllLines(file))
					{
						Match m = rgCompiler.Match(line);
						if (m.Success)
						{
							if (m.Groups[1].Value == "C")
								CCompiler = m.Groups[2].Value;
							if (m.Groups[1].Value == "CXX")
								CxxCompiler = m.Groups[2].Value;
						}
					}
				}
			}

			int buildFileCount = 0;
			// Counts every --target occurrence across all build.make files, so a target used on
			// many compile lines outweighs a rarely used one.
			foreach (string file in Directory.GetFiles(configDir, "build.make", SearchOption.AllDirectories))
			{
				buildFileCount++;
				foreach (string line in File.ReadAllLines(file))
				{
					Match m = rgTarget.Match(line);
					if (m.Success)
					{
						int count;
						targetCounts.TryGetValue(m.Groups[1].Value, out count);
						targetCounts[m.Groups[1].Value] = count + 1;
					}
				}
			}

			Logger.Logger4.WriteLine(string.Format("Located the following --target specifiers in {0} Android CMake build files:", buildFileCount));
			foreach (KeyValuePair<string, int> kv in targetCounts)
				Logger.Logger4.WriteLine(string.Format("   {0} : {1}", kv.Key, kv.Value));

			// Takes the value with the highest count. When nothing was found, FirstOrDefault
			// yields a default pair whose Key is null, so Target stays null.
			Target = targetCounts.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;
			Context = context;
		}
	}
}
