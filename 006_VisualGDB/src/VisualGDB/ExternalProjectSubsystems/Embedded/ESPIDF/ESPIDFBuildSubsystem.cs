/*
 * Defines the XML-serialized settings of the make-based ESP-IDF build subsystem and its
 * per-configuration extension. A provider maps the subsystem ID to these types and creates
 * ESPIDFProjectSubsystem. ESPIDFEnvironment turns toolchain, SDK and project paths into bash
 * command lines and make arguments. GetEnvironment2 combines the project settings with the
 * configuration's extension through the IDF session. ESPIDFBuildOperation then runs make or make
 * clean, first clearing the output directory when the stored "toolchain;SDK" path string differs
 * from the current one.
 */
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.Common_GUI.WPF.Toolchains;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.Utils;
using static VisualGDB.WPF.Embedded.IDFCheckoutDatabase;
using VisualGDBExtensibility;
using MeldeTia.Tools;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	/// <summary>
	/// These XmlType names are the serialized identities; the settings name equals SubsystemIdValue
	/// and the extension adds ".extension".
	/// </summary>
	[XmlType("com.visualgdb.build.external.esp-idf")]
	public class ESPIDFBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
	{
		public string SourceDirectory;
		public IDFCheckout IDFCheckout;
		/// <summary>
		/// Zero means one job per processor and 1 means no -j flag (see RunTask).
		/// </summary>
		public int BuildThreadCount;
	}

	[XmlType("com.visualgdb.build.external.esp-idf.extension")]
	public class ESPIDFBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
	{
		public string OutputSubdirectory;
		public string SDKConfigFile;
		public bool EnableVerboseBuild;
		public string ExtraMakeArguments;
	}
}

class ESPIDFBuildSubsystemNodeProvider : IRequestHandler, IValueConverter2
{
	public const string SubsystemIdValue = "com.visualgdb.build.external.esp-idf";

	public string Name => SubsystemIdValue;

	public Type[] SupportedTypes => new Type[] { typeof(ESPIDFBuildSubsystemSettings), typeof(ESPIDFBuildSubsystemSettingsExtension) };

	public Type TargetType => null;

	/// <summary>
	/// Ignores the input and returns default settings.
	/// </summary>
	public object Convert(object setting)
	{
		return new ESPIDFBuildSubsystemSettings();
	}

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		return new ESPIDFProjectSubsystem(project, session);
	}
}

struct ESPIDFEnvironment
{
	public string InstallPath, SdkPath, ProjectDir, ExtraMakeArguments;
	public SDKType SdkType;
	public string SdkConfigPath, BuildDirName;
	public bool VerboseBuild;
	public string[] PathEntries;

	/// <summary>
	/// ESP-ADF SDKs use ADF_PATH, and every other SDK type uses IDF_PATH.
	/// </summary>
	string GetIDFPathVariable()
	{
		if (SdkType == SDKType.ESPADF)
			return "ADF_PATH";
		return "IDF_PATH";
	}

	public CommandLineAction CreateBashCommand(string makeCommand)
	{
		var fn = Path.Combine(InstallPath, "bin\\bash.exe");
		string additionalPath = "";
		ModifiedEnvirionment mod = null;
		// Without bin\bash.exe the usr\bin layout is used, which also gets MSYSTEM=MINGW32 and
		// extra PATH entries.
		if (!File.Exists(fn))
		{
			fn = Path.Combine(InstallPath, "usr\\bin\\bash.exe");
			if (PathEntries != null)
			{
				// Keeps only relative entries without a colon, e.g. "mingw32\bin" becomes
				// "/mingw32/bin", joined with ":" and put before $PATH.
				var cpath = string.Join(":", from p in PathEntries where PathUtils.IsRootedPath(p) == false && !p.Contains(":") select "/" + p.Replace('\\', '/'));
				additionalPath = " && export PATH=" + cpath + ":$PATH";
			}
			mod = new ModifiedEnvirionment();
			mod.Records.Add(new ModifiedEnvirionment.Record("MSYSTEM", "MINGW32"));
		}

		// Passed by ref because mod is still null for the bin\bash.exe layout and the method may
		// replace it.
		EnvironmentPatcher.MarkComponentsPaths(ref mod);
		// The && chain stops at the first failing step, and the whole chain goes to bash --login
		// -c as one double-quoted argument.
		string bashcmd = $"export {GetIDFPathVariable()}={SdkPath} && export BATCH_BUILD=1{additionalPath} && export -n PYTHONHOME && export LANG=en_US && cd {ProjectDir} && {makeCommand}";
		return new CommandLineAction
		{
			Command = fn,
			Arguments = "--login -c \"" + bashcmd + "\"",
			Environment = mod,
		};
	}

