/*
 * Checks that a GCC-style toolchain works by resolving its flags, probing tool versions, parsing
 * its specs, then compiling, linking and running a one-line C program through a TargetController.
 * Each stage that succeeds calls ReportTaskCompletion on the build task, in the order given by
 * StepMessages. StepNames puts these messages after the base probe step names. A failed compile,
 * link or run is handed back through the out error while the parsed specs are still returned.
 * Failing to get specs or effective flags throws instead.
 */
using System;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using VisualGDB.Backend.Common;
using System.IO;
using VisualGDB.Backend.Subsystems;

class ToolchainTester2 : ProbeBase, IDisposable
{
	/// <summary>
	/// The order matches the ReportTaskCompletion calls in RunToolchainTests: specs, compile, link,
	/// then run.
	/// </summary>
	public static string[] StepMessages = new string[] { "Importing specs...", "Compiling test program...", "Linking test program...", "Running test program..." };
	protected string WorkingDirectory;
	private readonly IToolFlagsResolver flagsResolver;

	public ToolchainTester2(ManagedToolchain toolchain, ToolFlags flags, string cwd, VariableManager variableManager, IToolFlagsResolver flagsResolver) : base(TargetController.Create(), variableManager, toolchain, flags, false)
	{
		this.WorkingDirectory = cwd;
		this.flagsResolver = flagsResolver;
	}

	public static new string[] StepNames
	{
		get
		{
			// With N base step names the array holds N + 4 entries: the base names at 0..N-1, then
			// the four messages at N..N+3.
			string[] ret = new string[ProbeBase.StepNames.Length + StepMessages.Length];
			Array.Copy(ProbeBase.StepNames, ret, ProbeBase.StepNames.Length);
			Array.Copy(StepMessages, 0, ret, ProbeBase.StepNames.Length, StepMessages.Length);
			return ret;
		}
	}

	public RawGCCSpecs RunToolchainTests(IBuildTask p, out Exception error)
	{
		RawGCCSpecs result = null;
		// Spec parsing for "c++" is tried up to three times and stops at the first non-null
		// result, so this step is reported at most once.
		for (int i = 0; i < 3; i++)
		{
			result = ParseSpecs("c++");
			if (result != null)
			{
				p.ReportTaskCompletion(true);
				break;
			}
		}
		if (result == null)
			throw new Exception("Failed to parse GCC specs");

		const string sampleMain = "int main() {return 42;}";
		using (TargetController target = TargetController.Create())
		{
			string sourceFile = target.UploadTempFile("VisualGDB_TrivialCProgram.c", sampleMain, false);
			// Empty files are uploaded only to get target paths for the object file and executable
			// that GCC will write.
			string objectFile = target.UploadTempFile("VisualGDB_TrivialProgram.o", "", false);
			string outputFile = target.UploadTempFile("VisualGDB_TrivialProgram.exe", "", false);

			string arguments = string.Format("-c \"{0}\" -o \"{1}\" {2}", sourceFile, objectFile, CompilerFlags.GetEffectiveCFLAGS(false));
			OutputCapture capture = new OutputCapture(p);
			error = RunGCC(target, arguments, WorkingDirectory, out string[] stdout, out int code, capture, 10000, null);
			// On a compile failure the specs are still returned, with whatever RunGCC put into
			// error, and the link and run steps are not reported.
			if (code != 0)
				return result;
			p.ReportTaskCompletion(true);

			// The object file and the effective LDFLAGS sit between the StartGroup and EndGroup
			// flags.
			string linkArgs = string.Format("{0} \"{1}\" -o \"{2}\" {3} {4}", CompilerFlags.StartGroup, objectFile, outputFile, CompilerFlags.EffectiveLDFLAGS, CompilerFlags.EndGroup);
			error = RunGCC(target, linkArgs, WorkingDirectory, out stdout, out code, capture, 10000, null);
			if (code != 0)
				return result;
			p.ReportTaskCompletion(true);

			var cmd = new CommandLineAction() { Command = outputFile, Arguments = "", Environment = BuildEnvironment.Environment };
			code = target.ExecuteCommand(cmd.Command, cmd.Arguments, cmd.WorkingDirectory, cmd.Environment, null, -1, CommandFlags.None);

			// sampleMain returns 42, so any other exit code means the built program did not run as
			// expected.
			if (code != 42)
			{
				error = new ToolProbeException(cmd, target.RemoteSettings, "Failed to run the test program", new string[0], code, new CommandLogEntry[0]);
				return result;
			}
			p.ReportTaskCompletion(true);
		}
		// error is cleared only after all three build-and-run stages have passed.
		error = null;
		return result;
	}

	public ToolchainTestOutcome TestToolchain(IBuildTask task)
	{
		// Flags must be resolved before probing, since both ProbeVersions and the test build read
		// CompilerFlags.
		if (flagsResolver != null)
			CompilerFlags = flagsResolver.ResolveFlags(ToolchainClient, ToolchainClient, mt, CompilerFlags, task);
		// With no resolver, the flags passed to the constructor are used as they are.
		if (CompilerFlags == null)
			throw new Exception("Cannot determine effective GCC flags");

		ProbeBase.CompilerFlagsInfo info = ProbeVersions(task);
		ToolchainTestOutcome outcome = new ToolchainTestOutcome() { CompilerVersion = info.CompilerVersion, Linker = info.Linker, Debugger = info.Debugger };
		// Build and run failures land in outcome.SpecsError instead of being thrown, so the
		// version info above is kept.
		outcome.Specs = RunToolchainTests(task, out outcome.SpecsError);
		return outcome;
	}

	public void Dispose()
	{
	}

	public class ToolchainTestOutcome : ProbeBase.CompilerFlagsInfo
	{
	}
}
