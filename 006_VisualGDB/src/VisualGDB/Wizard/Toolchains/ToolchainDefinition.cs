/*
 * Describes one toolchain: its root Location, tool commands that may contain the $(ToolchainDir)
 * marker, PATH additions, extra environment and source path mapping. Public members are persisted
 * by XML serialization except those marked to be ignored. Other members derive working values from
 * these. SubstituteLocation and MakeAbsolutePath expand the marker, and GetEnvironment builds the
 * variables a build runs with. FixSlashesAndSubstituteRoot and WriteToMakeFile emit make-ready
 * tool lines that use $(TOOLCHAIN_ROOT), and helper methods produce make, custom-command and GDB
 * launch settings. UnixSystem, set by the constructor, chooses between remote Unix handling and
 * Windows-host handling throughout.
 */
using System;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using System.Linq;
using BSPEngine;
using VisualGDBProjectHelpers;
using VisualGDB.Linux_Packages;
using GalleRio;
using System.Collections.Generic;
using ZalmeZa.Commands;
using MeldeTia.Tools;

namespace VisualGDB.Wizard.Toolchains
{
	public class ToolchainDefinition
	{
		public string Name { get; set; }
		public string UniqueID { get; set; }
		public string Location { get; set; }
		public string GCC { get; set; }
		public string GXX { get; set; }
		public string GDB { get; set; }
		public string AR { get; set; }
		public string OBJCOPY { get; set; }
		public string Make { get; set; }
		public string Ninja { get; set; }
		public string CMake { get; set; }
		public string CMakeToolchainFile { get; set; }

		/// <summary>
		/// Derives a sibling tool from GCC. Either gcc or g++ is accepted as the part to replace,
		/// and the dash fallback is used if neither occurs.
		/// </summary>
		public string GetToolPathBasedOnGCCPath(string toolName)
		{
			return GetToolPathBasedOnExistingToolPath(GCC, toolName, true, "gcc", "g++");
		}

		/// <summary>
		/// Swaps the tool-name part of a path and keeps its directory, prefix, trailing text and
		/// extension, trying three rules in order. First, a name that ends in an expected suffix:
		/// "C:\tc\bin\arm-eabi-gcc.exe" with "gdb" gives "C:\tc\bin\arm-eabi-gdb.exe". Second, a
		/// suffix found inside the name: "x86_64-linux-gnu-gcc-9" with "ar" gives
		/// "x86_64-linux-gnu-ar-9". Third, only if useFallbackMatching is set, the text up to the
		/// last dash: "arm-cc" gives "arm-ar". Returns null for a null path or when no rule
		/// applies.
		/// </summary>
		public static string GetToolPathBasedOnExistingToolPath(string toolPath, string newToolName, bool useFallbackMatching, params string[] expectedSuffixes)
		{
			if (toolPath == null)
				return null;

			// Both separators are accepted so that Windows and Unix paths split alike;
			// containingDir keeps its trailing separator.
			int lastSlash = toolPath.LastIndexOfAny(new[] { '\\', '/' });

			string containingDir, filename;
			if (lastSlash == -1)
			{
				containingDir = "";
				filename = toolPath;
			}
			else
			{
				containingDir = toolPath.Substring(0, lastSlash + 1);
				filename = toolPath.Substring(lastSlash + 1);
			}

			// The extension is split off so that the suffix test sees "arm-eabi-gcc" rather than
			// "arm-eabi-gcc.exe"; it is added back at the end.
			int lastDot = filename.LastIndexOf('.');
			string extension;
			if (lastDot == -1)
				extension = "";
			else
			{
				extension = filename.Substring(lastDot);
				filename = filename.Substring(0, lastDot);
			}

			string newName = null;
			foreach (string s in expectedSuffixes)
				if (filename.EndsWith(s))
				{
					newName = filename.Substring(0, filename.Length - s.Length) + newToolName;
					break;
				}

			if (newName == null)
			{
				// lastDot is reused here as the position of the first expected suffix found
				// anywhere in the name, trying the suffixes in the order given.
				lastDot = -1;
				int terminatorLength = 0;
				foreach (string suffix in expectedSuffixes)
				{
					lastDot = filename.LastIndexOf(suffix);
					if (lastDot != -1)
					{
						terminatorLength = suffix.Length;
						break;
					}
				}

				if (lastDot != -1)
					newName = filename.Substring(0, lastDot) + newToolName + filename.Substring(lastDot + terminatorLength);
				else
				{
					if (!useFallbackMatching)
						return null;

					lastDot = filename.LastIndexOf('-');
					if (lastDot == -1)
						newName = newToolName;
					else
						newName = filename.Substring(0, lastDot + 1) + newToolName;
				}
			}

			return containingDir + newName + extension;
		}


