/*
 * Turns a chosen GDB executable, toolchain file, Yocto environment script or install option into a
 * ToolchainDefinition. The IToolchainProvider2 classes work in two steps. FindToolchain reduces a
 * chosen path to a ToolchainImportSource that holds a directory and an identifier: a tool prefix,
 * a toolchain name or a script path. GetDefinition then expands that into tool commands. The
 * choice items open dialogs that install or download toolchains, and DefaultToolchainFactory
 * builds a bare-name gcc or clang toolchain for a remote Linux machine.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio;
using VisualGDBProjectHelpers;
using Microsoft.Win32;
using System.Xml.Serialization;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Linux_Packages;
using System.ServiceProcess;
using ZalmeZa.Commands;
using MeldeTia;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend;
using VisualGDB.GUI.WPF;
using System.Windows.Forms;
using System.Web;

class GdbToolchainProvider : IToolchainProvider2
{
	BSPEngine.ToolchainType _toolchainType;

	public GdbToolchainProvider(BSPEngine.ToolchainType toolchainType = BSPEngine.ToolchainType.Linux)
	{
		_toolchainType = toolchainType;
	}
	/// <summary>
	/// Finds a tool under sdkDir in two tries and returns its full path or null. First it asks
	/// CygwinLocator for the exact name &lt;prefix&gt;&lt;tool&gt;.exe; for example, prefix
	/// "arm-eabi-" and tool "gcc" give "arm-eabi-gcc.exe". If that gives nothing or throws, it
	/// falls back to versioned names such as "arm-eabi-gcc-9.exe".
	/// </summary>
	private static string ProbeToolInSDKDir(string sdkDir, string prefix, string toolName)
	{
		try
		{
			string expectedStandardName = string.Format("{1}{2}.exe", sdkDir, prefix, toolName);
			string fromConfigFile = CygwinLocator.FindExecutable(sdkDir, expectedStandardName);
			if (fromConfigFile != null)
				return fromConfigFile;
		}
		catch { }

		try
		{
			// The pattern needs a dash after the tool name, so the plain name is found only by the
			// first try. With several matches, the last one after sorting is returned; when
			// nothing matches, indexing the empty list throws and the catch below turns that into
			// null.
			string[] exes = Directory.GetFiles(sdkDir, string.Format("{0}{1}-*.exe", prefix, toolName));
			if (exes != null)
			{
				List<string> lst = new List<string>(exes);
				lst.Sort();
				return lst[lst.Count - 1];
			}
		}
		catch { }
		return null;
	}


	/// <summary>
	/// Accepts three kinds of path. A toolchain.xml or CustomToolchain.xml file (the name is
	/// compared case-insensitively) yields its own directory plus the Prefix or Name read from it.
	/// Any other file must be a GDB binary: "C:\tc\bin\arm-eabi-gdb.exe" gives prefix "arm-eabi-"
	/// and directory "C:\tc".
	/// </summary>
	public ToolchainImportSource FindToolchain(string detectedPath)
	{
		if (Path.GetFileName(detectedPath).ToLower() == "toolchain.xml")
		{
			Toolchain toolchain = XmlTools.LoadObject<Toolchain>(detectedPath);
			return new ToolchainImportSource {
				Directory = Path.GetDirectoryName(detectedPath),
				Identifier = toolchain.Prefix
			};
		}
		if (Path.GetFileName(detectedPath).ToLower() == "customtoolchain.xml")
		{
			CustomToolchain toolchain = XmlTools.LoadObject<CustomToolchain>(detectedPath);
			return new ToolchainImportSource {
				Directory = Path.GetDirectoryName(detectedPath),
				Identifier = toolchain.Name
			};
		}

		string filename = Path.GetFileName(detectedPath);
		int idx = filename.ToLower().LastIndexOf("gdb", StringComparison.InvariantCultureIgnoreCase);		//Cannot take "bin" folder into account to handle toolchains without gdb
		if (idx == -1)
			throw new Exception(detectedPath + " does not contain \"gdb\" in the name. Cannot detect toolchain prefix.");

		string prefix = filename.Substring(0, idx);
		// A file named just gdb.exe leaves an empty prefix, which is rejected here.
		if (prefix == "")
			throw new Exception("Invalid toolchain prefix. GDB executable should have a syntax of <prefix>-gdb.exe");

		// Two levels up from the file is the folder above gdb's own folder. If that folder is
		// itself named bin, one more level is removed, so "C:\tc\bin\bin\x-gdb.exe" also ends at
		// "C:\tc".
		string parentDir = Path.GetDirectoryName(Path.GetDirectoryName(detectedPath));
		if (Path.GetFileName(parentDir).ToLower() == "bin")
			parentDir = Path.GetDirectoryName(parentDir);

		return new ToolchainImportSource { Identifier = prefix, Directory = parentDir };
	}

	/// <summary>
	/// Rewrites a Windows tool path relative to the toolchain root by replacing the root, in both
	/// backslash and forward-slash spelling, with ToolchainDirMarker. For example, root "C:\tc\"
	/// and path "C:\tc\bin\gcc.exe" give "$(ToolchainDir)\bin\gcc.exe". An empty root or a root
	/// starting with "/" leaves the path as it is, and a null path stays null.
	/// </summary>
	private static string MakeOrNotMakeAbsolutePath(string sourcePath, string toolchainRoot)
	{
		if (string.IsNullOrEmpty(toolchainRoot) || toolchainRoot.StartsWith("/"))
			return sourcePath;
		toolchainRoot = toolchainRoot.TrimEnd('\\', '/');
		return sourcePath?.Replace(toolchainRoot, ToolchainDefinition.ToolchainDirMarker)?.Replace(toolchainRoot.Replace('\\', '/'), ToolchainDefinition.ToolchainDirMarker);
	}


	/// <summary>
	/// Probes &lt;Directory&gt;\bin for each prefixed tool and for make.exe, and stores each result
	/// (a path or null) in marker form. Name drops trailing dashes from the prefix, so "arm-eabi-"
	/// becomes "arm-eabi". Location is the parent of bin, which is the Directory itself.
	/// </summary>
	public ToolchainDefinition GetDefinition(ToolchainImportSource detectionResult)
	{
		string prefix = detectionResult.Identifier;
		string binDir = Path.Combine(detectionResult.Directory, "bin");
		ToolchainDefinition newToolchain = new ToolchainDefinition(false) {
			Name = prefix.TrimEnd('-'),
			Location = Path.GetDirectoryName(binDir),
			GCC = MakeOrNotMakeAbsolutePath(ProbeToolInSDKDir(binDir, prefix, "gcc"), detectionResult.Directory),
			GXX = MakeOrNotMakeAbsolutePath(ProbeToolInSDKDir(binDir, prefix, "g++"), detectionResult.Directory),
			GDB = MakeOrNotMakeAbsolutePath(ProbeToolInSDKDir(binDir, prefix, "gdb"), detectionResult.Directory),
			AR = MakeOrNotMakeAbsolutePath(ProbeToolInSDKDir(binDir, prefix, "ar"), detectionResult.Directory),
			OBJCOPY = MakeOrNotMakeAbsolutePath(ProbeToolInSDKDir(binDir, prefix, "objcopy"), detectionResult.Directory),
			Make = MakeOrNotMakeAbsolutePath(FileLocator.FindExistingFile(binDir, "make.exe"), detectionResult.Directory),
			AdditionalPathDirectories = new string[] { MakeOrNotMakeAbsolutePath(binDir, detectionResult.Directory) },
			SourceDirMapping = new SourceDirMapping(),
		};

		// An empty prefix would leave an empty Name, so the import source's text in parentheses is
		// used instead.
		if (newToolchain.Name == "")
			newToolchain.Name = "(" + detectionResult.ToString() + ")";

		return newToolchain;
	}

	/// <summary>
	/// Name holds a file-dialog filter in description|patterns pairs that match gdb executables and
	/// both toolchain file names, and Id holds the prompt text.
	/// </summary>
	public string Name { get { return "GDB Binaries and Toolchain Files|*gdb*.exe;toolchain.xml;CustomToolchain.xml|All Files|*.*"; } }
	public string Id { get { return "Locate a GDB executable or a toolchain file"; } }
	public string Version { get { return "Linux"; } }
}


class AutoInstallToolchainItem : ToolchainChoiceBase
{
	VisualGDB.Backend.DownloadablePackageCatalog.ToolchainSummary _options;
	public AutoInstallToolchainItem(VisualGDB.Backend.DownloadablePackageCatalog.ToolchainSummary options)
	{
		_options = options;
	}

	public bool CanProvidePath { get { return true; } }

	/// <summary>
	/// Shows the install form modally. On cancel it returns false with a null path; otherwise it
	/// returns the install directory the form reports.
	/// </summary>
	public bool TryGetPath(out string path)
	{
		path = null;
		ToolchainInstallForm wnd = new ToolchainInstallForm(_options);
		if (wnd.ShowDialog() != DialogResult.OK)
			return false;

		path = wnd.installDirectory;
		return true;
	}

	public override string ToString()
	{
		return string.Format("{0} (will be automatically installed)", _options.PackageDescription);
	}
}

class DownloadMoreToolchainsItem : ToolchainChoiceBase
{
	BSPEngine.ToolchainType _kind;
	public DownloadMoreToolchainsItem(BSPEngine.ToolchainType kind)
	{
		_kind = kind;
	}
	public override string ToString()
	{
		return "(download more toolchains from downloads.example)";
	}

	/// <summary>
	/// Opens the package manager filtered to toolchains of the stored kind. It returns true with a
	/// null path whatever the window returns, and CanProvidePath is false for this item.
	/// </summary>
	public bool TryGetPath(out string path)
	{
		var rc = HostHelpers.ShowWindowDialog(new PackageManagerWindow(null, FixedPackageFilter.Toolchains, _kind));
		path = null;
		return true;
	}

	public bool CanProvidePath { get { return false; } }
}

class DefaultToolchainFactory
{
	/// <summary>
	/// Builds a toolchain that names its tools with no directory. isClang switches the unique ID,
	/// the compilers, the display name and the required packages: clang adds Python and LLVM in
	/// place of GCC. An empty host name shows as "remote machine". The wrapper is typed Linux and
	/// copies the inner Name.
	/// </summary>
	public static CustomToolchain CreateDefaultCustomToolchain(string hostMachine, bool isClang = false)
	{
		if (string.IsNullOrEmpty(hostMachine))
			hostMachine = "remote machine";

		var toolchain = new ToolchainDefinition(true)
		{
			UniqueID = isClang ? "com.dravidor.toolchain.default-llvm" : "com.dravidor.toolchain.default-gcc",
			GCC = isClang ? "clang" : "gcc",
			GXX = isClang ? "clang++" : "g++",
			GDB = "gdb",
			AR = "ar",
			OBJCOPY = "objcopy",
			Make = "make",
			Name = string.Format("Default {0}-based toolchain on {1}", isClang ? "Clang" : "GCC", hostMachine),
			SourceDirMapping = new VisualGDBProjectHelpers.SourceDirMapping
			{
				PathStyle = GDBPathStyle.RemoteUnix
			},
			RequiredLinuxPackages = isClang ? new TestableLinuxPackage[] { LinuxPackages.LLVMClang, LinuxPackages.Python, LinuxPackages.Binutils, LinuxPackages.Make } :
			new TestableLinuxPackage[] { LinuxPackages.GCC, LinuxPackages.Make, LinuxPackages.Binutils }
		};

		return new CustomToolchain
		{
			Name = toolchain.Name,
			Type = BSPEngine.ToolchainType.Linux,
			Toolchain = toolchain
		};
	}
}

class PrefixedToolchainProvider : IToolchainProvider2
{
	/// <summary>
	/// A null path surfaces as cancellation. The prefix is everything before the last
	/// case-sensitive "gdb" in the whole path, directory included, so "/opt/tc/bin/arm-linux-gdb"
	/// gives "/opt/tc/bin/arm-linux-".
	/// </summary>
	public ToolchainImportSource FindToolchain(string detectedPath)
	{
		if(detectedPath == null)
			throw new OperationCanceledException();
		int idx = detectedPath.LastIndexOf("gdb");
		if (idx == -1)
			throw new Exception("Cannot detect toolchain prefix: the selected file name does not contain 'gdb'");

		return new ToolchainImportSource { 
			Directory = PathHelper.GetDirectoryName(detectedPath),
			Identifier = detectedPath.Substring(0, idx)
		};
	}
	/// <summary>
	/// Appends each tool name to that prefix, which gives full tool paths, and keeps the prefix as
	/// Location; make is taken by bare name.
	/// </summary>
	public ToolchainDefinition GetDefinition(ToolchainImportSource detectionResult)
	{
		string prefix = detectionResult.Identifier;
		return new ToolchainDefinition(true)
		{
			GCC = prefix + "gcc",
			GXX = prefix + "g++",
			GDB = prefix + "gdb",
			AR = prefix + "ar",
			OBJCOPY = prefix + "objcopy",
			Make = "make",
			Location = prefix,
		};
	}

	/// <summary>
	/// Name and Id throw, so this provider has no display name or filter of its own.
	/// </summary>
	public string Name { get { throw new NotSupportedException(); } }
	public string Id { get { throw new NotSupportedException(); } }
	public string Version => null;
}

class YoctoToolchainProvider : IToolchainProvider2
{
	private readonly RemoteHostSettings _remoteHost;

	public YoctoToolchainProvider(RemoteHostSettings remoteHost)
	{
		_remoteHost = remoteHost;
	}

	public string Name { get { throw new NotSupportedException(); } }
	public string Id { get { throw new NotSupportedException(); } }
	public string Version { get { return null; } }

	/// <summary>
	/// Identifier carries the environment script path. The script is sourced remotely and $CC is echoed
	/// under a marker; if the marker line is missing, null is returned so the toolchain is treated
	/// as invalid. On success, tools stay as shell variables that the setup file defines at build
	/// time.
	/// </summary>
	public ToolchainDefinition GetDefinition(ToolchainImportSource detectionResult)
	{
		string yoctoScript = detectionResult.Identifier;
		ModifiedEnvirionment envFile = new ModifiedEnvirionment { EnvironmentSetupFiles = new[] { yoctoScript }.ToList() };

		using (TargetController exec = HostHelpers.DefaultContext.HostConnectionFactory.OpenTarget(_remoteHost, AccessFlags8.None, null))
		{
			List<string> lines = exec.ExecuteLines("echo", "VisualGDB_YOCTO_GCC=${CC}", null, envFile, -1, true);
			// Both failures are logged, the second one with every output line, and both return
			// null.
			if (lines == null)
			{
				Logger.Instance.Error("Failed to query yocto GCC from " + yoctoScript);
				return null;
			}
			if (lines.FirstOrDefault(l => l.StartsWith("VisualGDB_YOCTO_GCC=")) == null)
			{
				Logger.Instance.Error("Failed to query yocto GCC from " + yoctoScript + ". Output:");
				foreach (string s in lines)
					Logger.Instance.Error("\t" + s);
				return null;		//Make the yocto toolchain invalid if we cannot detect yocto paths
			}

			// Location and EnvironmentSetupFile both hold the script path. GetEnvironment attaches
			// that file only for Unix definitions, which the true argument makes this one.
			return new ToolchainDefinition(true)
			{
				GCC = "${CC}",
				GDB = "${GDB}",
				AR = "${AR}",
				GXX = "${CXX}",
				OBJCOPY = "${OBJCOPY}",
				Make = "make",
				Name = null,
				EnvironmentSetupFile = yoctoScript,
				Location = yoctoScript
			};
		}
	}

	public ToolchainImportSource FindToolchain(string detectedPath)
	{
		// Identifier keeps the full script path, which GetDefinition later hands to the remote
		// shell.
		return new ToolchainImportSource { Identifier = detectedPath, Directory = PathHelper.GetDirectoryName(detectedPath) };
	}
}

class FileLocator
{
	/// <summary>
	/// Returns the combined path if a file exists there, otherwise null.
	/// </summary>
	public static string FindExistingFile(string directory, string fileName)
	{
		string fullPath = Path.Combine(directory, fileName);
		if (File.Exists(fullPath))
			return fullPath;
		return null;
	}
}
