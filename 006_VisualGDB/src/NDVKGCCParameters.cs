/*
 * Finds the GCC settings used to build Linux kernel modules on a target machine. It installs any
 * missing packages, then builds a throwaway test module through the kernel's make with V=1, and
 * parses the verbose log for each compiler command that compiles the test source. Each of those
 * commands is then run on empty input to get raw specs, and the first one that works is returned.
 * CommandToGetDefaultGCCSpecs is the callback handed to GCCSpecsDetector, and it reads
 * mBuildCommand and mBuildArguments, so both must be set for the current command before
 * DetectSpecs is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BSPEngine;
using ZalmeZa.Commands;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Linux_Packages;
using VisualGDBExtensibility;

/// <summary>
/// Immutable group of four strings, each set once by the constructor.
/// </summary>
public struct StringQuad
{
	public readonly string FirstValue, SecondValue, ThirdValue, FourthValue;
	public StringQuad(string firstValue, string secondValue, string thirdValue, string fourthValue)
	{
		FirstValue = firstValue;
		SecondValue = secondValue;
		ThirdValue = thirdValue;
		FourthValue = fourthValue;
	}
};

class KernelGccSpecsDetector
{
	public readonly TargetController Host;
	BuildSettings2 mBuildSettings;
	readonly LinuxKernelCrossCompilationSettings mExistingSettings;
	/// <summary>
	/// mBuildCommand and mBuildArguments hold the compiler command being tried. DetectCompilerSpecs
	/// writes them before each DetectSpecs call, and the callback reads them.
	/// </summary>
	string mKernelDir, mBuildCommand, mBuildArguments;

	public KernelGccSpecsDetector(TargetController host, BuildSettings2 buildSettings, string kernelDir, LinuxKernelCrossCompilationSettings existingSettings = null)
	{
		Host = host;
		mBuildSettings = buildSettings;
		mKernelDir = kernelDir;
		mExistingSettings = existingSettings;
	}

	/// <summary>
	/// If kernelDir is null, the build path comes from the parsed kernel version; otherwise the
	/// given directory is used.
	/// </summary>
	public KernelGccSpecsDetector(TargetController host, BuildSettings2 buildSettings, KernelVersion parsedVersion, string kernelDir, LinuxKernelCrossCompilationSettings existingSettings = null)
		: this (host, buildSettings, kernelDir == null ? LinuxKernelModuleBuilder.GetKernelBuildPath(parsedVersion) : kernelDir, existingSettings)
	{
	}

	public static string[] ProgressSteps = new string[] { "Checking packages...", "Creating a test module...", "Building a test module...", "Detecting GCC specs...", "Checking environment..." };

	/// <summary>
	/// A command that throws is remembered and the next one is tried, and a command that returns
	/// null specs is skipped. If none gives specs, the last exception is rethrown, or a generic one
	/// if there was none.
	/// </summary>
	public DetectionResult DetectCompilerSpecs(IBuildTask task)
	{
		PackageInstaller installer = new PackageInstaller(Host.RemoteSettings, HostHelpers.AppServices.HostConnectionFactory);
		TestableLinuxPackage[] neededPackages = new TestableLinuxPackage[] { LinuxPackages.KernelModulePackage, LinuxPackages.GCC };
		installer.InstallMissingPackages(neededPackages, task);
		task.ReportTaskCompletion(true);  //Alert 0

		using (TestModuleBuilder session = new TestModuleBuilder(Host, task, mKernelDir, mExistingSettings, mBuildSettings))
		{
			Exception lastException = null;
			foreach (CompilerCommand variant in session.CollectCompileCommands())
			{
				mBuildCommand = variant.Compiler;
				mBuildArguments = string.Join(" ", variant.Arguments);
				RawGCCSpecs specs = null;
				try
				{
					specs = GCCSpecsDetector.DetectSpecs(new RunGCCWithEmptyInput(CommandToGetDefaultGCCSpecs), "c++", null);
				}
				catch (Exception e)
				{
					lastException = e;
					continue;
				}
				if (specs != null)
				{
					// gcc ran with mKernelDir as its working directory, so a relative include dir
					// such as "include" becomes mKernelDir + "/include".
					for (int i = 0; i < specs.RawIncludeDirs.Count; i++)
						if (!specs.RawIncludeDirs[i].StartsWith("/"))
							specs.RawIncludeDirs[i] = mKernelDir + "/" + specs.RawIncludeDirs[i];
					// Files taken from -include options in the build log get the same rooting, so
					// relative paths resolve against the kernel directory.
					foreach(string ff in variant.ForcedIncludes)
						if(ff.StartsWith("/"))
							specs.ForcedIncludeFiles.Add(ff);
						else specs.ForcedIncludeFiles.Add(mKernelDir + "/" + ff);
					task.ReportTaskCompletion(true);  //Alert 3

					DetectionResult result = new DetectionResult() { Specs = specs };
					IHostConnectionInfo connection = Host.Backend as IHostConnectionInfo;
					// The environment is checked only when the backend exposes connection info
					// with a host name. Otherwise VariableMismatches stays null.
					if (connection != null && connection.HostName != null)
					{
						int t = HostHelpers.AppServices.AppSettings.Common.Other.EnvironmentCheckTimeout;
						result.VariableMismatches = EnvironmentChecker.FindEnvironmentMismatches(Host, connection.HostName, t);
					}
					result.ToolchainStatus = CompilerProbe.MeasureClockOffset(Host);
					return result;
				}
			}
			if (lastException != null)
				throw lastException;
			throw new Exception("Cannot detect GCC specs");
		}
	}

	private string[] CommandToGetDefaultGCCSpecs(string arguments)
	{
		// A GUID in the script name keeps repeated runs from overwriting each other's scripts.
		string path = "dump-gdb-settings-" + Guid.NewGuid().ToString();
		string dir = Host.TempDirectory + "/VisualGDB/";
		// Removes the "-x c++" switch from the detector's arguments.
		arguments = arguments.Replace("-x c++", "");
		// The script pipes empty input into the compiler, with the detector's arguments followed
		// by the kernel build's own flags: "echo | <compiler> <detector args> <kernel args>".
		string content = "echo | " + mBuildCommand + " " + arguments + " " + mBuildArguments;
		Host.UploadTextFile(dir, path, content);

		// env starts as null and is filled through ref. The returned option string is ignored
		// here, unlike in CollectCompileCommands, where it is added to the make command line.
		ModifiedEnvirionment env = null; LinuxKernelModuleBuilder.BuildCrossCompileArguments(mExistingSettings, ref env);
		CommandLineAction action = new CommandLineAction() { Command = "sh", Arguments = dir + path, WorkingDirectory = mKernelDir, Environment = env,};
		int returnValue = 0;
		string[] rv = Host.ExecuteArray(out returnValue, action.Command, action.Arguments, action.WorkingDirectory, action.Environment, 10000, false, null);
		Host.IsDirectory(dir + path);
		// On a nonzero exit the script name and content go into the exception's log so the failing
		// command can be seen.
		if (returnValue != 0)
			throw new ToolProbeException(action, Host.RemoteSettings, "Failed to detect gcc specs for kernel modules", rv, returnValue, new CommandLogEntry[] { new CommandLogEntry(dir + path, content, false), });

		return rv;
	}

	/// <summary>
	/// Specs holds the first successful detection. VariableMismatches is null when no check ran.
	/// ToolchainStatus holds the value from MeasureClockOffset.
	/// </summary>
	public class DetectionResult
	{
		public RawGCCSpecs Specs;
		public EnvironmentChecker.VariableMismatchRecord[] VariableMismatches;
		public int ToolchainStatus;
	}

	public class TestModuleBuilder : IDisposable
	{
		readonly TargetController Kernel;
		readonly string mKernelDir, mPath;
		readonly IBuildTask mHost;
		readonly LinuxKernelCrossCompilationSettings mSettings;
		readonly BuildSettings2 mBuildSettings;

		public string KernelDirectory
		{
			get { return mKernelDir; }
		}

		/// <summary>
		/// Each builder gets its own temporary directory named with a GUID. When a task is given,
		/// output for that directory goes to an OutputCapture for that task.
		/// </summary>
		public TestModuleBuilder(TargetController kernel, IBuildTask host, string kernelDir, LinuxKernelCrossCompilationSettings settings, BuildSettings2 buildSettings)
		{
			Kernel = kernel;
			mKernelDir = kernelDir;
			string path = string.Format(kernel.TempDirectory + "/VisualGDB-{0}", Guid.NewGuid().ToString());
			if(host == null)
				kernel.SubscribeOutput(path, null);
			else
				kernel.SubscribeOutput(path, new OutputLineHandler2(new OutputCapture(host).HandleLine));
			mPath = path;
			mHost = host;
			mSettings = settings;
			mBuildSettings = buildSettings;
		}

		public CompilerCommand[] CollectCompileCommands()
		{
			List<CompilerCommand> result = new List<CompilerCommand>();
			Kernel.UploadTextFile(mPath, "VisualGDBSpecDetectModule_main.c", LinuxKernelModuleBuilder.GenerateModuleSource("VisualGDBSpecDetectModule"));
			using (StringWriter sw = new StringWriter())
			{
				LinuxKernelModuleBuilder.WriteMakefile(sw, "VisualGDBSpecDetectModule", "VisualGDBSpecDetectModule_main.o", mBuildSettings);
				Kernel.UploadTextFile(mPath, "Makefile", sw.ToString());
			}
			mHost?.ReportTaskCompletion(true);  //Alert 1

			ModifiedEnvirionment env = new ModifiedEnvirionment();
			string additionalOptions = LinuxKernelModuleBuilder.BuildCrossCompileArguments(mSettings, ref env);
			// The result has the form: -C "<kernel dir>" M="<temp dir>" V=1<cross options>
			// modules. V=1 makes kbuild print the full compiler commands, and those are parsed
			// below.
			string arguments = string.Format("-C \"{0}\" M=\"{1}\" V=1{2} modules", KernelDirectory, mPath, additionalOptions);

			OutputLineHandler2 handler = null;
			if (mHost != null)
				handler = new OutputLineHandler2(new OutputCapture(mHost).HandleLine);

			CommandLineAction action = new CommandLineAction() { Command = "make", Arguments = arguments, Environment = env };
			int returnValue = 0;
			List<string> rvList = Kernel.ExecuteCapture(out returnValue, action.Command, action.Arguments, action.WorkingDirectory, action.Environment, -1, false, CommandFlags.None, handler);
			// A missing capture and a nonzero exit code are both treated as a failed build.
			if (rvList == null || returnValue != 0)
				throw new ToolProbeException(action, Kernel.RemoteSettings, "Failed to build test kernel module.", rvList?.ToArray(), returnValue, new CommandLogEntry[0]);

			mHost?.ReportTaskCompletion(true); //Alert 2

			foreach (string line in rvList.Select(x => x.Trim()))
			{
				// Only compile commands for the test source (lines containing " -c ") are used.
				// Linker and other lines are skipped.
				if (!line.Contains("VisualGDBSpecDetectModule_main.c") || !line.Contains(" -c "))
					continue;

				// The first token is the compiler and the rest are its arguments. Anything after
				// the first ';' is a following shell command and is dropped.
				int spaceIndex = line.IndexOf(' ');
				if (spaceIndex != -1)
				{
					string fileToRun = line.Substring(0, spaceIndex);
					string specParamList = line.Substring(spaceIndex + 1);
					int index = specParamList.IndexOf(';');
					if (index != -1)
						specParamList = specParamList.Substring(0, index);
					List<string> extraIncludeFiles = new List<string>();
					List<string> paramsArray = new List<string>(specParamList.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

					// After a removal, j is stepped back so the element that moved into slot j is
					// checked. For example, [-nostdinc, -include, k.h, -c, -o, m.o, m.c] leaves
					// the arguments [-nostdinc] and the forced includes [k.h].
					for (int j = 0; j < paramsArray.Count; j++)
					{
						if (paramsArray[j] == "-c")
							paramsArray.RemoveAt(j--);
						else if (paramsArray[j] == "-o")
						{
							// Removes "-o" and then its output-file value, which has moved into
							// the same slot.
							paramsArray.RemoveAt(j);
							paramsArray.RemoveAt(j--);
						}
						else if(paramsArray[j]=="-include")
						{
							extraIncludeFiles.Add(paramsArray[j + 1]);
							paramsArray.RemoveAt(j);
							paramsArray.RemoveAt(j--);
						}
						else if (paramsArray[j].EndsWith(".c"))
							paramsArray.RemoveAt(j--);
						else if (paramsArray[j].StartsWith("-Wp,"))
							paramsArray.RemoveAt(j--);
					}
					result.Add(new CompilerCommand() { Compiler = fileToRun, Arguments = paramsArray.ToArray(), ForcedIncludes = extraIncludeFiles.ToArray() });
				}
			}
			// If the build log has no usable compile line, there is nothing to probe, so this
			// throws with the full log.
			if (result.Count < 1)
				throw new ToolProbeException(action, Kernel.RemoteSettings, "Failed to detect GCC command line from kernel module build log.", rvList?.ToArray(), returnValue, new CommandLogEntry[0]);
			return result.ToArray();
		}

		public void Dispose()
		{
			Kernel.IsFile(mPath);
		}
	}

	/// <summary>
	/// One compiler command parsed from the build log: the executable, the kept flags, and the
	/// forced-include paths as written, which may be relative.
	/// </summary>
	public struct CompilerCommand
	{
		public string Compiler;
		public string[] Arguments;
		public string[] ForcedIncludes;
	}
}