	public void LaunchShell(string currentSolutionPath)
	{
		string batchCommand = $"export {GetIDFPathVariable()}={SdkPath} && " +
			$"cd {currentSolutionPath ?? ProjectDir}";
		CommandLineAction cmd;
		// Prefers mintty, then MinGW32; the trailing "&& bash" leaves an interactive shell open
		// after the exports and cd.
		if (File.Exists(Path.Combine(InstallPath, "bin\\mintty.exe")))
		{
			cmd = new CommandLineAction
			{
				Command = Path.Combine(InstallPath, "bin\\mintty.exe"),
				Arguments = "-e bash --login -i -c \"" + batchCommand + " && bash\"",
			};
		}
		else if (File.Exists(Path.Combine(InstallPath, "MinGW32.exe")))
		{
			cmd = new CommandLineAction
			{
				Command = Path.Combine(InstallPath, "MinGW32"),
				Arguments = "bash --login -i -c \"" + batchCommand + " && bash\"",
			};
		}
		else
			throw new Exception("Don't know how to launch ESP-IDF shell in this toolchain");
		// Starts the shell without waiting and without the modified environment that
		// CreateBashCommand uses.
		Process.Start(cmd.Command, cmd.Arguments);
	}

	public string GetMakeArguments(string buildDirOverride = null, string sdkConfigOverride = null)
	{
		string bd = buildDirOverride ?? ProjectDir + "/" + BuildDirName;
		string sd = sdkConfigOverride ??  ProjectDir + "/" + SdkConfigPath;
		// E.g. ProjectDir "/p", BuildDirName "build/Debug", SdkConfigPath "sdkconfig-debug",
		// non-verbose, no extra arguments gives "BUILD_DIR_BASE='/p/build/Debug'
		// SDKCONFIG='/p/sdkconfig-debug' V=0"; TrimEnd drops the space left by the empty extras.
		return ($"BUILD_DIR_BASE='{bd}' SDKCONFIG='{sd}' V=" + (VerboseBuild ? 1 : 0) + " " + ExtraMakeArguments).TrimEnd();
	}

	public ConfigurationProcess.PerConfigurationSettings CreateEnvironmentSettings()
	{
		return new ConfigurationProcess.PerConfigurationSettings
		{
			EnvironmentPath = InstallPath + ";" + SdkPath
		};
	}
}

class ESPIDFProjectSubsystem : ToolchainProjectBase
{
	string _SourceDir;
	readonly EspIdfProjectSubsystem _IDFSubsystem;
	public readonly ESPIDFBuildSubsystemSettings SubsystemSettings;

	public ESPIDFProjectSubsystem(ProjectInfo2 project, IRemoteSession session)
	{
		_SourceDir = project.ProjectFolder;
		// A session of any other type is rejected here, so Resolve throws for non-IDF projects.
		_IDFSubsystem = session as EspIdfProjectSubsystem ?? throw new Exception("Not an ESP-IDF project subsystem: " + session?.ToString());

		if (!(project.ProjectConfiguration.Build is ESPIDFBuildSubsystemSettings legacy))
			throw new Exception("Unexpected settings object: " + project.ProjectConfiguration.Build);
		SubsystemSettings = legacy;
	}

	public override void Apply(IDataSink collection)
	{
		base.Apply(collection);
		collection.Add(new ESPIDFProjectPropertyPage.Stub());
	}

	public override string ComputeCommand(IRemoteSession session, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
	{
		if(projectInfo != null)
		{
			// Without project info there is no target path to report, so null is returned.
			return projectInfo.TargetPath;
		}
		return null;
	}

	public override ToolchainKey ToolchainKey => SubsystemSettings.ToolchainID;
	public override BuildRunner GetEnvironment(ProjectContext4 context) { return new ESPIDFBuildOperation(context, this); }

	public override void Register(BuildDirectoryOption option)
	{
		option.SetDirectoryOverride("$(LocalSourceDir)", false);
	}

	public override string OutputDirectory
	{
		get
		{
			// Empty means the $(ProjectDir) macro; otherwise it is combined with the project
			// folder, and a rooted SourceDirectory replaces it.
			if (string.IsNullOrEmpty(SubsystemSettings.SourceDirectory))
				return "$(ProjectDir)";
			else
				return Path.Combine(_SourceDir, SubsystemSettings.SourceDirectory);
		}
	}

	public override IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object configSource)
	{
		return new ESPIDFToolchainConfigurator(context, this, _IDFSubsystem, buildContext);
	}

	public ESPIDFEnvironment GetEnvironment2(ProjectContext4 context)
	{
		// Configurations without the make-based extension cannot build and throw here.
		var extension = context.ProjectConfiguration.Extensions.BuildExtension as ESPIDFBuildSubsystemSettingsExtension ?? throw new Exception("Missing ESP-IDF build settings extension");
		return _IDFSubsystem.CreateBuildInfo(context, SubsystemSettings.IDFCheckout, extension.SDKConfigFile, extension.OutputSubdirectory, extension.EnableVerboseBuild, extension.ExtraMakeArguments);
	}

