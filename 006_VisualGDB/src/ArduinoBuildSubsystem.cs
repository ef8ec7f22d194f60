/*
 * Builds the command lines for the Arduino CLI and supplies the build engine, file-generation step
 * and settings page for an Arduino project. The constructor takes the Arduino project subsystem
 * and the build settings from the project configuration, and it throws at once if either object
 * has another type. CreateBuildCommand merges the per-configuration extension (board, board
 * properties, tool paths, extra arguments), the build settings (macros, flags, library folders)
 * and the sketch list into one argument string. It only locates the CLI and never installs it.
 * CreateCompileCommand is a static, simpler variant that installs the tools if they are missing.
 * GetSpiffsInfo finds the SPIFFS data folder and partition from a built partition table, and the
 * struct it returns later produces the mkspiffs command.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBProjectHelpers;

class ArduinoBuildSubsystem : ToolchainProjectBase, IPostInitializable
{
	/// <summary>
	/// Kept so that SetArduinoPlatform and the tool-lookup warnings can reach the project
	/// configuration and its output after construction.
	/// </summary>
	readonly ProjectInfo2 _bhal;
	string _solutionDirectory;
	readonly ArduinoProjectSubsystem _manager;
	public readonly ArduinoBuildSubsystemSettings Settings;
	/// <summary>
	/// Caches the ctags argument per CLI path, so the recursive search for ctags.exe runs again
	/// only when the CLI location changes.
	/// </summary>
	CliToolInfo _cachedCtagsArgs;

    public const string DefaultSpiffsDirectory = "data";

	public override void Register(BuildDirectoryOption option)
	{
		// Points the build directory at the local source folder rather than a separate one.
		option.SetDirectoryOverride("$(LocalSourceDir)", false);
	}

    public ArduinoBuildSubsystem(ProjectInfo2 bhal, IRemoteSession manager)
	{
		_bhal = bhal;
		_solutionDirectory = bhal.ProjectFolder;
		_manager = manager as ArduinoProjectSubsystem ?? throw new Exception("Not an Arduino project subsystem: " + manager);
		Settings = bhal?.ProjectConfiguration.Build as ArduinoBuildSubsystemSettings ?? throw new Exception("Unexpected settings object: " + bhal?.ProjectConfiguration.Build);
	}

	public override void Apply(IDataSink pages)
	{
		base.Apply(pages);
		pages.Add(new ArduinoBuildSettingsPage.Stub());
	}

	public override string ComputeCommand(IRemoteSession manager, VariableManager variables, SourceDirMapping mapping,
		IDELevelProjectInfoForBuilding ideInfo)
	{
		// Uses the IDE's target path when one is given, and otherwise returns null.
		if (ideInfo != null && ideInfo.TargetPath != null)
			return ideInfo.TargetPath;
		return null;
	}

	public override BSPEngine.ToolchainKey ToolchainKey => default(BSPEngine.ToolchainKey);

	public override BuildRunner GetEnvironment(ProjectContext4 bhal)
	{
		return new ExternalArduinoBuildEngine(bhal, this);
	}

	/// <summary>
	/// With the default subdirectory this expands to
	/// "$(ProjectDir)\Output\$(PlatformName.defuse)\$(ConfigurationName.defuse)".
	/// </summary>
	public override string OutputDirectory => "$(ProjectDir)\\" + Settings.OutputSubdirectory;
	public override IToolchainConfigurator CreateStep(ProjectContext4 bhal, IBuildContext2 manager, object mcuDefinition)
	{
		return new ExternalArduinoFileGenerationAssistant(bhal, this, _manager);
	}

	private static string Quote(string v)
    {
		// Only values containing a space get wrapped, and any quotes inside them are removed
		// first. For example, C:\My Libs becomes "C:\My Libs", while -verbose and values that have
		// quotes but no space pass through unchanged.
		return !v.Contains(" ") ? v : ("\"" + v.Replace("\"", "") + "\"");
    }

	static string ExtractBoardPlatform(string platform)
    {
		if(platform == null)
			throw new Exception("Missing board ID");
		// A board ID such as "arduino:avr:uno" splits into three parts, and the second one, "avr",
		// is returned. IDs with fewer than two parts are rejected.
		var anser = platform.Split(new[] { ':' });
		if(anser.Length < 2)
			throw new Exception("Invalid board ID:" + platform);
		return anser[1];
    }

	/// <summary>
	/// LocateOnly never installs; MaySeekConfirmationFromUser returns null if the user declines;
	/// otherwise installs without asking.
	/// </summary>
	public static string EnsureArduinoTools(AppDirectories.ArduinoToolIds policy)
    {
		var tool = PackageDownloader.QemuInstaller.ArduinoCli;
		// An existing installation is returned whatever the policy is. InstallIfMissing falls
		// through to the install without asking.
		if (tool.TryGetPath(out var path))
			return path;

		if (policy == AppDirectories.ArduinoToolIds.LocateOnly)
			return null;
		else if (policy == AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser &&
		         !MessageDialogs.AskYesNo("Building Arduino projects requires Arduino tools. Proceed with downloading and installing them?"))
			return null;

		return tool.Install(null);
    }

	public static CommandLineAction CreateCompileCommand(string projectEntry, string buildPath,
		string codeModelPath, string fqdn)
	{
		var args = new List<string>()
		{
			"-compile", "-logger=machine", "-fqbn=" + fqdn, "-build-path", buildPath, "-code-model-file",
			codeModelPath
		};

		// Unlike CreateBuildCommand, this path may download and install the tools. It also passes
		// no board properties or per-project tool paths.
		var pathToExe = EnsureArduinoTools(AppDirectories.ArduinoToolIds.InstallIfMissing);
		if (!File.Exists(pathToExe))
			throw new Exception(pathToExe);

		// Searches every folder under the CLI's directory and uses the first ctags.exe it finds.
		var ctagsExe = Directory.GetFiles(Path.GetDirectoryName(pathToExe), "ctags.exe",
			SearchOption.AllDirectories).FirstOrDefault();
		if (ctagsExe != null)
			args.Add("-prefs=runtime.tools.ctags.path=" + AddQuoteIfNecessary(Path.GetDirectoryName(ctagsExe)));
		var resolver = new BuildVariableResolver();
		var provider = new ArduinoSettingsProvider();
		args.AddRange(provider.ExpandRelevantLibraryDirectories(resolver,false));
		
		// Only the file name is passed, because the working directory is set to the sketch's own
		// folder.
		args.Add(Path.GetFileName(projectEntry));
		return new CommandLineAction()
		{
			Command = pathToExe, Arguments = string.Join(" ", args.Select(Quote).ToArray()),
			WorkingDirectory = Path.GetDirectoryName(projectEntry)
		};
	}

	static string AddQuoteIfNecessary(string v)
	{
		if (v?.Contains("\"") == true)
			return "\"" + v + "\"";
		return v;
	}
	public CommandLineAction CreateBuildCommand(ProjectContext4 bhal, string codeModelPath = null, bool createOutputDir = true)
	{
		var customization = bhal.ProjectConfiguration.Extensions.BuildExtension as ArduinoBuildSubsystemSettingsExtension ?? throw new Exception("The project configuration is missing the Arduino build settings extension");

		// LocateOnly means a build never triggers an install. A missing CLI is reported with an
		// error.
		var pathToExe = EnsureArduinoTools(AppDirectories.ArduinoToolIds.LocateOnly) ?? throw new Exception("Missing Arduino tools. Please try creating a new Arduino project via the project wizard to install them.");
		if (!File.Exists(pathToExe))
			throw new Exception(pathToExe);
		var sketchways = new ArduinoSettingsProvider();
		var buildPath = bhal.ExecutablePath;

		var fqbn = customization.BoardID;
		// Board properties are added to the FQBN as an extra colon-separated field when the joined
		// list is non-empty. For example, with an ID of "esp32:esp32:esp32" and the properties
		// PSRAM=enabled and FlashMode=qio, the result is
		// "esp32:esp32:esp32:PSRAM=enabled,FlashMode=qio".
		var boardProperties = SizeFormatter.Join(",", customization.Properties?.Entries?.Select(x => x.Key + "=" + x.Value));
		if (!string.IsNullOrEmpty(boardProperties))
			fqbn = fqbn + ":" + boardProperties;

		var args = new List<string>
		{
			"-compile", 
			"-logger=machine", 
			"-fqbn=" + fqbn,
			"-build-path", 
			buildPath
		};
		
		// Only a configuration-name override equal to "debug" in any letter case counts as Debug.
		// A missing override counts as Release.
		var isDebugConfiguration = bhal.BuildInfo?.ConfigurationNameOverride?.ToLower() == "debug";
		if (isDebugConfiguration)
		{
			// Each flag set in DebugUnoptimizedComponentTypes adds one name. Sketch and Libraries
			// together give "-unoptimize=sketch,libraries".
			var unoptimized = new List<string>();
			if ((customization.DebugUnoptimizedComponentTypes & ArduinoComponentType.Sketch) != 0)
				unoptimized.Add("sketch");
			if ((customization.DebugUnoptimizedComponentTypes & ArduinoComponentType.Core) != 0)
				unoptimized.Add("core");
			if ((customization.DebugUnoptimizedComponentTypes & ArduinoComponentType.Libraries) != 0)
				unoptimized.Add("libraries");

			if (unoptimized.Count > 0)
				args.Add("-unoptimize=" + string.Join(",", unoptimized.ToArray()));
		}
		if (this.Settings.EnableVerboseBuild)
			args.Add("-verbose");

		if (createOutputDir)
			Directory.CreateDirectory(buildPath);

		// The code-model file is requested only when a path is given, and in that case the build
		// is also limited to one job.
		if (codeModelPath != null)
		{
			args.Add("-code-model-file");
			args.Add(codeModelPath);
			args.Add("-jobs");
			args.Add("1");
		}

		// Expands the normal library folders through the project's variable transformer, which the
		// static CreateCompileCommand does not do. The ignore flag is passed along with them.
		args.AddRange(sketchways.ExpandRelevantLibraryDirectories(bhal.CommandTransformer, Settings.IgnoreNormalLibraryDirectories));
		
		// Each additional library folder is expanded and made absolute against the project folder
		// before it is emitted with -libraries.
		args.AddRange(ArduinoSettingsProvider.EnumerateDirectoriesForCommandLine(bhal.CommandTransformer, "-libraries", Settings.AdditionalLibraryDirectories.EnsureNotNull().Select(d => ResolveProjectPath(bhal, d)), null));

		var projectModeSettings = (bhal.ProjectSettings2.Project as ArduinoProjectSubsystemSettings)?.ProjectModeSettings;
		var explicitSources = projectModeSettings?.GetAllSketchFiles() ?? new List<string>();
		var mainSketch = projectModeSettings?.MainSketchFile;
		if (mainSketch != null)
		{
			// Remove returns true only when the main sketch is in the list. In that case it moves
			// to the front, and a main sketch that is not listed is never added.
			if (explicitSources.Remove(mainSketch))
				explicitSources.Insert(0,mainSketch);
		}

		// Explicit tool paths in the configuration take priority. Otherwise the package manager
		// picks them for the board, and if that lookup fails the error is logged and a warning
		// printed, but the build continues without tool-path prefs.
		var toolSelectionArgs = customization.ExplicitToolPaths;
		if (toolSelectionArgs == null)
		{
			try
			{
				toolSelectionArgs = ArduinoSettingsProvider.PackageManager.GetDependencyPaths(customization.BoardID);
			}
			catch (Exception ex)
			{
				Logger.ErrorLog.LogException(ex, "Failed to locate best tools for " + fqbn);
				_bhal.WriteLine("Failed to locate best tools for " + customization.BoardID + ": " + ex.Message, OutputLineType.Warning);
			}
        }

		if (_cachedCtagsArgs?.CliPath != pathToExe)
		{
			var extraBinDir = Directory.GetFiles(Path.GetDirectoryName(pathToExe),"ctags.exe", SearchOption.AllDirectories).FirstOrDefault();
			_cachedCtagsArgs = new CliToolInfo{CliPath = pathToExe,CtagsArgument = extraBinDir == null ? null : ("-prefs=runtime.tools.ctags.path="+AddQuoteIfNecessary(Path.GetDirectoryName(extraBinDir)))};
		}

		// Each tool becomes -prefs=runtime.tools.<key>.path=<value>. A key "avr-gcc" with the
		// value C:\t gives -prefs=runtime.tools.avr-gcc.path=C:\t.
		args.AddRange((toolSelectionArgs ?? new PropertyDictionary.KeyValue[0]).Select(v => "-prefs=runtime.tools." + v.Key + ".path=" + AddQuoteIfNecessary(v.Value)));
        args.Add(_cachedCtagsArgs?.CtagsArgument ?? "");
		args.AddRange(customization.ExtraBuildArgs.EnsureNotNull());
		
		string extraFlags = null;
		// Common macros are always used, joined by DebugOnly or ReleaseOnly depending on the
		// configuration.
		var extraPreprocessor = Settings.PreprocessorMacros.Common.EnsureNotNull().Concat((isDebugConfiguration ? Settings.PreprocessorMacros.DebugOnly : Settings.PreprocessorMacros.ReleaseOnly).EnsureNotNull()).ToArray();
		if (extraPreprocessor.Length > 0 || !Settings.ExtraCompilerFlags.IsNullOrEmpty())
		{
			// Quotes inside macros are escaped, so FOO="x" becomes -DFOO=\"x\". Compiler flags are
			// appended after the macros.
			var extraFlagsArray = extraPreprocessor.Select(x => "-D" + x.Replace("\"", "\\\"")).Concat(Settings.ExtraCompilerFlags.EnsureNotNull()).ToArray();
			extraFlags = "-prefs=com.dravidor.extraflags=\"" + string.Join(" ", extraFlagsArray) + "\" ";
		}

		// Sketch paths are made relative to the sketch subdirectory with forward slashes. With
		// "src" and lib\a.ino, the result is src/lib/a.ino.
		args.AddRange(explicitSources.Select(x => projectModeSettings?.SketchSubdirectory + "/" + x.Replace('\\', '/')));

		// extraFlags is added in front without going through Quote, so its own quotes and trailing
		// space are kept as they are.
		return new CommandLineAction { Command = pathToExe, Arguments = extraFlags + string.Join(" ", args.Select(Quote).ToArray()), WorkingDirectory = bhal.ProjectFolder };
	}

	public static string ResolveProjectPath(ProjectContext4 bhal, string path)
	{
		// Expands variables first, then makes relative results absolute. For example, "libs"
		// becomes <ProjectFolder>\libs.
		path = bhal.CommandTransformer.Transform(path);
		if (!PathUtils.IsAbsolutePath(path))
			path = Path.Combine(bhal.ProjectFolder, path);
		return path;
	}

	void IPostInitializable.ExportBuildVariables(VariableManager variables) => SetArduinoPlatform(variables);

	public void SetArduinoPlatform(VariableManager settings)
	{
		var customization = _bhal.ProjectConfiguration.Extensions.BuildExtension as ArduinoBuildSubsystemSettingsExtension;
		if (customization?.BoardID != null)
		{
			try
			{
				// Sets ARDUINO_PLATFORM to the second part of the board ID, for example "avr". A
				// malformed ID is logged and leaves the variable unset.
				settings.SetValue("ARDUINO_PLATFORM", ExtractBoardPlatform(customization.BoardID));
			}
			catch (Exception ex)
			{
				Logger.ErrorLog.LogException(ex, "failed to apply board ID");
			}
		}
	}

    public static bool IsEsptoolUpload(Dictionary<string, string> properties)
    {
		return properties.GetOrDefault("upload.tool") == "esptool_py";
    }

	public SpiffsImageBuilder GetSpiffsInfo(ProjectContext4 bhal, Dictionary<string,string> properties = null)
    {
		// Null properties skip the upload-tool check entirely. A platform that does not use
		// esptool gets a default struct, whose null MkspiffsDirectory makes IsUsable false.
		if (properties != null && !IsEsptoolUpload(properties))
			return default;

		var manager = new DebugContext(bhal.ProjectDirectory, ItemSortOrder.Default);
		// The data folder defaults to "data" under the project directory. Its name also sets the
		// image name, so "data" gives <ExecutablePath>\data.bin.
		var spiffsPlatform = manager.GetChildItem(Settings.SPIFFSDirectory ?? DefaultSpiffsDirectory);
		var answer = new SpiffsImageBuilder
		{
			SpiffsSource = spiffsPlatform,
			ImagePath = Path.Combine(bhal.ExecutablePath, Path.ChangeExtension(spiffsPlatform.FileName, ".bin")),
			MkspiffsDirectory = (properties != null ? properties.GetOrDefault("runtime.tools.mkspiffs.path") : null) ?? (bhal.BuildInfo?.ProjectSpecificInfo as ArduinoProjectIDEInfo)?.MKSPIFFSDirectory,
		};
		// The partition lookup runs only when mkspiffs is known and the data folder exists.
		// Otherwise PartitionSize stays 0.
		if (answer.MkspiffsDirectory != null && Directory.Exists(spiffsPlatform.FullPath))
		{
			try
			{
				// Exactly one *.partitions.bin must exist in the output folder. None, or more than
				// one, ends up as an error.
				var partitionsTable = Directory.GetFiles(bhal.ExecutablePath,"*.partitions.bin").SingleOrDefault() ?? throw new Exception("Could not locate the partition table in " + bhal.ExecutablePath + ". Build the project first.");
				var parsed = new PartitionTable(null, partitionsTable, false, null);
				// Selects the first data partition with subtype 0x82, which the error message
				// names as the SPIFFS partition. Its offset and size are then stored.
				var spiffsPartition = parsed.Partitions.FirstOrDefault(x =>
					x.Type == PartitionTable.PartitionType.data && x.Binary.SubType == 0x82) ?? throw new Exception("Could not locate the SPIFFS partition");
				answer.PartitionStart = spiffsPartition.Binary.Offset;
				answer.PartitionSize = spiffsPartition.Binary.Size;
			}
			catch (Exception ex)
			{
				// Failures are kept in the struct rather than thrown, so gathering the information
				// never fails. CreateMkspiffsCommand rethrows them when the command is actually
				// needed.
				answer.LookupError = ex;
			}
		}
		return answer;
	}

	public struct SpiffsImageBuilder
	{
		public ChildItemNode SpiffsSource;
		public string ImagePath, MkspiffsDirectory; 
		public uint PartitionStart, PartitionSize;
		internal Exception LookupError;

		public bool IsUsable => MkspiffsDirectory != null && SpiffsSource != null && Directory.Exists(SpiffsSource.FullPath);
		
		public CommandLineAction CreateMkspiffsCommand()
		{
			// The checks run in order: a missing tool, then a stored lookup error, then an unknown
			// size. A size of 0 means the partition lookup was skipped.
			if (MkspiffsDirectory == null)
				throw new Exception("The selected platform does not use MKSPIFFS");
			if(LookupError != null)
				throw LookupError;
			if (PartitionSize == 0)
				throw new Exception("Unknown SPIFFS partition size");
		// Produces -c "<data folder>" -s <partition size> "<image path>" for mkspiffs.exe in the
		// tool directory.
		return new CommandLineAction{Command = Path.Combine(MkspiffsDirectory,"mkspiffs.exe"),Arguments = $"-c \"{SpiffsSource.FullPath}\" -s {PartitionSize} \"{ImagePath}\""};
			}
    }

	class CliToolInfo
	{
		public string CliPath, CtagsArgument;
	}

}
