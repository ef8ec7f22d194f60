using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Toolchains;
using ZalmeZa.Commands;

/// <summary>
/// Common part of the toolchain probes: queries the versions of the toolchain's tools (the four
/// steps in StepNames) and reads the compiler's built-in specs.
/// </summary>
public class ProbeBase
{
	protected TargetController ToolchainClient;
	protected VariableManager workflows;
	protected ManagedToolchain mt;
	protected ToolFlags CompilerFlags;
	readonly bool m_ThrowOnFailure;

	protected ToolchainDefinition BuildEnvironment => mt?.ComputedToolchain;

	public ProbeBase(TargetController client, VariableManager variables, ManagedToolchain toolchain, ToolFlags flags, bool throwOnFailure)
	{
		ToolchainClient = client;
		workflows = variables;
		mt = toolchain;
		CompilerFlags = flags;
		m_ThrowOnFailure = throwOnFailure;
	}

	/// <summary>
	/// One entry per task completion reported by ProbeVersions, in that order.
	/// </summary>
	public static string[] StepNames = new string[] { "Checking C compiler...", "Checking C++ compiler...", "Checking GDB debugger...", "Checking Make..." };

	/// <summary>
	/// Progress steps to pass when running ProbeVersions alone.
	/// </summary>
	public static string[] ProgressHandler => StepNames;

	public class CompilerFlagsInfo
	{
		public VersionQueryResult CompilerVersion;
		public VersionQueryResult Linker;
		public VersionQueryResult Debugger;
		public VersionQueryResult Make;
		public VersionQueryResult Compiler;
		public RawGCCSpecs Specs;
		public Exception SpecsError;
		public Exception Exception;
		public string HaveCompiler;
		public bool HaveSpecs;
		public bool HasGDB;
		public Dictionary<string, string> InstalledLinuxPackages;
		/// <summary>
		/// Target triplet the C compiler reports (what "gcc -dumpmachine" prints).
		/// </summary>
		public string GCCDumpMachineOutput;
		/// <summary>
		/// Specs that replace the detected ones when the project is created.
		/// </summary>
		public RawGCCSpecs CustomGCCSpecs;
		/// <summary>
		/// Specs including the compiler's built-in include directories.
		/// </summary>
		public RawGCCSpecs SpecsWithBuiltins;
		/// <summary>
		/// Set when the toolchain lacks the chosen language standard, so the project needs CMake.
		/// </summary>
		public bool ImpliesCMake;

		public bool IsAppleToolchain => (CompilerVersion?.Target ?? GCCDumpMachineOutput)?.Contains("apple") == true;

		/// <summary>
		/// Writes what the toolchain test found into a configuration makefile, as comments (make
		/// ignores them): the versions of the compiler, linker, debugger and make that answered,
		/// and the target the compiler builds for.
		/// </summary>
		public void WriteToMakeFile(System.IO.TextWriter writer)
		{
			writer.WriteLine("#Toolchain test results");
			void WriteVersion(string tool, VersionQueryResult result)
			{
				if (!string.IsNullOrEmpty(result?.Version))
					writer.WriteLine("#" + tool + ": " + result.Version);
			}
			WriteVersion("Compiler", CompilerVersion ?? Compiler);
			WriteVersion("Linker", Linker);
			WriteVersion("Debugger", Debugger);
			WriteVersion("Make", Make);
			string target = CompilerVersion?.Target ?? GCCDumpMachineOutput;
			if (!string.IsNullOrEmpty(target))
				writer.WriteLine("#Target: " + target.Trim());
			writer.WriteLine("");
		}
	}

	/// <summary>
	/// Runs the probe in a progress window titled "Testing toolchain".
	/// </summary>
	public static T RunProbe<T>(IOperationCallback<T> probe, string[] steps) => HostHelpers.AppServices.ExecuteSafe(probe, "Testing toolchain", 500, steps);

	/// <summary>
	/// Runs the probe again for as long as shouldRepeat holds for its result (at most three times).
	/// </summary>
	public static T RepeatWhile<T>(IOperationCallback<T> probe, Func<T, bool> shouldRepeat) where T : CompilerFlagsInfo
	{
		T result = null;
		for (int i = 0; i < 3; i++)
		{
			result = HostHelpers.AppServices.ExecuteSafe(probe, "Testing toolchain", 500);
			if (!shouldRepeat(result))
				break;
		}
		return result;
	}

	/// <summary>
	/// A result needs another run when it carries an error and no compiler was found.
	/// </summary>
	public static bool IsOkay(CompilerFlagsInfo result) => result != null && result.Exception != null && result.HaveCompiler == null;

	/// <summary>
	/// Runs a compiler locally with empty input; returns its output lines, or null when it fails.
	/// </summary>
	public static string[] RunTool(ToolFlags flags, string compiler, string arguments, ModifiedEnvirionment environment)
	{
		using (var target = TargetController.Create())
		{
			string args = arguments + " " + (flags?.GetEffectiveCFLAGS(true) ?? "");
			var result = target.ExecuteArray(out int code, compiler, args, null, environment, 10000, true, null);
			return code == 0 ? result : null;
		}
	}

	protected string TranslatePath(string path) => workflows?.RemotePathToPath(path) ?? path;

	/// <summary>
	/// Runs the compiler with empty input and the given arguments on the toolchain client.
	/// </summary>
	protected virtual string[] GetDumpedGdbSettings(string arguments)
	{
		var result = ToolchainClient.ExecuteArray(out int code, BuildEnvironment.GCC, arguments + " " + CompilerFlags.GetEffectiveCFLAGS(true), null, BuildEnvironment.Environment, 10000, false, null);
		return code == 0 ? result : null;
	}

