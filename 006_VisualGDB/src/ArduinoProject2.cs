/*
 * Defines an Arduino project type for the IDE. It keeps the board configurations, runs the Arduino
 * build step that writes a JSON code model, and turns that model into a build graph of sketch,
 * core and library nodes. That graph drives IntelliSense, up-to-date checks, programming, SPIFFS
 * uploads and the device terminal. Control runs from StartConfigureProcess to CodeModelLoader,
 * which builds the command that writes CodeModel.json and then parses it in LoadCodeModel into one
 * SourcesInfo. BuildProjectConfig and CreateSourceBarModel then consume that SourcesInfo. Program,
 * FillBuildInfo, the SPIFFS helpers and the header suggestions read its build variables and model
 * through the first entry of sourceItems, so they need a finished configuration run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Arduino;
using ZalmeZa.Commands;
using System.IO;
using MeldeTia.Tools;
using System.Threading;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.NewToolchainEngine;
using GalleRio.CppEngine;
using VisualKernelCore;
using System.Text.RegularExpressions;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB;
using System.Globalization;
using VisualGDB.ProjectEngine;
using VisualTTY.DeviceTerminal;
using FenteRel;

internal partial class ArduinoProject2 : ConfiguredProject, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor, IReadyCheck, IProjectWithNoHeaderDiscovery
{
	/// <summary>
	/// Maps a library source directory to the package dependency found for it. The cache belongs to
	/// the project rather than the loader, so each properties file is read once per project
	/// instance across all reconfigure runs.
	/// </summary>
	private readonly Dictionary<string, ArduinoDependencyCollection.Dependency> dependencyCache = new Dictionary<string, ArduinoDependencyCollection.Dependency>();
	/// <summary>
	/// Set in the constructor, which throws when the project settings are not Arduino settings, so
	/// later members can treat it as non-null.
	/// </summary>
	private ArduinoProjectSubsystemSettings arduinoSettings;
	private ProjectTreeRoot headerDiscovery;
	/// <summary>
	/// The same store is also published through the base Configurations property.
	/// </summary>
	private ConfigurationStore configurations;

	protected override string DefaultStatusText
	{
		get
		{
			return "Querying Arduino code model...";
		}
	}

	/// <summary>
	/// Shows the persisted VisualGDBConfiguration list as Debug/Release item pairs, one pair per
	/// distinct platform name. It raises Progress whenever items are added or removed.
	/// </summary>
	public class ConfigurationStore : IProgressSource, BuildConfigurationSet
	{
		private readonly ArduinoProject2 project;
		private readonly List<ConfigurationItem> configurationItems = new List<ConfigurationItem>();

		public IFileSource[] Items
		{
			get
			{
				// Returns a snapshot of the list. The ConfigurationItem array is handed out as
				// IFileSource[] through array covariance.
				var ps = configurationItems.ToArray();
				return ps;
			}
		}
		public ConfigurationStore(ArduinoProject2 project)
		{
			this.project = project;
			// Deduplicates by platform name. Two configurations named "Arduino Uno" yield only one
			// Debug/Release pair, built from the first of them. Configurations with a null
			// PlatformName get no items at all.
			var done = new HashSet<string>();
			foreach (var cfg in this.project.ProjectSettings2.Configurations)
			{
				if (cfg.PlatformName != null)
				{
					if (!done.Contains(cfg.PlatformName))
					{
						done.Add(cfg.PlatformName);
						configurationItems.Add(new ConfigurationItem(cfg, true));
						configurationItems.Add(new ConfigurationItem(cfg, false));
					}
				}
			}
		}
		/// <summary>
		/// Turns the board name into a platform name and stores the board ID and properties in the
		/// build extension. It then persists the configuration, adds its Debug and Release items,
		/// and asks for the configuration file to be rewritten.
		/// </summary>
		public void AddConfiguration(string boardId, string boardName, PropertyDictionary buildSettings, List<ConfigurationId> createdPlatforms)
		{
			var cfg = new VisualGDBConfiguration { PlatformName = ToPlatformDisplayName(boardName), BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension { BoardID = boardId, Properties = buildSettings }, DebugSettingsOverride = new EmbeddedDebugSubsystemSettings() };
			project.ProjectSettings2.Configurations.Add(cfg);
			AddItem(new ConfigurationItem(cfg, true), createdPlatforms);
			AddItem(new ConfigurationItem(cfg, false), createdPlatforms);
			project.RequestConfigurationFileUpdate();
		}

		/// <summary>
		/// Appends the item and raises Progress with its Key, such as "Debug|Arduino Uno". It also
		/// records the item's ConfigurationId in the caller's list.
		/// </summary>
		void AddItem(ConfigurationItem cfg, List<ConfigurationId> createdPlatforms)
		{
			configurationItems.Add(cfg);
			Progress?.Invoke(this, new ItemEventArgs() { Message = cfg.Key, Item = ItemEventArgs.Change.Added });
			createdPlatforms.Add(cfg.ConfigurationId);
		}

		/// <summary>
		/// The constructor uses this single Uno configuration when a project has none.
		/// </summary>
		public static List<VisualGDBConfiguration> CreateDefaultConfigurations()
		{
			return new List<VisualGDBConfiguration> {
				new VisualGDBConfiguration
				{
					PlatformName = "Arduino Uno",
					BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension
					{
						BoardID = "arduino:avr:uno",
					}
				},
			};
		}

		public event EventHandler<ItemEventArgs> Progress;
		/// <summary>
		/// Walks a snapshot because items are removed from the live list inside the loop. Both
		/// items of a matching configuration share one Configuration object, so the second Remove
		/// on the settings list finds nothing left to remove. A null build extension never matches
		/// a non-null board ID.
		/// </summary>
		public void RemoveBoard(string boardId, List<ConfigurationId> removedPlatforms)
		{
			foreach (var cfg in configurationItems.ToArray())
			{
				var pp = cfg.BuildSettings;
				if (pp?.BoardID == boardId)
				{
					configurationItems.Remove(cfg);
					project.ProjectSettings2.Configurations.Remove(cfg.Configuration);
					project.RequestConfigurationFileUpdate();
					Progress?.Invoke(this, new ItemEventArgs { Message = cfg.Key, Item = ItemEventArgs.Change.Removed });
					removedPlatforms.Add(cfg.ConfigurationId);
				}
			}
		}
	}

	/// <summary>
	/// One Debug or Release view of a configuration. The Debug and Release items made from the same
	/// configuration share its object, so edits through one are seen by the other.
	/// </summary>
	public class ConfigurationItem : IFileSource
	{
		private readonly bool isDebug;
		internal readonly VisualGDBConfiguration Configuration;

		public string Title
		{
			get
			{
				if (isDebug)
					return "Debug";
				return "Release";
			}
		}
		public string Description
		{
			get
			{
				return Configuration.PlatformName;
			}
		}
		public bool? IsEnabled
		{
			get
			{
				return isDebug;
			}
		}
		public string Key
		{
			get
			{
				// A Release item on platform "Arduino Uno" gives the key "Release|Arduino Uno",
				// the string carried by Progress events.
				return Title + "|" + Description;
			}
		}
		public ConfigurationId ConfigurationId
		{
			get
			{
				return new ConfigurationId(Title, Description);
			}
		}
		public ArduinoBuildSubsystemSettingsExtension BuildSettings
		{
			get
			{
				// Direct cast, so an extension of another type throws InvalidCastException, while
				// a null extension returns null.
				return (ArduinoBuildSubsystemSettingsExtension)Configuration.BuildSettingsExtension;
			}
		}
		public ConfigurationItem(VisualGDBConfiguration cfg, bool debug)
		{
			isDebug = debug;
			Configuration = cfg;
		}
	}

	/// <summary>
	/// Keeps a file-timestamp database named UpToDateChecklist.db in the build directory. The
	/// database is written after a build and checked by IsUpToDate.
	/// </summary>
	public static class UpToDateChecker
	{
		/// <summary>
		/// Records the project settings file, the files from the dependency files under the given
		/// directory, every file at the top level of each source directory, and the sketch and
		/// other project files. It saves all of this to the build directory. Any exception deletes
		/// the checklist instead, so a later check finds no file and reports the project out of
		/// date.
		/// </summary>
		public static void WriteUpToDateChecklist(string directory, ProjectContext4 context)
		{
			try
			{
				var database = new FileDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Linker);
				// Recording the settings file means any edit to the project settings makes the
				// project out of date.
				database.AddFileRecord(((ProjectInfo2)context).ProjectSettings2.SavedFileName, false, null);
				HashSet<string> sourceDirectories, otherFiles;
				// Only the returned source directories are used below. Their file lists are
				// recorded so that files added later can be spotted.
				DependencyFileLoader.LoadDependencyFiles(database, directory, context, out sourceDirectories, out otherFiles, true);
				foreach (var dir in sourceDirectories)
				{
					foreach (var file in Directory.GetFiles(dir))
						database.AddFileRecord(file, false, null);
				}

				var modeSettings = (((ProjectInfo2)context).ProjectConfiguration.Project as ArduinoProjectSubsystemSettings)?.ProjectModeSettings;
				if (modeSettings != null)
				{
					foreach (var sketch in modeSettings.GetAllSketchFiles())
						database.AddFileRecord(Path.Combine(context.ProjectFolder, modeSettings.SketchSubdirectory + "\\" + sketch), false, null);
					foreach (var file in modeSettings.OtherFiles)
						database.AddFileRecord(Path.Combine(context.ProjectFolder, file), false, null);
				}
				database.Save(Path.Combine(context.BuildDirectory, "UpToDateChecklist.db"), false, true);
			}
			catch
			{
				DeleteUpToDateChecklist(context.BuildDirectory);
			}
		}

		/// <summary>
		/// Returns false in each of these cases: the file is missing, the database is invalid, any
		/// recorded file's write time differs from the stored one (newer or older), a recorded
		/// source directory holds an unrecorded file or can't be listed, or there are fewer than 16
		/// records. For example, 20 records that all match, with no new files, give true; 10
		/// matching records give false.
		/// </summary>
		public static bool IsUpToDateChecklistValid(string directory)
		{
			string checklistFile = Path.Combine(directory, "UpToDateChecklist.db");
			if (!File.Exists(checklistFile))
				return false;
			var database = new FastDependencyDatabase(checklistFile);
			if (!database.IsValid)
				return false;

			// Paths are compared without regard to case, so a file recorded as "Main.cpp" still
			// matches "main.cpp" from the directory listing.
			var knownFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			int recordCount = 0;
			foreach (var record in database.AllData)
			{
				// A deleted file also fails here, because its reported write time no longer equals
				// the stored value.
				if (File.GetLastWriteTime(record.Key) != record.Value)
				{
					Logger.Logger4.Log("Arduino project is outdated due to " + record.Key);
					return false;
				}
				knownFiles.Add(record.Key);
				recordCount++;
			}

			// A source directory that was removed makes GetFiles throw. That case is logged and
			// reported as out of date.
			try
			{
				foreach (var dir in database.SourceDirectories)
				{
					foreach (var file in Directory.GetFiles(dir))
					{
						if (!knownFiles.Contains(file))
						{
							Logger.Logger4.Log("Arduino project is outdated due to new file: " + file);
							return false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "Failed to check for new sources in source directories");
				return false;
			}

			// A checklist with fewer than 16 records never counts as valid, so a nearly empty
			// database can't report the project as up to date.
			if (recordCount < 16)
			{
				Logger.Logger4.Log("Arduino project has too little dependency records: " + recordCount.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Best-effort removal. Every error is swallowed, so callers in catch blocks can't fail a
		/// second time.
		/// </summary>
		internal static void DeleteUpToDateChecklist(string directory)
		{
			try
			{
				string checklistFile = Path.Combine(directory, "UpToDateChecklist.db");
				if (File.Exists(checklistFile))
					File.Delete(checklistFile);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Uses the main sketch file, else the first sketch file, else throws. The name is combined
	/// with ProjectLocation, which is the project directory plus the sketch subdirectory.
	/// </summary>
	public string MainSketchPath
	{
		get
		{
			return Path.Combine(ProjectLocation.DisplayPath, SketchSettings.MainSketchFile ?? SketchSettings.GetAllSketchFiles().FirstOrDefault() ?? throw new Exception("The Arduino project contains no sketch files"));
		}
	}

	public ArduinoCodeModel CodeModel
	{
		get
		{
			// Throws when no configuration run has produced a SourcesInfo with a model.
			return sourceItems?.OfType<SourcesInfo>()?.FirstOrDefault()?.Model ?? throw new Exception("Arduino code model not defined");
		}
	}

	public ArduinoProject BuildContext
	{
		get
		{
			// Handler is assigned an ArduinoProject in the constructor, so this cast holds after
			// construction.
			return (ArduinoProject)Handler;
		}
	}

	public static bool ContainsSketchFile(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode embeddedProjectItem)
	{
		// A null node gives false.
		return embeddedProjectItem != null && embeddedProjectItem.Extensions.Contains(o);
	}
	public override DomainSpecificLanguageExtension LanguageExtension
	{
		get
		{
			// Any exception, such as missing sketch settings, makes the property return null
			// instead of an extension. The main sketch path is null when no main sketch is set. A
			// new header provider is created on each read.
			try
			{
				return new DomainSpecificLanguageExtension.Arduino
				{
					MainSketchPath = SketchSettings.MainSketchFile == null ? null : Path.Combine(Path.Combine(Path.GetDirectoryName(ProjectFilePath), SketchSettings.SketchSubdirectory), SketchSettings.MainSketchFile),
					PrototypeMacroName = z,
					HeaderProvider = new SuggestedHeaderProvider(this),
				};
			}
			catch
			{
				return null;
			}
		}
	}
	public override FilePath ProjectLocation
	{
		get
		{
			// Both path forms are the same: the project file's directory joined with the sketch
			// subdirectory. For example, project file Proj\App.vgdbproj with subdirectory "sketch"
			// gives Proj\sketch.
			return new FilePath(Path.Combine(Path.GetDirectoryName(ProjectFilePath), SketchSettings.SketchSubdirectory), Path.Combine(Path.GetDirectoryName(ProjectFilePath), SketchSettings.SketchSubdirectory), false);
		}
	}
	public override AdvancedProjectModeSettingsBase ProjectModeSettings
	{
		get
		{
			// ProjectModeSettings and SketchSettings return the same object, typed for the base
			// class and for this project respectively.
			return arduinoSettings.ProjectModeSettings;
		}
	}
	public ArduinoProjectModeSettings SketchSettings
	{
		get
		{
			return arduinoSettings.ProjectModeSettings;
		}
	}
	/// <summary>
	/// Handles one configure run. CreateBuildCommand runs the Arduino build subsystem, which writes
	/// CodeModel.json, and LoadCodeModel then parses that file into the single SourcesInfo the
	/// project consumes. StartConfigureProcess creates a new loader for each run.
	/// </summary>
	private class CodeModelLoader : ConfigurationProcess
	{
		private readonly ArduinoProject2 project;
		private readonly ArduinoBuildSubsystem buildSubsystem;
		private readonly string codeModelFile;

		public CodeModelLoader(ArduinoProject2 project, ICommandOutput output) : base(project.ActiveContext, project.ConfigurationLog, output, project.ProjectServices, null)
		{
			this.project = project;
			// Fails at construction when the active context's build subsystem is not the Arduino
			// one, before any command starts.
			buildSubsystem = project.ActiveContext.GetBuildSubsystemAs<ArduinoBuildSubsystem>(false) ?? throw new Exception("Unexpected build subsystem for the advanced Arduino project");
			// CreateBuildCommand passes this path to the build command as the place to write the
			// model, and LoadCodeModel reads the model back from it.
			codeModelFile = Context.BuildDirectory + "\\CodeModel.json";
		}

		private class SketchDependencyInliner
		{
			public void Process(ArduinoCodeModel model)
			{
				ProcessLibrary(model?.Core);
				ProcessLibrary(model?.Sketch);
				foreach (var lib in (model?.Libraries).EnsureNotNull())
				{
					ProcessLibrary(lib);
				}
			}
			void ProcessLibrary(ArduinoCodeModel.Library library)
			{
				foreach (var inv in (library?.Invocations).EnsureNotNull())
				{
					if (inv.Arguments != null)
					{
						for (int i = 0; i < inv.Arguments.Length; i++)
						{
							// Quotes are trimmed before the "@" test, so both "@opts" and
							// "\"@opts\"" are recognised.
							var arg = inv.Arguments[i]?.Trim('"');
							if (arg?.StartsWith("@") == true)
							{
								var fileContents = ReadResponseFile(arg.Substring(1));
								if (!fileContents.IsNullOrEmpty())
								{
									// Example: with arguments ["-c","@opts.txt","x.cpp"] and a
									// file holding "-DA" and "-DB", the result is
									// ["-c","-DA","-DB","x.cpp"]. The index moves past the
									// inserted lines, so they are not scanned again. An "@" inside
									// them is left as it is. A missing or empty file leaves the
									// original "@" argument in place.
									inv.Arguments = inv.Arguments.Take(i).Concat(fileContents).Concat(inv.Arguments.Skip(i + 1)).ToArray();
									i += fileContents.Length - 1;
								}
							}
						}
					}
				}
			}
			/// <summary>
			/// Caches results per path, including null for missing or unreadable files, so each
			/// response file is read at most once per inliner. LoadCodeModel creates one inliner
			/// per run.
			/// </summary>
			Dictionary<string, string[]> responseFileCache = new Dictionary<string, string[]>();
			string[] ReadResponseFile(string path)
			{
				if (!responseFileCache.TryGetValue(path, out var lines))
				{
					try
					{
						if (File.Exists(path))
							lines = File.ReadAllText(path).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ArraySelect(l => l.Trim());
					}
					catch { }
					responseFileCache[path] = lines;
				}
				return lines;
			}
		}

		/// <summary>
		/// Reads the model, expands response files, finds the output file and linker script, and
		/// checks that sketch invocations exist. It then puts the .ino.cpp invocation first and
		/// builds the graph: a root node for the sketch, a core node and one node per library. It
		/// also sets the toolchain, the debug-info flag and package dependencies. Any failure other
		/// than a rerun request returns a fallback SourcesInfo with the exception and a minimal
		/// graph.
		/// </summary>
		protected override TargetGroup[] LoadCodeModel(IEnumerable<string> output)
		{
			try
			{
				if (!File.Exists(codeModelFile))
					throw new Exception($"Missing {codeModelFile}");

				var data = (ArduinoCodeModel)JsonDeserializer.ReadValue(typeof(ArduinoCodeModel), JsonParser.Parse(File.ReadAllText(codeModelFile)), false);
				new SketchDependencyInliner().Process(data);
				var entry = new SourcesInfo(data);
				entry.Toolchain = new DebugContext(Context.ProjectFolder, ItemSortOrder.c);
				var targetFile = (string)null;

				// The loop stops before the last argument so that i + 1 is always valid. It ends
				// at the first "-o", so a "-T" after it is not seen. Example:
				// ["gcc","-Tld.x","-o","out.elf"] gives linker script "ld.x" and target "out.elf".
				var linkerCommandLine = SizeFormatter.SplitCommandLine(data.LinkerCommandLine);
				for (int i = 0; i < linkerCommandLine.Length - 1; i++)
				{
					var chunk = linkerCommandLine[i].Trim('"');
					if (chunk == "-o")
					{
						targetFile = linkerCommandLine[i + 1];
						break;
					}
					if (chunk == "-T")
						entry.LinkerScript = linkerCommandLine[i + 1].Trim(' ', '\"');
					else if (chunk.StartsWith("-T"))
						entry.LinkerScript = chunk.Substring(2).Trim();
				}
				if (targetFile == null)
					targetFile = GetDefaultTargetFile();

				// With no sketch invocations, the code looks for the opt file the build expects at
				// build.path/sketch/<build.opt.name>. If that file is absent, it creates it empty
				// and throws RerunRequiredException so the configuration runs again. Otherwise the
				// run fails and falls through to the fallback below.
				if ((data.Sketch?.Invocations?.Length ?? 0) == 0)
				{
					var patch = false;
					try
					{
						var optName = data.BuildProperties.FirstOrDefault(r => r.Key == "build.opt.name")?.Value;
						var arduinoExpectedLocation = data.BuildProperties.FirstOrDefault(r => r.Key == "build.path")?.Value;
						if (optName != null && arduinoExpectedLocation != null)
						{
							var optFile = Path.Combine(Path.Combine(arduinoExpectedLocation, "sketch"), optName);
							if (!File.Exists(optFile))
							{
								Directory.CreateDirectory(Path.GetDirectoryName(optFile));
								File.WriteAllText(optFile, "");
								patch = true;
							}
						}
					}
					catch { }
					if (patch)
						throw new ConfigurationProcess.RerunRequiredException();
					throw new Exception("Arduino code model did not report any sketch sources");
				}

				// The first sketch invocation supplies the compile arguments for every sketch file
				// in CreateSketchInputs, so the .ino.cpp invocation is moved to the front. If none
				// ends in ".ino.cpp", the first one whose file name contains ".ino." is used.
				// Example: [a.cpp, s.ino.cpp, b.cpp] becomes [s.ino.cpp, a.cpp, b.cpp].
				if (data.Sketch.Invocations.Length > 1 && !data.Sketch.Invocations[0].InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase))
				{
					var ino = data.Sketch.Invocations.FirstOrDefault(a => a.InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase));
					if (ino == null)
						ino = data.Sketch.Invocations.FirstOrDefault(a => PathHelper.GetFileName(a.InputFile).ContainsInsensitive(".ino."));
					if (ino != null)
						data.Sketch.Invocations = data.Sketch.Invocations.Except(new[] { ino }).PrependSlow(ino).ToArray();
				}

				// The root node's output is the linked file with quotes stripped. Its inputs are
				// the sketch files, and its graph lists the project's other files as outputs.
				var target = new BuildGraph.BuildNode
				{
					Arguments = linkerCommandLine.ToArray(),
					IsVisited = false,
					Output = entry.Toolchain.GetChild(StripQuotes(targetFile)),
					Inputs = CreateSketchInputs(entry.Toolchain, data.Sketch.Invocations.First(), data) ?? new List<BuildGraph.BuildInput>(),
					Graph = new SketchBuildGraph
					{
						Outputs = project.SketchSettings.OtherFiles.Select(a => entry.Toolchain.GetChild(a)).ToArray(),
					}
				};

				// Each remaining invocation becomes an extra input only if a file with the same
				// name exists in the sketch subdirectory. Its object file is the input path plus
				// ".o". Errors are logged and that invocation is skipped.
				foreach (var inv in data.Sketch.Invocations.Skip(1))
				{
					try
					{
						var file = entry.Toolchain.GetChild(project.SketchSettings.SketchSubdirectory + "/" + PathHelper.GetFileName(inv.InputFile));
						if (!File.Exists(file.FullPath))
							continue;
						var compiler = new BuildGraph.BuildCommand(file, entry.Toolchain.GetChild(inv.InputFile + ".o"), inv.Arguments);
						target.Inputs.Add(new BuildGraph.BuildInput(compiler));
					}
					catch (Exception ex)
					{
						Logger.ErrorLog.LogException(ex, "failed to parse additional Arduino inputs");
					}
				}
				entry.BuildGraph = new BuildGraph();

				// Nodes are keyed by their output. A later library with the same output replaces
				// the earlier one in the dictionary.
				entry.BuildGraph.Nodes[target.Output] = target;
				entry.RootNode = target;

				if (data.Core != null)
				{
					var core = CreateLibraryNode(data.Core, true);
					entry.BuildGraph.Nodes[core.Output] = core;
					entry.CoreNode = core;
				}

				foreach (var lib in data.Libraries.EnsureNotNull())
				{
					var core = CreateLibraryNode(lib, false);
					entry.BuildGraph.Nodes[core.Output] = core;
				}

				// This is null when no compiler name ending in -gcc, -g++ or -gxx was found.
				entry.ManagedTool = ArduinoProject2.CreateToolchain(data, Context.ProjectFolder);
				bool hasDebugInfo = false;
				// Any sketch argument starting with "-g", such as "-g" or "-ggdb", counts as debug
				// info. If none is found, CreateSourceBarModel offers the build-settings fix bar.
				foreach (var invocation in data.Sketch.Invocations.EnsureNotNull())
				{
					foreach (var arg in invocation.Arguments.EnsureNotNull())
					{
						if (arg.StartsWith("-g"))
						{
							hasDebugInfo = true;
							break;
						}
					}
				}
				entry.NoDebugInfo = !hasDebugInfo;

				// Adds a platform dependency when the runtime platform path matches an installed
				// package path, compared without case after normalisation. Libraries outside that
				// platform directory are added through the per-directory cache, and only entries
				// whose key has a name are kept. Any exception leaves Dependencies unset, so
				// CreateSourceBarModel writes no dependency file.
				try
				{
					var packages = new ArduinoDependencyCollection();
					string runtimePath = data.BuildProperties?.FirstOrDefault(a => a.Key == "runtime.platform.path")?.Value;
					if (runtimePath != null)
					{
						runtimePath = Path.GetFullPath(runtimePath);
						ArduinoSettingsProvider.PackageManager.RefreshInstalledPackages(false);
						var pkg = ArduinoSettingsProvider.PackageManager.InstalledPackagePaths.FirstOrDefault(a => a.Value != null && StringComparer.InvariantCultureIgnoreCase.Compare(PathUtils.NormalizePath(a.Value), runtimePath) == 0);
						var key = pkg.Key;
						if (key.Name != null)
							packages.Dependencies.Add(new ArduinoDependencyCollection.Dependency { Key = key, Type = ArduinoDependencyCollection.DependencyType.Platform });
					}
					foreach (var library in data.Libraries.EnsureNotNull())
						if (library.SourceDirectory != null && (runtimePath == null || !PathUtils.IsPathInside(library.SourceDirectory, runtimePath)))
						{
							var dep = project.dependencyCache.GetOrInsert(library.SourceDirectory, a => GetLibraryDependency(library));
							if (dep.Key.Name != null)
								packages.Dependencies.Add(dep);
						}
					entry.Dependencies = packages;
				}
				catch
				{ }

				return new[] { entry };
			}
			catch (ConfigurationProcess.RerunRequiredException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Writes the error and the tool output to the log, except lines starting with
				// "===", which are structured lines that ArduinoOutputParser handles.
				Output?.Write("Failed to parse code model from " + codeModelFile + ":" + ex.ToString(), false, null);
				if (Output != null)
				{
					Output.Write("Compiler output:", false, null);
					foreach (var l in output)
						if (!l.StartsWith("==="))
							Output.Write(l, false, null);
				}
				// The fallback has no model and keeps the exception. It lists outdated packages
				// when any are found, which brings up the cleanup bar. Its root node has no
				// arguments, the default target, and sketch inputs compiled without model
				// arguments, so the sketch tree still appears.
				var failed = new SourcesInfo(null);
				failed.Toolchain = new DebugContext(Context.ProjectFolder, ItemSortOrder.c);
				failed.LoadException = ex;
				try
				{
					var index = new PackageIndex(ArduinoSettingsProvider.GetGlobalSettings(), null);
					var packages = index.GetOutdatedPackages();
					if (packages.Length > 0)
						failed.OutdatedPackages = packages.ToArray();
				}
				catch (Exception ex2)
				{
					Logger.ErrorLog.LogException(ex2, "failed to locate outdated packages");
				}

				var target = new BuildGraph.BuildNode
				{
					Arguments = new string[0],
					IsVisited = false,
					Output = failed.Toolchain.GetChild(GetDefaultTargetFile()),
					Inputs = CreateSketchInputs(failed.Toolchain, null, null) ?? new List<BuildGraph.BuildInput>(),
					Graph = new SketchBuildGraph
					{
						Outputs = project.SketchSettings.OtherFiles.Select(a => failed.Toolchain.GetChild(a)).ToArray(),
					}
				};

				failed.BuildGraph = new BuildGraph();
				failed.BuildGraph.Nodes[target.Output] = target;
				failed.RootNode = target;
				return new[] { failed };
			}
		}
		/// <summary>
		/// Reads the library's expected properties file and builds a library dependency from its
		/// author, name and version entries. A missing file or any error returns the default value.
		/// </summary>
		ArduinoDependencyCollection.Dependency GetLibraryDependency(ArduinoCodeModel.Library library)
		{
			try
			{
				if (File.Exists(library.ExpectedPropertiesFile))
				{
					var dict = PackageListViewModel.ReadDictionary(library.ExpectedPropertiesFile);
					return new ArduinoDependencyCollection.Dependency { Type = ArduinoDependencyCollection.DependencyType.Library, Key = new ArduinoPackageTypes.PackageKey(dict.GetOrDefault("author"), dict.GetOrDefault("name"), dict.GetOrDefault("version")) };
				}
			}
			catch { }
			return default;
		}
		/// <summary>
		/// Makes sure the build directory exists, asks the build subsystem for a command that
		/// writes the code model file, and runs the transformed command asynchronously. When Output
		/// supplies a sink, each received line is passed to it with a flag for stderr, and the sink
		/// is disposed when the process exits.
		/// </summary>
		protected override ConfigurationProcess.RunningCommand CreateBuildCommand(ControllerBase controller)
		{
			Directory.CreateDirectory(Context.BuildDirectory);
			var runner = buildSubsystem.CreateBuildCommand(Context, codeModelFile, true);
			runner = Context.CommandTransformer.t(runner, true);
			var runnerObj = new AsyncCommandRunner(runner, controller, null, false, null, false);

			var b = Output?.Execute(runner, null);
			if (b != null)
			{
				runnerObj.LineReceived += (ReceiveSource type, string line) => b.Remove(line, type == ReceiveSource.Stderr2);
				runnerObj.ProcessExited += index => b.Dispose();
			}

			runnerObj.Start();
			return new ConfigurationProcess.LocalRunningCommand(runnerObj);
		}
		string GetDefaultTargetFile()
		{
			// The output directory is the project folder joined with the macro-expanded output
			// subdirectory. The file name is the main sketch's file name plus ".elf", or
			// "output.elf" when no main sketch is set.
			var budSettings = (((ProjectInfo2)Context).ProjectConfiguration.Build as ArduinoBuildSubsystemSettings) ?? throw new Exception("The project configuration is missing the Arduino build settings");
			var actionRoot = Path.Combine(Context.ProjectFolder, Context.CommandTransformer.ExpandMacros(budSettings.OutputSubdirectory));
			var mainSketch = project.SketchSettings.MainSketchFile;
			var targetFile = Path.Combine(actionRoot, (PathHelper.GetFileName(mainSketch) ?? "output") + ".elf");
			return targetFile;
		}
		/// <summary>
		/// Writes only when the content differs. Unchanged generated headers keep their timestamps,
		/// so builds and parsing don't see a change that isn't there.
		/// </summary>
		static void WriteIfChanged(StringWriter file, string path)
		{
			string text = file.ToString();
			if (!File.Exists(path) || File.ReadAllText(path) != text)
				File.WriteAllText(path, text);
		}

		/// <summary>
		/// Writes GeneratedPrototypes.h, which defines a macro whose body lists every prototype,
		/// each line ending in a backslash. The blank line after the list ends the macro, and with
		/// no prototypes the macro is empty. Each sketch file then gets a context header and a
		/// compile rule that uses "-include" with that header, followed by the first invocation's
		/// arguments.
		/// </summary>
		List<BuildGraph.BuildInput> CreateSketchInputs(DebugContext context, ArduinoCodeModel.GCCInvocation firstInvocation, ArduinoCodeModel data)
		{
			var result = new List<BuildGraph.BuildInput>();
			var actionDir = Context.BuildDirectory;
			var headerFile = Path.Combine(actionDir, "GeneratedPrototypes.h");
			using (var file = new StringWriter())
			{
				file.WriteLine("//This file is generated by VisualKernel and is used to get accurate IntelliSense");
				file.WriteLine("#pragma once");
				file.WriteLine("#include <Arduino.h>");
				file.WriteLine();
				file.WriteLine("#define DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES \\");
				foreach (var s in (data?.Prototypes).EnsureNotNull())
					file.WriteLine("\t" + s.Prototype + " \\");
				file.WriteLine();
				WriteIfChanged(file, headerFile);
			}

			using (var file = new StringWriter())
			{
				file.WriteLine("#pragma once");
				file.WriteLine("#include \"" + headerFile.Replace('\\', '/') + "\"");
				file.WriteLine();
				int index = 0;
				foreach (var sketch in project.SketchSettings.GetAllSketchFiles())
				{
					var input = context.GetChild(project.SketchSettings.SketchSubdirectory + "/" + sketch);
					// The index is formatted with two digits. The first sketch "Blink.ino" gets
					// "context_00_Blink.h".
					var compilerInputFile = Path.Combine(actionDir, string.Format("context_{0:d2}_{1}.h", index, PathHelper.GetFileNameWithoutExtension(sketch)));
					var entry = new BuildGraph.BuildInput
					{
						Input = input,
						Rule = new BuildGraph.BuildCommand(input, input.WithFileName(input.FileName + ".o"), new[] { "-include", compilerInputFile }.Concat((firstInvocation?.Arguments).EnsureNotNull())),
					};
					Logger.ErrorLog.Log($"Attaching {compilerInputFile} to {input}...");
					result.Add(entry);
					// The header is written before the current sketch's include line is added.
					// Each context header therefore holds the prototypes header plus only the
					// sketches before it. For [A.ino, B.ino], context_00_A.h includes no sketch
					// and context_01_B.h includes A.ino.
					WriteIfChanged(file, compilerInputFile);
					file.WriteLine("#include \"" + input.FullPath.Replace('\\', '/') + "\"");
					index++;
				}
			}
			return result;
		}
		/// <summary>
		/// Recursively lists the headers under the library's source directory, with quotes
		/// stripped, as the library's outputs. Each compiler invocation becomes one input rule. The
		/// output is the archive file, or "__implicit_&lt;name&gt;.a" when there is none.
		/// </summary>
		BuildGraph.BuildNode CreateLibraryNode(ArduinoCodeModel.Library library, bool isCore)
		{
			var context = new DebugContext(library.SourceDirectory, ItemSortOrder.c);
			var headers = new List<ChildItemNode>();
			try
			{
				foreach (var f in Directory.GetFiles(StripQuotes(library.SourceDirectory), "*.*", SearchOption.AllDirectories))
					if (ProjectBase.IsHeaderFile(f))
						headers.Add(context.GetChild(f));
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "Failed to discover headers for " + library.Name);
			}
			var result = new BuildGraph.BuildNode
			{
				IsVisited = true,
				Inputs = library.Invocations?.Select(inv => new BuildGraph.BuildInput
				{
					Input = context.GetChild(inv.InputFile),
					Rule = new BuildGraph.BuildCommand(context.GetChild(StripQuotes(inv.InputFile)), context.GetChild(StripQuotes(inv.ObjectFile)), inv.Arguments.EnsureNotNull())
				}).ToList() ?? new List<BuildGraph.BuildInput>(),
				Graph = new LibraryInfo
				{
					IsCore = isCore,
					a = library,
					Outputs = headers.ToArray()
				},
				Output = string.IsNullOrEmpty(library.ArchiveFile) ? context.GetChild("__implicit_" + library.Name + ".a") : context.GetChild(StripQuotes(library.ArchiveFile))
			};
			return result;
		}
	}

	/// <summary>
	/// Throws unless the settings are Arduino settings. It gives the project a new GUID and saves
	/// when the GUID is missing, and adds the default Uno configuration and saves when no
	/// configuration exists. Both steps come before ConfigurationStore, which reads the
	/// configuration list. The registry value is set to 1 only when absent, and errors there are
	/// ignored.
	/// </summary>
	public ArduinoProject2(Images project, VisualGDBProjectSettings2 settings) : base(project, settings)
	{
		arduinoSettings = ProjectSettings2.Project as ArduinoProjectSubsystemSettings;
		if (arduinoSettings == null)
			throw new Exception(ProjectSettings2.SavedFileName + " is not an Arduino-based project");

		headerDiscovery = new ProjectTreeRoot(this);
		if ((arduinoSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
		{
			if (arduinoSettings.ProjectModeSettings == null)
				arduinoSettings.ProjectModeSettings = new ArduinoProjectModeSettings();
			arduinoSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			ProjectSettings2.SaveOrThrow();
		}
		if ((settings.Configurations?.Count ?? 0) == 0)
		{
			settings.Configurations = ConfigurationStore.CreateDefaultConfigurations();
			ProjectSettings2.SaveOrThrow();
		}

		configurations = new ConfigurationStore(this);
		Configurations = configurations;
		Handler = new ArduinoProject(this);
		try
		{
			var key = HostHelpers.OpenSettingsKey(true);
			if (key.GetValue("LoadArduinoPackageLists") == null)
				key.SetValue("LoadArduinoPackageLists", 1);
		}
		catch
		{ }
	}
	public override void OnConfigurationInvalidated(ConfigurationInvalidatedProjectArgs e)
	{
		base.OnConfigurationInvalidated(e);
		// Open files are reparsed after every invalidation.
		e.ReparseOpenFiles = true;
	}

	/// <summary>
	/// Starts from the saved terminal settings, or new ones, and fills in the COM port, prompting
	/// for it if it is empty. It then takes the reset sequence from the build info. Errors are
	/// reported to the user rather than thrown.
	/// </summary>
	public override void OpenDeviceTerminal()
	{
		try
		{
			DeviceTerminalSettings terminalSettings = ProjectSettings2.DeviceTerminalSettings ?? new DeviceTerminalSettingsEx();
			ApplyDeviceTerminalSettings(ref terminalSettings, ProjectSettings2, true);
			var buildInfo = new IDELevelProjectInfoForDebugging();
			FillBuildInfo(null, buildInfo);
			HostHelpers.AppServices.ProjectRegistry.ConfigureTerminal(terminalSettings, ProjectSettings2, buildInfo?.RawTerminalResetSequence, ActiveContext?.CommandTransformer);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}

	public static string ToPlatformDisplayName(string boardName)
	{
		// The valid-name conversion comes first, and then every "." becomes a space.
		return PathUtils.MakeValidName(boardName, PathUtils.NameKind.CMakeIdentifier).Replace(".", " ");
	}

	/// <summary>
	/// Runs only when the project is out of date. The caller's wasRebuilt value decides, or the
	/// user is asked when it is null. Yes builds the solution with Program as the continuation and
	/// returns. No programs the current binary. Cancel does nothing. An up-to-date project is
	/// programmed at once.
	/// </summary>
	public void BuildAndProgram(bool? wasRebuilt = null)
	{
		if (!IsUpToDate(false, null))
		{
			DialogResult r;
			if (wasRebuilt.HasValue)
				r = wasRebuilt.Value ? DialogResult.Yes : DialogResult.No;
			else
				r = MessageDialogs.AskYesNoCancel(Path.GetFileNameWithoutExtension(ProjectFilePath) + " has changed since last build. Do you want to build it before programming?");
			switch (r)
			{
				case DialogResult.No:
					break;  //Continue to programming
				case DialogResult.Yes:
					HostHelpers.AppServices.ProjectRegistry.ProjectCollection.BuildSolution(Program);
					return;
				case DialogResult.Cancel:
					return;
			}
		}
		Program();
	}
	/// <summary>
	/// Needs the build variables of the first SourcesInfo and throws inside the try block without
	/// them. The using scope around the COM port covers the whole upload. Success is shown once,
	/// and then the terminal opens if the settings request it.
	/// </summary>
	void Program()
	{
		try
		{
			var prop = (sourceItems?.FirstOrDefault()) as SourcesInfo;
			var properties = prop?.BuildVariables;
			if (properties == null)
				throw new Exception("Failed to obtain Arduino build property dictionary for this project");
			var cmd = ArduinoProgrammingTool.CreateLaunchInfo(ActiveContext, properties);
			cmd.EnsureComPort();

			using (HostHelpers.AppServices.ProjectRegistry?.GetNullDisposable(cmd.ResolvedComPort))
			{
				var theAction = cmd.ToCommandLineAction(true);
				ProcessTaskRunner.RunCommandWithProgress(theAction, "Uploading sketch file...", "Failed to upload the compiled sketch", null);
			}
			MessageDialogs.ShowInfoOnce("Arduino sketch has been successfully uploaded.", ref HostHelpers.AppServices.AppSettings.Embedded.Other.ConfirmMemoryProgramming);
			if (ProjectSettings2.DeviceTerminalSettings?.ShowAfterProgramming ?? false)
				OpenDeviceTerminal();
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}
	static string StripQuotes(string text)
	{
		// Removes every double quote, not just the surrounding ones. A null argument throws.
		return text.Replace("\"", "");
	}
	/// <summary>
	/// The first name found in the dictionary wins. Its value is re-substituted while it still
	/// contains "{", for at most 100 passes, and then returned with whatever remains. Example:
	/// "compiler.path"="{runtime.tools.path}/bin/" and "runtime.tools.path"="/t" resolve to
	/// "/t/bin/".
	/// </summary>
	static bool TryResolveVariable(Dictionary<string, string> properties, string[] names, out string result)
	{
		foreach (var n in names.EnsureNotNull())
		{
			if (properties.TryGetValue(n, out result))
			{
				int rec = 0;
				while (result.Contains("{"))
				{
					if (rec >= 100)
						break;
					result = StringSubstitution.Substitute(result, StringSubstitution.Braces, properties, null, null);
					rec++;
				}
				return true;
			}
		}
		result = null;
		return false;
	}
	/// <summary>
	/// Scans the invocations of the sketch, the core and the libraries. The extension is stripped
	/// from each compiler path: "…/bin/avr-gcc.exe" gives "avr-gcc." and then "…/bin/avr-gcc" after
	/// trimming the dot. Names ending in -gcc fill GCC, and -g++ or -gxx fill GXX. A missing one is
	/// copied from the other, and Location is two directories above the compiler. When neither is
	/// found the method returns null.
	/// </summary>
	public static ManagedToolchain CreateToolchain(ArduinoCodeModel model, string directory)
	{
		var toolchain = new CustomToolchain { Toolchain = new ToolchainDefinition(false) };
		foreach (var library in new[] { model.Sketch, model.Core }.Concat(model.Libraries.EnsureNotNull()).WhereNotNull())
		{
			foreach (var invocation in library.Invocations.EnsureNotNull())
			{
				try
				{
					var gcc = Path.ChangeExtension(invocation.GCC, "").TrimEnd('.');
					if (gcc.EndsWith("-gcc"))
						toolchain.Toolchain.GCC = gcc;
					else if (gcc.EndsWith("-g++") || gcc.EndsWith("-gxx"))
						toolchain.Toolchain.GXX = gcc;
					if (toolchain.Toolchain.GCC != null && toolchain.Toolchain.GXX != null)
						break;
				}
				catch (Exception ex)
				{
					Logger.Logger4.LogException(ex, "failed to detect GCC");
				}
			}
		}
		if (toolchain.Toolchain.GCC != null || toolchain.Toolchain.GXX != null)
		{
			if (toolchain.Toolchain.GCC == null)
				toolchain.Toolchain.GCC = toolchain.Toolchain.GXX;
			if (toolchain.Toolchain.GXX == null)
				toolchain.Toolchain.GXX = toolchain.Toolchain.GCC;
			toolchain.Toolchain.Location = Path.GetDirectoryName(Path.GetDirectoryName(toolchain.Toolchain.GCC));
			return new ManagedToolchain(toolchain, new ToolchainSource.Other(directory), HostFormatter.GetIdentity(null));
		}
		return null;
	}
	public static ArduinoProjectIDEInfo BuildIdeInfo(Dictionary<string, string> props, ManagedToolchain computedToolchain)
	{
		// Missing or unparsable upload sizes leave FLASH and RAM at 0.
		var result = new ArduinoProjectIDEInfo { ArduinoVariables = PropertyDictionary.MakePropertyDictionary(props) };
		var vars = KnownFiles.ArduinoDeviceIds.Value.VariableNames;
		int flash, ram;
		int.TryParse(props.GetOrDefault(vars.MaximumUploadSize), out flash);
		int.TryParse(props.GetOrDefault(vars.MaximumUploadDataSize), out ram);
		result.FLASHSize = flash;
		result.RAMSize = ram;
		if (TryResolveVariable(props, vars.CompilerCommand, out var command) && TryResolveVariable(props, vars.CompilerPath, out var dir))
		{
			result.ToolchainBinaryDir = dir;
			var file = PathHelper.ChangeExtension(command, "");
			// Removing three characters from a name ending in -gcc or -g++ keeps the trailing
			// dash, so "avr-gcc" gives the prefix "avr-".
			if (file.EndsWith("-gcc") || file.EndsWith("-g++"))
			{
				result.ToolchainPrefix = file.Substring(0, file.Length - 3);
			}
			else if (PathUtils.GetFileName(file)?.EndsWith("stm8", StringComparison.InvariantCultureIgnoreCase) ?? false)
			{
				result.ToolchainSubtype = ToolchainSubtype.CXSTM8;
			}
		}
		else if (computedToolchain != null && computedToolchain.ComputedToolchain?.GCC != null)
		{
			try
			{
				var fullPath = Path.GetFullPath(computedToolchain.ComputedToolchain.GCC);
				var actualDir = Path.GetDirectoryName(fullPath);
				var file = PathHelper.ChangeExtension(Path.GetFileName(fullPath), "");
				result.ToolchainBinaryDir = actualDir;
				if (file.EndsWith("-gcc") || file.EndsWith("-g++"))
					result.ToolchainPrefix = file.Substring(0, file.Length - 3);
			}
			catch (Exception ex)
			{
				Logger.ErrorLog.LogException(ex, "failed to analyze gcc path");
			}
		}
		// The mkspiffs directory is set only for esptool-based uploads that also define the
		// looked-up property.
		if (ArduinoBuildSubsystem.IsEsptoolUpload(props) && props.TryGetValue(m1, out var dir2))
			result.MKSPIFFSDirectory = dir2;
		return result;
	}
	/// <summary>
	/// Adds project info only when the first SourcesInfo has build variables. The terminal reset
	/// sequence is set only on debugging info objects.
	/// </summary>
	protected override void FillBuildInfo(IFileSource configuration, IDELevelProjectInfoForBuilding result)
	{
		base.FillBuildInfo(configuration, result);
		var prop = (sourceItems?.FirstOrDefault()) as SourcesInfo;
		if (prop != null && prop.BuildVariables != null)
		{
			var info = BuildIdeInfo(prop.BuildVariables, prop.ManagedTool);
			result.ProjectSpecificInfo = info;
			if (result is IDELevelProjectInfoForDebugging withExecutable)
				withExecutable.RawTerminalResetSequence = ArduinoProjectSubsystem.GetTerminalResetSequence(info);
			result.KnownLinkerScript = new LinkerScriptInfo(prop.LinkerScript, null);
		}
	}

	/// <summary>
	/// Starts the build-and-program flow and then reports ready.
	/// </summary>
	public bool IsReady()
	{
		BuildAndProgram(null);
		return true;
	}
	/// <summary>
	/// Polls every 100 ms while a configure run is in progress. A signalled stop handle throws
	/// OperationCanceledException.
	/// </summary>
	public override void WaitForCodeModel(VirtualProjectBuildType buildType, IFileSource project, IBuildOutputSink callback, WaitHandle stopSignal, BuildEventArgs caller)
	{
		if (IsConfiguring)
		{
			callback.WriteLine("Waiting for code model update to complete...", OutputLineType.Raw);
			while (IsConfiguring)
				if (stopSignal.WaitOne(100))
					throw new OperationCanceledException();
		}
		base.WaitForCodeModel(buildType, project, callback, stopSignal, caller);
	}
	/// <summary>
	/// Acts only on Arduino build settings that have an extension. A missing connection becomes
	/// serial, and other connection types are left alone. An empty COM port triggers a prompt when
	/// requireComPortName is true and stored in the extension; otherwise the method throws.
	/// </summary>
	public static void ApplyDeviceTerminalSettings(ref DeviceTerminalSettings terminalSettings, VisualGDBProjectSettings2 projectSettings, bool requireComPortName = false)
	{
		if (projectSettings.Build is ArduinoBuildSubsystemSettings bld)
			if (bld.Extension is ArduinoBuildSubsystemSettingsExtension ext)
			{
				if (terminalSettings.Connection == null)
					terminalSettings.Connection = new DeviceTerminalSettings.ConnectionSettings.Serial();
				if (terminalSettings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial s)
				{
					if (string.IsNullOrEmpty(ext.COMPort))
					{
						if (requireComPortName)
							ext.COMPort = ArduinoProgrammingTool.PromptForComPort();
						else
							throw new Exception("Please specify the Arduino COM port on the Arduino Project settings page of VisualKernel Project Properties.");
					}
					s.ComPortName = ext.COMPort;
				}
			}
	}

	/// <summary>
	/// Expands macros in the global library directories with a temporary project context. It adds
	/// the project's extra directories resolved against the project, normalises all paths, and
	/// disposes the context.
	/// </summary>
	public string[] GetLibraryDirectories()
	{
		var settings = ArduinoSettingsProvider.GetGlobalSettings();
		using (var context = CreateProjectInfo())
		{
			var platformIncludes = settings.LibraryDirectories.Select(((ProjectContext4)context).CommandTransformer.ExpandMacros);
			return platformIncludes.Concat(((ArduinoBuildSubsystemSettings)ProjectSettings2.Build).AdditionalLibraryDirectories.EnsureNotNull().Select(a => ArduinoBuildSubsystem.ResolveProjectPath(context, a))).Select(PathUtils.NormalizePath).ToArray();
		}
	}

	public void AddLibraryDirectory(string dir)
	{
		// Stored relative to the project directory, appended last, and persisted through a
		// configuration file update.
		var rp = PathUtils.GetRelativePath(PathUtils.GetDirectoryName(ProjectFilePath), dir, false);
		var bld = (ArduinoBuildSubsystemSettings)ProjectSettings2.Build;
		bld.AdditionalLibraryDirectories = bld.AdditionalLibraryDirectories.EnsureNotNull().AppendSlow(rp).ToArray();
		RequestConfigurationFileUpdate();
	}

	public void SetMainSketch(string path)
	{
		// The project is marked unsaved even when no sketch matches the path.
		HasUnsavedChanges = true;
		var existing = SketchSettings.GetAllSketchFiles().FirstOrDefault(a => IsSameSketchFile(a, path));
		if (existing == null)
			return;
		SketchSettings.MainSketchFile = existing;
		RefreshProject(false);
	}

	public override string GetTargetName(BuildTargetNode target, string relativePath, bool flag)
	{
		// The base directory is the sketch directory for the project item, the library's source
		// directory (or the sketch directory) for a library item, and any other target type
		// throws. An empty relative path returns the base directory itself.
		string baseDir;
		if (target is ProjectItemInfo)
			baseDir = ProjectLocation.Path;
		else if (target is LibraryItem library)
			baseDir = library.a?.a?.SourceDirectory ?? ProjectLocation.Path;
		else
			throw new NotSupportedException("Unexpected Arduino target type: " + target?.GetType()?.FullName);

		if (string.IsNullOrEmpty(relativePath))
			return baseDir;
		return Path.Combine(baseDir, relativePath);
	}

	public override void AddNewItemTemplates(object context, List<AddNewProjectItemWindow.Item> items)
	{
		// The sketch template is offered first, and only for the project item context.
		if (context is ProjectItemInfo)
			items.Insert(0, new AddNewProjectItemWindow.Item { Name = "Arduino Sketch File", FileNameBase = "Sketch.ino", Type = AddNewProjectItemWindow.ItemType.ArduinoFile });
		base.AddNewItemTemplates(context, items);
	}

	public override bool IsUpToDate(bool flag, IFileSource configuration)
	{
		try
		{
			// The quick checklist test is authoritative whenever ActiveContext exists. The base check is used
			// only without ActiveContext or when the quick check throws.
			if (ActiveContext != null)
				return UpToDateChecker.IsUpToDateChecklistValid(ActiveContext.BuildDirectory);
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "failed to perform a quick up-to-date check");
		}
		return base.IsUpToDate(flag, configuration);
	}

	protected override ConfigurationProcess StartConfigureProcess(IFileSource configuration, ICommandOutput output, ConfiguredProject.ConfigureOptions options)
	{
		// A new loader is created for each run. Dependency results persist through the project's
		// cache.
		return new CodeModelLoader(this, output);
	}

	protected override BuildTargetNode BuildProjectConfig(TargetGroup[] groups)
	{
		// Needs a SourcesInfo as the first group and a root node in it, which the fallback entry
		// from LoadCodeModel also provides.
		var group = (groups?.FirstOrDefault()) as SourcesInfo ?? throw new Exception("Invalid or missing Arduino target group");
		return new ProjectItemInfo(group, group.RootNode ?? throw new Exception("Arduino code model is missing the primary target"), ProjectSettings2.SavedFileName);
	}

	protected override bool IsRelevantChange(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file)
	{
		// A null node or null path gives false.
		if (file == null)
			return false;
		return file.FullPath?.EndsWith(o, StringComparison.InvariantCultureIgnoreCase) == true;
	}

	/// <summary>
	/// Queues two tasks: building the image, then uploading it with the partition start in
	/// lowercase hex and the quoted image path appended. For example, start 0x290000 appends
	/// 0x290000 "image path". Both tasks run inside the COM port scope. Missing build variables
	/// throw before anything runs.
	/// </summary>
	public void ProgramSpiffsImage(ArduinoBuildSubsystem.SpiffsImageBuilder spiffs)
	{
		var actions = new List<TaskItem>();
		actions.Add(new TaskItem("Updating SPIFFS image...", spiffs.CreateMkspiffsCommand()));
		var prop = (sourceItems?.FirstOrDefault()) as SourcesInfo;
		var properties = prop?.BuildVariables;
		if (properties == null)
			throw new Exception("Failed to obtain Arduino build property dictionary for this project");
		var cmd = ArduinoProgrammingTool.CreateLaunchInfo(ActiveContext, properties);
		cmd.EnsureComPort();

		using (HostHelpers.AppServices.ProjectRegistry?.GetNullDisposable(cmd.ResolvedComPort))
		{
			var onlyBuildAction = cmd.ToCommandLineAction(true);
			onlyBuildAction.AppendArguments(string.Format("0x{0:x} \"{1}\"", spiffs.PartitionStart, spiffs.ImagePath));
			actions.Add(new TaskItem("Programming SPIFFS image...", onlyBuildAction));
			ProcessTaskRunner.RunTasks(actions, "Updating SPIFFS partition", "Failed to build/program SPIFFS image", true, null, null);
		}

		MessageDialogs.ShowInfoOnce("SPIFFS image has been successfully uploaded.", ref HostHelpers.AppServices.AppSettings.Embedded.Other.ConfirmMemoryProgramming);
	}

	public ArduinoBuildSubsystem.SpiffsImageBuilder GetSpiffsBuilder()
	{
		// Also throws when no build variables have been loaded yet.
		var platform = ActiveContext.GetBuildSubsystemAs<ArduinoBuildSubsystem>(true);
		var prop = (sourceItems?.FirstOrDefault()) as SourcesInfo;
		var properties = prop?.BuildVariables;
		if (properties == null)
			throw new Exception("Failed to obtain Arduino build property dictionary for this project");
		return platform.GetSpiffsInfo(ActiveContext, properties);
	}

	/// <summary>
	/// Writes the dependency list as XML next to the project file, under a changed extension. It
	/// drops the XML declaration line, adds a header comment, writes only on change, and ignores
	/// errors. For bars, outdated packages take priority over missing debug info; otherwise the
	/// base model is used.
	/// </summary>
	protected override ITopSourceBarModel CreateSourceBarModel(TargetGroup[] a)
	{
		var prop = (a?.FirstOrDefault()) as SourcesInfo;
		if (prop != null)
		{
			if (prop.Dependencies != null)
			{
				try
				{
					var savedFile = Path.ChangeExtension(ProjectFilePath, b);
					var lines = XmlTools.SaveObjectToString(prop.Dependencies, new Type[0]).Split('\n').ToList();
					if (lines[0].StartsWith("<?"))
						lines.RemoveAt(0);
					lines.Insert(0, "<!-- Add this file to source control in order to automatically restore library dependencies when opening the project on another machine -->");
					FileHelper.WriteTextIfChanged(savedFile, string.Join("\n", lines.ToArray()));
				}
				catch { }
			}
			if (!prop.OutdatedPackages.IsNullOrEmpty())
				return new OutdatedPackagesBarModel(this, prop.OutdatedPackages);

			if (prop.NoDebugInfo)
				return new FixBuildSettingsBarModel(this);
		}
		return base.CreateSourceBarModel(a);
	}

	protected override ProjectItemNode2 CreateModelNode(BuildTargetNode target)
	{
		// Only the Arduino project item gets the sketch-aware folder node.
		if (target is ProjectItemInfo info)
			return new SourcesFolderNode(this, info);
		return base.CreateModelNode(target);
	}

	public override string SourceFileFilter
	{
		get
		{
			return "Source/Sketch Files|*.c;*.cpp;*.cc;*.cxx;*.ino|Header Files|*.h;*.hpp";
		}
	}

	/// <summary>
	/// Compares full paths with the invariant culture, which is case-sensitive, so "Blink.ino" and
	/// "blink.ino" differ. Invalid paths give false.
	/// </summary>
	public bool IsSameSketchFile(string sketchFile, string path)
	{
		try
		{
			var fullSketchPath = Path.Combine(ProjectLocation.DisplayPath, sketchFile);
			return StringComparer.InvariantCulture.Compare(Path.GetFullPath(path), Path.GetFullPath(fullSketchPath)) == 0;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Checks run in order. A file node becomes a sketch node only when its path passes the suffix
	/// test; otherwise it falls back to the base node.
	/// </summary>
	public override IProjectNode2 CreateTreeNode(BuildRequest3 item, ExpandOptions options)
	{
		if (item is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode filter)
			return new SketchFilterFolderNode(this, filter, options);
		if (item is LibraryItem library)
			return new LibraryItemNode(this, library);
		if (item is LibraryGroupNode group)
			return new ArduinoDependencyCoverNode(this, group);
		if (item is LibraryListNode list)
			return new ArduinoExceptionPlaceholderNode(this, list);
		if (item is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file)
		{
			if (file.FullPath.EndsWith(o, StringComparison.InvariantCultureIgnoreCase))
				return new SketchFileNode(this, file, options);
			return base.CreateTreeNode(item, options);
		}
		if (item is SpiffsNode spiffs)
			return new SpiffsFolderNode(this, options, spiffs);
		return base.CreateTreeNode(item, options);
	}

	public override string GetTargetOutput(object item)
	{
		if (item is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file && file.Category is ProjectItemInfo)
		{
			// The path is relative to the sketch directory.
			var node = new DebugContext(ProjectLocation.DisplayPath, ItemSortOrder.c).GetChild(file.FullPath);
			return node.RelativePath;
		}
		return base.GetTargetOutput(item);
	}

	/// <summary>
	/// Replaces %XX (uppercase hex) with that character and %% with %. Matches are applied from the
	/// end, so earlier match positions stay valid as the string changes length. Example: "a%20b%%c"
	/// becomes "a b%c". Lowercase hex is not matched and stays as it is.
	/// </summary>
	private static string DecodePercentEscapes(string text)
	{
		var regex = new Regex("%([0-9A-F]{2}|%)");
		foreach (var match in regex.Matches(text).OfType<Match>().OrderBy(m => -m.Index))
		{
			string replacement;
			if (match.Groups[1].Value == "%")
				replacement = "%";
			else
			{
				try
				{
					replacement = new string(new[] { (char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber) });
				}
				catch
				{
					continue;
				}
			}
			text = text.Substring(0, match.Index) + replacement + text.Substring(match.Index + match.Length);
		}
		return text;
	}

	protected override void RegisterOutputParsers(BuildLogSink sink)
	{
		base.RegisterOutputParsers(sink);
		sink.AddLineFilter(new ArduinoOutputParser());
	}

	private class SuggestedHeaderProvider : IExtraSuggestedHeaderProvider
	{
		private readonly ArduinoProject2 project;

		public SuggestedHeaderProvider(ArduinoProject2 project)
		{
			this.project = project;
		}

		/// <summary>
		/// Returns null unless the prefix passes the suffix test and no directory context is given.
		/// Otherwise it lists known headers that have at least one library directory, sorted by
		/// lowercase name, with the path taken from the first directory.
		/// </summary>
		public SuggestedHeaderFile[] GetSuggestedHeaderFiles(string pathPrefix, string directoryContext)
		{
			if (!pathPrefix.EndsWith(o, StringComparison.InvariantCultureIgnoreCase))
				return null;
			if (!string.IsNullOrEmpty(directoryContext))
				return null;

			var prop = (project.sourceItems?.FirstOrDefault()) as SourcesInfo;
			if (prop?.Model?.KnownHeaders != null)
				return prop.Model.KnownHeaders.Where(a => a.Name != null && (a.LibraryDirectories?.Length ?? 0) > 0).OrderBy(a => a.Name.ToLower()).Select(a => new SuggestedHeaderFile { Name = a.Name, FullPath = a.LibraryDirectories.First() + "\\" + a.Name }).ToArray();
			return null;
		}
	}

	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string relativePath)
	{
		// Include directories come only from the Arduino code model, so both header-discovery add
		// operations throw.
		throw new NotSupportedException("Cannot add include directories to Arduino projects");
	}
	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> dirs, DiscoveredHeaderDirectoryAddContext context)
	{
		throw new NotSupportedException("Cannot add include directories to Arduino projects");
	}
	/// <summary>
	/// Arduino sketches are built on this computer, so there is no build machine to look for
	/// missing headers on: no locator.
	/// </summary>
	public IRemoteFileLocator TryCreateRemoteFileLocator()
	{
		return null;
	}
	public override bool TryGetVirtualFolder(INamedResource core, ProjectBase.FolderType type, out VirtualSourceFolder result, bool reuseSourcesOnly = false)
	{
		// Only the default folder type and the Arduino project item map to the root sketch folder.
		if (type != default(ProjectBase.FolderType))
		{
			result = null;
			return false;
		}

		if (core is ProjectItemInfo)
		{
			result = SketchSettings.RootSketchFolder;
			return true;
		}
		result = null;
		return false;
	}
	/// <summary>
	/// Shows how many old package instances were found. Execute opens the cleanup window and
	/// reconfigures when the dialog returns true.
	/// </summary>
	private class OutdatedPackagesBarModel : ITopSourceBarModel, IDisposable, IBasicTopBarFixModel, IHighLevelHeaderDiscoveryTip
	{
		private readonly ArduinoProject2 project;
		private readonly PackageIndex.OutdatedPackage[] outdatedPackages;

		public OutdatedPackagesBarModel(ArduinoProject2 project, PackageIndex.OutdatedPackage[] outdatedPackages)
		{
			this.project = project;
			this.outdatedPackages = outdatedPackages;
		}

		public string Text
		{
			get
			{
				// With 3 packages, the text starts "Found 3 old Arduino package instances".
				return string.Format("Found {0} old Arduino package instances that may cause build conflicts with newer ones.", outdatedPackages.Length);
			}
		}

		public string ButtonText
		{
			get
			{
				return "Review and cleanup";
			}
		}
		public event EventHandler HighLevelFixAttempted;
		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			try
			{
				var wnd = new ArduinoPackageCleanupWindow(outdatedPackages);
				if (HostHelpers.ShowWindowDialog(wnd) == true)
					project.Reconfigure(false, null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}

	/// <summary>
	/// Execute appends -ggdb to the extra compiler flags, persists the settings and reconfigures.
	/// The bar goes away on the next load if the flag reaches the sketch invocations.
	/// </summary>
	private class FixBuildSettingsBarModel : ITopSourceBarModel, IDisposable, IBasicTopBarFixModel, IHighLevelHeaderDiscoveryTip
	{
		private readonly ArduinoProject2 project;

		public FixBuildSettingsBarModel(ArduinoProject2 project)
		{
			this.project = project;
		}

		public event EventHandler HighLevelFixAttempted;
		public string Text
		{
			get
			{
				return "The currently selected Arduino platform produces binaries without debug information. The project will not be debuggable until the build settings are fixed.";
			}
		}

		public string ButtonText
		{
			get
			{
				return "Fix Build Settings";
			}
		}

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			try
			{
				var settings = project.ProjectSettings2.Build as ArduinoBuildSubsystemSettings ?? throw new Exception("Failed to locate settings object");
				settings.ExtraCompilerFlags = settings.ExtraCompilerFlags.EnsureNotNull().AppendSlow("-ggdb").ToArray();
				project.RequestConfigurationFileUpdate();
				project.Reconfigure(false, null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}

	/// <summary>
	/// Rewrites the build tool's structured "===" lines. Progress lines are hidden and reported as
	/// a fraction, and message lines become readable text.
	/// </summary>
	private class ArduinoOutputParser : ITransformer
	{
		private readonly Regex progressRegex;

		public ArduinoOutputParser()
		{
			// Matches lines like "===info ||| Progress {0} ||| [42.5]" and captures the number.
			progressRegex = new Regex("^===info \\|\\|\\| Progress \\{0\\} \\|\\|\\| \\[([0-9\\.]+)\\]");
		}

		public int Count
		{
			get
			{
				return 10;
			}
		}

		public void Transform(ref string line, ref TransformState info)
		{
			var match = progressRegex.Match(line);
			if (match.Success && double.TryParse(match.Groups[1].Value, out var progress))
			{
				// The captured 42.5 becomes progress 0.425, and the line is not shown.
				info = new TransformState { HasProgress = true, Progress = progress / 100d, SkipLine = true };
				return;
			}

			// A line such as "===warn ||| Using library {0} ||| [Servo%201.0]" splits into three
			// parts. The arguments are split on spaces and percent-decoded.
			var parts = line.Split(new[] { "|||" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
			if (parts.Length == 3 && parts[0].StartsWith("===") && parts[2].StartsWith("[") && parts[2].EndsWith("]"))
			{
				// Five empty strings are appended so placeholders beyond the supplied arguments,
				// up to five more, still format.
				object[] args = parts[2].Trim('[', ']').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(DecodePercentEscapes).Concat(new[] { "", "", "", "", "" }).Cast<object>().ToArray();
				try
				{
					// The example becomes "warn: Using library Servo 1.0". A formatting error
					// leaves the line unchanged.
					line = parts[0].Substring(3).Trim() + string.Format(": " + DecodePercentEscapes(parts[1]), args);
				}
				catch
				{
				}
			}
		}
	}
}