		public string EnvironmentSetupFile { get; set; }

		/// <summary>
		/// For Cygwin-style Windows-host toolchains that use a shell, turns a Windows tool path
		/// into a shell command. With Location "C:\cyg", "C:\cyg\bin\gcc.exe" becomes "gcc", while
		/// a path outside bin only loses ".exe" and gets forward slashes. Other paths, null
		/// included, come back unchanged.
		/// </summary>
		public string ConvertPathForExecution(string path)
		{
			if (path != null && IsCygwin && ShellMode != CygwinShellMode.DontUse && !UnixSystem)	//Unix on unix shouldn't be 'converted'
			{
				string locationInBin = Location + "\\bin";
				if (path.StartsWith(locationInBin, StringComparison.InvariantCultureIgnoreCase))
					path = path.Substring(locationInBin.Length).TrimStart('\\', '/');
				if (path.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
					path = path.Substring(0, path.Length - 4);
				return path?.Replace('\\', '/');
			}
			else
				return path;
		}

		/// <summary>
		/// True for definitions built with isRemote. It selects ':' as the PATH separator, skips
		/// TOOLCHAIN_ROOT and root substitution, and enables EnvironmentSetupFile.
		/// </summary>
		public bool UnixSystem;
		/// <summary>
		/// Entries may contain ToolchainDirMarker, which is expanded against Location when the
		/// environment is built.
		/// </summary>
		public string[] AdditionalPathDirectories;
		public string[] ExtraEnvironment;
		public bool RequireCtrlBreak;
		public ArgumentEscapingMode ArgumentEscapingMode;
		public SourceDirMapping SourceDirMapping;
		public TestableLinuxPackage[] RequiredLinuxPackages;

		[XmlIgnore]
		public LoadedToolchain BSPToolchainObject;

		/// <summary>
		/// When set, a format string with {0} for Name and {1} for Location, used by ToString; it
		/// is not serialized.
		/// </summary>
		[XmlIgnore]
		public string DisplayFormat;

		/// <summary>
		/// A null env is replaced by a new object and a non-null one by the result of its Clone().
		/// The records go into that object, which the ref hands back. Under LinuxSubsystem only
		/// TESTFW_BASE is added, converted to a Linux path; otherwise EFP_BASE, TESTFW_BASE and
		/// TESTFW_BASE_LOCAL are added with forward slashes.
		/// </summary>
		public static void AddCommonEnvironmentVariables(ref ModifiedEnvirionment env, TransportType transport)
		{
			if (env == null)
				env = new ModifiedEnvirionment();
			else
				env = env.Clone();

			if (transport == TransportType.LinuxSubsystem)
			{
				env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE", ISourceMapper.WindowsPathToLinuxPath(HostHelpers.TestFrameworksRoot)));
			}
			else
			{
				env.Records.Add(new ModifiedEnvirionment.Record("EFP_BASE", HostHelpers.BspManager.Directories.EFPBase.Replace('\\', '/')));
				env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE", HostHelpers.TestFrameworksRoot.Replace('\\', '/')));
				env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE_LOCAL", HostHelpers.TestFrameworksRoot.Replace('\\', '/')));
			}
		}

		public ToolchainDefinition(bool isRemote)
		{
			UnixSystem = isRemote;
		}

		/// <summary>
		/// The error-level Obsolete attribute blocks calls from source, yet the constructor stays
		/// public and parameterless, which XmlSerializer needs to create instances. UnixSystem then
		/// stays false unless the XML sets it.
		/// </summary>
		[Obsolete("You need to specify the 'isRemote' explicitly", true)]
		public ToolchainDefinition()
		{
		}

		/// <summary>
		/// Builds a new environment on each call. For example, on a Windows host with Location
		/// "C:\my tc" and AdditionalPathDirectories ["$(ToolchainDir)\bin"], PATH becomes "C:\my
		/// tc\bin;%PATH%". TOOLCHAIN_ROOT gets the location passed through PathUtils.Quote, because
		/// it contains a space, with its slashes turned forward.
		/// </summary>
		public ModifiedEnvirionment GetEnvironment(bool defineToolchainRootVariable, TransportType transport)
		{
			string sep = UnixSystem ? ":" : ";";

			var env = new ModifiedEnvirionment(new[] { "LANG", "en_US.UTF-8" });
			if (AdditionalPathDirectories != null)
			{
				env.Records.Add(new ModifiedEnvirionment.Record("PATH", string.Join(sep, AdditionalPathDirectories.Select(MakeAbsolutePath).ToArray()) + sep + "%PATH%"));
			}

			string convertedLocation = "";
			// convertedLocation stays empty unless this branch runs, and in that case the marker
			// in ExtraEnvironment expands to an empty string.
			if (!UnixSystem & defineToolchainRootVariable)
			{
				string wizLoc = Location ?? "";
				if (wizLoc.Contains(" "))
					wizLoc = PathUtils.Quote(wizLoc);

				convertedLocation = wizLoc.Replace('\\', '/');
				env.Records.Add(new ModifiedEnvirionment.Record("TOOLCHAIN_ROOT", convertedLocation));
				AddCommonEnvironmentVariables(ref env, transport);
			}
			else if (transport == TransportType.LinuxSubsystem)
				AddCommonEnvironmentVariables(ref env, transport);

			// Setup files are attached only to Unix definitions, such as one built from a Yocto
			// script.
			if (!string.IsNullOrEmpty(EnvironmentSetupFile) && UnixSystem)
				env.EnvironmentSetupFiles = new[] { EnvironmentSetupFile }.ToList();

			foreach (string extra in ExtraEnvironment.EnsureNotNull())
				env.Records.Add(ModifiedEnvirionment.Record.FromString(extra.Replace(ToolchainDirMarker, convertedLocation)));
			
			return env;
		}

		/// <summary>
		/// Shortcut for GetEnvironment with TOOLCHAIN_ROOT requested and no transport. It is
		/// recomputed on each read and is not serialized.
		/// </summary>
		[XmlIgnore]
		public ModifiedEnvirionment Environment
		{
			get
			{
				return GetEnvironment(true, TransportType.None);
			}
		}

		/// <summary>
		/// A null Location removes the marker instead of expanding it.
		/// </summary>
		public string MakeAbsolutePath(string arg)
		{
			return arg.Replace(ToolchainDirMarker, Location ?? "");
		}

		public override string ToString()
		{
			if (DisplayFormat == null)
				return Name;
			else
				return string.Format(DisplayFormat, Name, Location);
		}

		/// <summary>
		/// MemberwiseClone is shallow, so arrays and objects such as SourceDirMapping stay shared
		/// with the original.
		/// </summary>
		public ToolchainDefinition Clone()
		{
			return (ToolchainDefinition)MemberwiseClone();
		}

		public const string ToolchainDirMarker = "$(ToolchainDir)";
		/// <summary>
		/// Returns this same object, not a copy, for a null location. Otherwise it replaces the
		/// marker in GCC, GXX, GDB, OBJCOPY, AR, Make, CMake and the PATH additions; Location
		/// itself is not changed. The array is cloned first because the shallow Clone would
		/// otherwise let the loop rewrite the original's entries.
		/// </summary>
		public ToolchainDefinition SubstituteLocation(string location)
		{
			if (location == null)
				return this;

			ToolchainDefinition definition = Clone();
			definition.GCC = definition.GCC?.Replace(ToolchainDirMarker, location);
			definition.GXX = definition.GXX?.Replace(ToolchainDirMarker, location);
			definition.GDB = definition.GDB?.Replace(ToolchainDirMarker, location);
			definition.OBJCOPY = definition.OBJCOPY?.Replace(ToolchainDirMarker, location);
			definition.AR = definition.AR?.Replace(ToolchainDirMarker, location);
			definition.Make = definition.Make?.Replace(ToolchainDirMarker, location);
			definition.CMake = definition.CMake?.Replace(ToolchainDirMarker, location);
			if (definition.AdditionalPathDirectories != null)
			{
				definition.AdditionalPathDirectories = (string[])AdditionalPathDirectories.Clone();
				for (int i = 0; i < AdditionalPathDirectories.Length; i++)
					definition.AdditionalPathDirectories[i] = AdditionalPathDirectories[i].Replace(ToolchainDirMarker, location);
			}
			return definition;
		}

		/// <summary>
		/// Expands the marker with Location in the include, library and linker-input lists of the
		/// merged flags. With a null Location, string.Replace removes the marker instead.
		/// </summary>
		public ToolFlags SubstituteLocationInFlags(BSPEngine.ToolFlags flags)
		{
			if (flags == null)
				return null;

			var defTarget = flags.Merge(null);	//Clone
			defTarget.IncludeDirectories = defTarget.IncludeDirectories.ArraySelect(d => d.Replace(ToolchainDirMarker, Location));
			defTarget.AdditionalLibraryDirectories = defTarget.AdditionalLibraryDirectories.ArraySelect(d => d.Replace(ToolchainDirMarker, Location));
			defTarget.AdditionalLinkerInputs = defTarget.AdditionalLinkerInputs.ArraySelect(d => d.Replace(ToolchainDirMarker, Location));
			return defTarget;
		}

		/// <summary>
		/// GDBExe is left null here, while the remote variant below fills it from GDB.
		/// </summary>
		internal GDBLaunchParametersNewInstanceBase BuildGDBLaunchSettings(string mainBinary, string args, string workingDir)
		{
			return new GDBLaunchParametersNewInstance
			{
				GDBExe = null,								//To be filled by the caller
				DebuggedProgram = mainBinary,
				ProgramArguments = args,
				WorkingDirectory = workingDir,
			};
		}

		internal GDBLaunchParameters BuildRemoteGDBLaunchSettings(string mainBinary, string args, string workingDir)
		{
			return new GDBLaunchParametersNewInstance()
			{
				GDBExe = GDB,
				DebuggedProgram = mainBinary,
				ProgramArguments = args,
				WorkingDirectory = workingDir,
			};
		}

		/// <summary>
		/// Returns the part before the tool name, compared case-insensitively. It checks GCC and
		/// then GXX for clang names, then GCC, GXX and GDB for GNU names. For example, GCC
		/// "aarch64-linux-gnu-gcc" gives "aarch64-linux-gnu-", plain "gcc" gives "", and the result
		/// is null when no field matches.
		/// </summary>
		public string TryExtractPrefixFromRemoteToolchain()
		{
			if (GCC?.EndsWith("clang", StringComparison.InvariantCultureIgnoreCase) ?? false)
				return GCC.Substring(0, GCC.Length - 5);

			if (GXX?.EndsWith("clang++", StringComparison.InvariantCultureIgnoreCase) ?? false)
				return GXX.Substring(0, GXX.Length - 7);

			if (GCC?.EndsWith("gcc", StringComparison.InvariantCultureIgnoreCase) ?? false)
				return GCC.Substring(0, GCC.Length - 3);

			if (GXX?.EndsWith("g++", StringComparison.InvariantCultureIgnoreCase) ?? false)
				return GXX.Substring(0, GXX.Length - 3);

			if (GDB?.EndsWith("gdb", StringComparison.InvariantCultureIgnoreCase) ?? false)
				return GDB.Substring(0, GDB.Length - 3);

			return null;
		}


		/// <summary>
		/// Returns an action for the build machine whose command, directory and base arguments are
		/// $(...) variables; makeArgs is placed after $(ToolchainMakeArgs).
		/// </summary>
		internal CommandLineAction GenerateMakeCommand(string makeArgs)
		{
			return new CommandLineAction
			{
				Command = "$(ToolchainMake)",
				WorkingDirectory = "$(BuildDir)",
				Arguments = SizeFormatter.Merge(" ", new[] { "$(ToolchainMakeArgs)", makeArgs }),
				RemoteHost = RemoteHostSettings.BuildMachineShortcut
			};
		}
		
		internal CommandLineAction GenerateMakeTemplate()
		{
			return GenerateMakeCommand(null);
		}

		/// <summary>
		/// Splits at the first space, so "make -j4 all" gives Command "make" and Arguments "-j4
		/// all". A line without spaces, including null turned into "", becomes the whole Command.
		/// </summary>
		internal CommandLineAction GenerateCustomBuildCommand(string cmdline, string workingDir, bool applyEnvironment = true)
		{
			cmdline = cmdline ?? "";
			var rc = new CommandLineAction { WorkingDirectory = workingDir, Environment = applyEnvironment ? Environment : null };
			int argStart = cmdline.IndexOf(' ');
			if (argStart == -1)
				rc.Command = cmdline;
			else
			{
				rc.Command = cmdline.Substring(0, argStart);
				rc.Arguments = cmdline.Substring(argStart + 1);
			}
			return rc;
		}
		
		/// <summary>
		/// Appends the configuration: target "all" in debug gives "all CONFIG=DEBUG", and an empty
		/// target in release gives just "CONFIG=RELEASE".
		/// </summary>
		internal CommandLineAction GenerateMakeCommand(string makeTarget, bool isDebug)
		{
			if (string.IsNullOrEmpty(makeTarget))
				return GenerateMakeCommand("CONFIG=" + (isDebug ? "DEBUG" : "RELEASE"));
			else
				return GenerateMakeCommand(makeTarget + " CONFIG=" + (isDebug ? "DEBUG" : "RELEASE"));
		}

		/// <summary>
		/// Prepares a tool path for make or CMake. On Windows-host toolchains a leading Location,
		/// compared case-insensitively, becomes the root variable only at a path boundary. With
		/// Location "C:\tc", "C:\tc\bin\gcc.exe" becomes "$(TOOLCHAIN_ROOT)/bin/gcc.exe", but
		/// "C:\tc2\gcc.exe" only gets forward slashes. The marker then maps to the same variable,
		/// and null gives "".
		/// </summary>
		public string FixSlashesAndSubstituteRoot(string toolPath, bool useCmakeSyntax = false)
		{
			if (toolPath == null)
				return "";

			toolPath = toolPath.Replace('\\', '/');
			string substPrefix = useCmakeSyntax ? "${TOOLCHAIN_ROOT}" : "$(TOOLCHAIN_ROOT)";

			if (!UnixSystem)
			{
				string possibleRoot = Location?.Replace('\\', '/') ?? "";
				if (possibleRoot != "" && toolPath.StartsWith(possibleRoot, StringComparison.InvariantCultureIgnoreCase) &&
					(possibleRoot.EndsWith("/") || toolPath.Length == possibleRoot.Length || toolPath[possibleRoot.Length] == '/'))
					toolPath = substPrefix + toolPath.Substring(possibleRoot.Length);
			}

			toolPath = toolPath.Replace(ToolchainDirMarker, substPrefix);

			return toolPath;
		}

		void WriteToolDefinitionLine(StreamWriter sw, string toolName, string toolPath)
		{
			toolPath = FixSlashesAndSubstituteRoot(toolPath);
			sw.WriteLine("{0} := {1}", toolName, toolPath);

		}
		/// <summary>
		/// Writes the toolchain section of a makefile as := assignments. LD links through $(CXX)
		/// when a C++ compiler is set and through $(CC) otherwise, and missing tools are written
		/// with empty values.
		/// </summary>
		public void WriteToMakeFile(StreamWriter sw)
		{
			sw.WriteLine("#Toolchain");
			WriteToolDefinitionLine(sw, "CC", GCC);
			WriteToolDefinitionLine(sw, "CXX", GXX);
			if (string.IsNullOrEmpty(GXX))
				WriteToolDefinitionLine(sw, "LD", "$(CC)");
			else
				WriteToolDefinitionLine(sw, "LD", "$(CXX)");
			WriteToolDefinitionLine(sw, "AR", AR);
			WriteToolDefinitionLine(sw, "OBJCOPY", OBJCOPY);
			sw.WriteLine("");
		}

		/// <summary>
		/// Resolves GCC's reported include directories to existing local folders, keeping their
		/// order. Absolute entries (a leading slash or a drive letter) go through the source
		/// mapping and are turned into full paths. Relative entries are joined to projectDirectory,
		/// with "." meaning the directory itself, and are dropped entirely when there is no project
		/// directory. Entries that lead to no existing folder are added to unrecognizedDirs when
		/// that list is given.
		/// </summary>
		public static List<string> MapDetectedIncludeDirs(SourceDirMapping mapping, RawGCCSpecs rawGCCSpecs, string projectDirectory, List<string> unrecognizedDirs = null)
		{
			bool found = false;

			List<string> includeDirs = new List<string>();
			BuildVariableResolver cache = new BuildVariableResolver();

			if (rawGCCSpecs != null && rawGCCSpecs.RawIncludeDirs != null)
				foreach (string dir in rawGCCSpecs.RawIncludeDirs)
				{
					if (!string.IsNullOrEmpty(dir))
					{
						found = false;
						string mapped;
						// If the mapping gives null or the existence check throws, found stays
						// false, so the entry is reported as unrecognized.
						if (dir[0] == '/' || dir[0] == '\\' || dir.Length >= 2 && dir[1] == ':')
						{
							mapped = mapping.GDBSourcePathToLocalSourcePath(dir, cache, false, false);
							try
							{
								if (mapped != null)
								{
									found = Directory.Exists(mapped);
									if (found)
										mapped = Path.GetFullPath(mapped);
								}
							}
							catch
							{
							}
						}
						else
						{
							if (string.IsNullOrEmpty(projectDirectory))
								continue;

							try
							{
								if (dir == ".")
									mapped = projectDirectory;
								else
									mapped = Path.Combine(projectDirectory, dir);
								found = Directory.Exists(mapped);
							}
							catch
							{
								// Unlike the absolute branch, an exception here skips the entry
								// without recording it.
								continue;
							}
						}

						if (found)
							includeDirs.Add(mapped);
						else if (unrecognizedDirs != null)
							unrecognizedDirs.Add(dir);
					}
				}
			return includeDirs;
		}

		[XmlIgnore]
		public bool IsCygwin => SourceDirMapping != null && (SourceDirMapping.PathStyle & GDBPathStyle.flgCygwin) != 0;

		public CygwinShellMode ShellMode { get; set; }

		/// <summary>
		/// Compares Location, the six tool commands, RequireCtrlBreak, ShellMode and the text of
		/// freshly built environments. Name, UniqueID, CMake, Ninja and the remaining fields take
		/// no part.
		/// </summary>
		public bool IsEqualDefinition(ToolchainDefinition toolchain)
		{
			if (toolchain == null)
				return false;
			if (toolchain.Location != Location)
				return false;
			if (toolchain.GCC != GCC)
				return false;
			if (toolchain.GXX != GXX)
				return false;
			if (toolchain.GDB != GDB)
				return false;
			if (toolchain.AR != AR)
				return false;
			if (toolchain.OBJCOPY != OBJCOPY)
				return false;
			if (toolchain.Make != Make)
				return false;
			if (toolchain.RequireCtrlBreak != RequireCtrlBreak)
				return false;
			if (toolchain.Environment?.ToString() != Environment?.ToString())
				return false;
			if (toolchain.ShellMode != ShellMode)
				return false;
			return true;
		}
	}
}