	/// <summary>
	/// Reads the built-in include directories and macros from the output of "gcc -E -dM -v" for the
	/// given language ("c" or "c++"); null when the compiler could not be run.
	/// </summary>
	public RawGCCSpecs ParseSpecs(string language)
	{
		var lines = GetDumpedGdbSettings("-x " + language + " -E -dM -v -");
		if (lines == null)
			return null;
		var specs = new RawGCCSpecs();
		bool inIncludes = false;
		foreach (var line in lines)
		{
			if (line.StartsWith("#include <...> search starts here:") || line.StartsWith("#include \"...\" search starts here:"))
				inIncludes = true;
			else if (line.StartsWith("End of search list."))
				inIncludes = false;
			else if (inIncludes && line.StartsWith(" "))
				specs.RawIncludeDirs.Add(line.Trim());
			else if (line.StartsWith("LIBRARY_PATH="))
			{
				// The driver joins the directories with the host's path separator: ';' on Windows
				// (where ':' follows drive letters), ':' elsewhere.
				string list = line.Substring("LIBRARY_PATH=".Length);
				char separator = list.Contains(";") ? ';' : ':';
				foreach (var dir in list.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
					if (!specs.RawLibraryPaths.Contains(dir.Trim()))
						specs.RawLibraryPaths.Add(dir.Trim());
			}
			else if (line.StartsWith("#define "))
			{
				string def = line.Substring(8);
				int space = def.IndexOf(' ');
				specs.PreprocessorMacros.Add(space < 0 ? new PreprocessorMacro { Key = def } : new PreprocessorMacro { Key = def.Substring(0, space), Value = def.Substring(space + 1) });
			}
		}
		return specs;
	}

	/// <summary>
	/// Runs one GCC step; the exit code and output come back through the out parameters, and a
	/// failure also as the returned exception. A null exe runs the toolchain's GCC.
	/// </summary>
	protected Exception RunGCC(TargetController target, string arguments, string workingDirectory, out string[] output, out int exitCode, OutputCapture capture, int timeout, string exe)
	{
		var action = new CommandLineAction { Command = exe ?? BuildEnvironment.GCC, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = BuildEnvironment.Environment };
		output = target.ExecuteArray(out exitCode, action.Command, action.Arguments, action.WorkingDirectory, action.Environment, timeout, false, capture.AppendLine);
		if (exitCode == 0)
			return null;
		return new ToolProbeException(action, target.RemoteSettings, "Failed to run " + action.Command, output ?? new string[0], exitCode, new CommandLogEntry[0]);
	}

	protected void RecordException(CompilerFlagsInfo result, Exception ex)
	{
		if (m_ThrowOnFailure)
			throw ex;
		result.Exception = ex;
	}

	VersionQueryResult ProbeStep(IBuildTask task, CompilerFlagsInfo result, Func<OutputLineHandler2, VersionQueryResult> probe)
	{
		VersionQueryResult version = null;
		try
		{
			version = probe(task == null ? null : (OutputLineHandler2)new OutputCapture(task).ProcessLine);
		}
		catch (Exception ex)
		{
			RecordException(result, ex);
		}
		task?.ReportTaskCompletion(version != null);
		return version;
	}

	/// <summary>
	/// Queries the C compiler, the C++ compiler (which also links C++ programs), GDB and Make in the
	/// order of StepNames.
	/// </summary>
	public CompilerFlagsInfo ProbeVersions(IBuildTask task)
	{
		var env = BuildEnvironment;
		var result = new CompilerFlagsInfo();
		result.CompilerVersion = ProbeStep(task, result, h => CommandVersionProbe.ProbeGcc(ToolchainClient, TranslatePath(env.GCC), env.Environment, h, m_ThrowOnFailure));
		result.Linker = ProbeStep(task, result, h => CommandVersionProbe.ProbeGcc(ToolchainClient, TranslatePath(env.GXX), env.Environment, h, m_ThrowOnFailure));
		result.Debugger = ProbeStep(task, result, h => CommandVersionProbe.ProbeGdb(ToolchainClient, TranslatePath(env.GDB), env.Environment, h, m_ThrowOnFailure));
		result.Make = ProbeStep(task, result, h => CommandVersionProbe.ProbeGnuMake(ToolchainClient, TranslatePath(env.Make), env.Environment, h, m_ThrowOnFailure));
		result.HasGDB = result.Debugger != null;
		result.GCCDumpMachineOutput = result.CompilerVersion?.Target;
		return result;
	}

	/// <summary>
	/// Tool versions plus whether the compiler's specs can be read on the host.
	/// </summary>
	protected CompilerFlagsInfo CheckHostSpecs(IBuildTask task, Dictionary<string, string> installedPackages)
	{
		var result = ProbeVersions(task);
		result.InstalledLinuxPackages = installedPackages;
		result.HaveSpecs = result.CompilerVersion != null && ParseSpecs("c") != null;
		return result;
	}

	/// <summary>
	/// Returns the compiler version when the specs for the language can be read, else null.
	/// </summary>
	protected string CheckTargetCompiler(string language)
	{
		var specs = ParseSpecs(language);
		if (specs == null)
			return null;
		return CommandVersionProbe.ProbeGcc(ToolchainClient, TranslatePath(language == "c++" ? BuildEnvironment.GXX : BuildEnvironment.GCC), BuildEnvironment.Environment, null, false)?.Version ?? "";
	}
}