	public static List<VisualGDBConfiguration> CreateConfigurations(bool usingNativeIDFProject)
	{
		var ret = new List<VisualGDBConfiguration>();
		// Native IDF projects get default CMake extensions, while make projects get separate
		// output directories and sdkconfig files per configuration.
		if (usingNativeIDFProject)
		{
			ret.Add(new VisualGDBConfiguration { Name = "Debug", BuildSettingsExtension = new ESPIDFCMakeBuildSubsystemSettingsExtension() });
			ret.Add(new VisualGDBConfiguration { Name = "Release", BuildSettingsExtension = new ESPIDFCMakeBuildSubsystemSettingsExtension() });
		}
		else
		{
			ret.Add(new VisualGDBConfiguration
			{
				Name = "Debug",
				BuildSettingsExtension = new ESPIDFBuildSubsystemSettingsExtension { OutputSubdirectory = "build/Debug", SDKConfigFile = "sdkconfig-debug" },
			});
			ret.Add(new VisualGDBConfiguration
			{
				Name = "Release",
				BuildSettingsExtension = new ESPIDFBuildSubsystemSettingsExtension { OutputSubdirectory = "build/Release", SDKConfigFile = "sdkconfig-release" },
			});
		}

		return ret;
	}
}

class ESPIDFBuildOperation : ProjectTaskBase
{
	ProjectContext4 _Operation;
	ESPIDFProjectSubsystem _Subsystem;
	/// <summary>
	/// Holds the EnvironmentPath of the last successful build inside the build directory.
	/// </summary>
	private const string hashFile = "IDFParameters.txt";

	public ESPIDFBuildOperation(ProjectContext4 context, ESPIDFProjectSubsystem subsystem)
	{
		_Operation = context;
		_Subsystem = subsystem;
	}

	public override bool RunTask(bool rebuildAll, EventWaitHandle handle)
	{
		var env = _Subsystem.GetEnvironment2(_Operation);
		var compilePear = new CompilePear(_Operation);
		compilePear.RemoveYellowColor();
        
		var outputDir = Path.Combine(_Operation.ExecutablePath, env.BuildDirName);
		var hashPath = Path.Combine(outputDir, hashFile);
        // Any read or clear failure is swallowed so that a missing or locked file never stops the
        // build.
        try
		{
			if (File.Exists(hashPath))
			{
				var prevHash = File.ReadAllText(hashPath);
				var newHash = env.CreateEnvironmentSettings().EnvironmentPath;
				if (prevHash != newHash)
				{
					_Operation.WriteLine($"Found SDK version mismatch ({prevHash} => {newHash}). Deleting {outputDir}...", OutputLineType.Warning);
					ConfigurationProcess.ClearFolder(outputDir, 5);
				}
			}
		}
		catch
		{ }

		var extraArguments = "";
		// E.g. 0 on an 8-core machine gives " -j8", and 1 adds no -j.
		int MultiCoreBuildThreadCount = _Subsystem.SubsystemSettings.BuildThreadCount;
		if (MultiCoreBuildThreadCount == 0)
			MultiCoreBuildThreadCount = Environment.ProcessorCount;
		if (MultiCoreBuildThreadCount > 1)
			extraArguments += " -j" + MultiCoreBuildThreadCount;

		extraArguments += " " + env.GetMakeArguments();
		var cmd = env.CreateBashCommand("make" + extraArguments);
		// On failure the hash file keeps its previous value, because the write happens only after
		// success.
		if (!_Operation.ExecuteCommand(cmd, BuildCommandKind.Build, CommandFlags.None, true))
			return false;

		var output = _Operation.BuildInfo?.TargetPath;
		if (!string.IsNullOrEmpty(output))
			EmbeddedBuildInstance.ReportMemoryUtilization(_Operation, output, null);

		compilePear.SetupEnvironmentVariables(env);

        try
        {
			// A null path is stored as empty text; write errors, such as a missing output
			// directory, are ignored.
			File.WriteAllText(hashPath, env.CreateEnvironmentSettings().EnvironmentPath ?? "");
        }
        catch { }

		return true;
	}

	/// <summary>
	/// Runs "make clean" with the same build directory and sdkconfig, then checks the toolchain
	/// whatever the clean result was, and returns that result.
	/// </summary>
	public override bool WaitForTask(EventWaitHandle handle)
	{
		var env = _Subsystem.GetEnvironment2(_Operation);

		string extraArguments = "";
		extraArguments += " clean";
		extraArguments += " " + env.GetMakeArguments();
		var cmd = env.CreateBashCommand("make" + extraArguments);
		var ret = _Operation.ExecuteCommand(cmd, BuildCommandKind.Build, CommandFlags.None, true);
		_Operation.TryVerifyToolchain();
		return ret;
	}
}
