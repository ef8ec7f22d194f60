/*
 * Probes an external compiler toolchain for its versions, its specs and whether it can build a
 * program. ProbeToolchain picks a path by the BSP toolchain subtype. The ARMCC, ARMClang, IAR and
 * CXSTM8 subtypes query compiler and linker version banners through CommandVersionProbe. Any other
 * toolchain, or none, goes through ProbeVersions and then RunTrivialCompileAndLink, which parses
 * specs and compiles and links a tiny program in temp files. Every step reports one completion on
 * the IBuildTask, so the order of ReportTaskCompletion calls has to match ProgressMessages.
 * CompilerFlags, inherited from ProbeBase, is shared state: the constructor may adjust it, and the
 * ARMClang path replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using MeldeTia;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;

public class ToolchainProbe : ProbeBase, IDisposable
{
    /// <summary>
    /// Extra files and libraries used only on the second link attempt, after the plain link of the
    /// test object fails.
    /// </summary>
    string[] _AdditionalFiles;
    /// <summary>
    /// Passed to every RunGCC call as the directory the tools run in.
    /// </summary>
    protected string WorkingDirectory;
    /// <summary>
    /// When true, RunTrivialCompileAndLink skips its link step and marks that task as skipped.
    /// </summary>
    readonly bool _LinkingOnly;
    /// <summary>
    /// Set when the constructor gets non-null flags. It decides whether an ARMClang spec-parsing
    /// exception is kept in SpecsError or only logged.
    /// </summary>
    bool _PrintAllErrors;
    /// <summary>
    /// The selected MCU. It can supply a custom main name, extra test-program lines and
    /// linker-script symbols, and may be null.
    /// </summary>
    LoadedBSP.ConfiguredMCU _MCU;

    // The headers GCC includes before every source on its own (file name -> why); the probe adds them to the parsed forced includes.
    static readonly Dictionary<string, string> StandardForcedFileNames = new Dictionary<string, string>
    {
        { "stdc-predef.h", "pre-included by GCC on glibc-based targets" },
    };

    /// <summary>
    /// The base class gets its own TargetController. ApplyKeilFlags runs only when the expanded MCU
    /// carries a KeilExtension and CompilerFlags exist. If the toolchain or its subtype is missing,
    /// the subtype falls back to the enum's default value.
    /// </summary>
    public ToolchainProbe(ManagedToolchain toolchainEngine, ToolFlags flags, string[] additionalFiles, string workingDirectory, VariableManager parameters, LoadedBSP.ConfiguredMCU mcu, bool linkingOnly)
        : base(TargetController.Create(), parameters, toolchainEngine, flags, false)
    {
        _AdditionalFiles = additionalFiles;
        WorkingDirectory = workingDirectory;
        _LinkingOnly = linkingOnly;
        _MCU = mcu;
        _PrintAllErrors = flags != null;

        if (mcu?.ExpandedMCU?.KeilExtension != null && CompilerFlags != null)
            EmbeddedProjectSubsystem.ApplyKeilFlags(CompilerFlags, mcu.ExpandedMCU, mcu.ExpandedMCU.KeilExtension, toolchainEngine.BSPToolchain?.Toolchain?.Subtype ?? default(ToolchainSubtype));
    }

    /// <summary>
    /// Builds a new array each time: ProbeBase.StepNames, then the three ProgressMessages. For
    /// example, if StepNames has 2 entries, the result has 5, with the messages at indexes 2 to 4.
    /// </summary>
    public static string[] ProbeSourceLines
    {
        get
        {
            string[] ret = new string[ProbeBase.StepNames.Length + ProgressMessages.Length];
            Array.Copy(ProbeBase.StepNames, ret, ProbeBase.StepNames.Length);
            Array.Copy(ProgressMessages, 0, ret, ProbeBase.StepNames.Length, ProgressMessages.Length);
            return ret;
        }
    }

    /// <summary>
    /// Fills bundle.Specs and then compiles and links a one-function program, reporting one task
    /// per step: specs, compile, link. If specs cannot be obtained, it throws. A failed compile or
    /// link is reported on progress, and handoverError holds whatever the last RunGCC call
    /// returned.
    /// </summary>
    public void RunTrivialCompileAndLink(ProbeResult bundle, IBuildTask progress, out Exception handoverError)
    {
        ToolProbeException specParsingError = null;
        try
        {
            // Parses specs up to three times while the result stays null. An exception leaves the
            // loop at once, so it is not retried.
            for (int retries = 0; retries < 3 && bundle.Specs == null; retries++)
                bundle.Specs = ParseSpecs("c++");
        }
        catch (Exception ex)
        {
            // Only a ToolProbeException is kept for rethrowing. Any other type leaves this null,
            // so the generic "Failed to parse GCC specs" exception is thrown instead.
            specParsingError = ex as ToolProbeException;
            RecordException(bundle, ex);
        }

        // The specs task is reported as done even when parsing failed. The failure surfaces as the
        // exception thrown just below.
        progress.ReportTaskCompletion(true);

        if (bundle.Specs == null)
            throw specParsingError ?? new Exception("Failed to parse GCC specs");

        bundle.Specs.ForcedIncludeFiles.AddRange(StandardForcedFileNames.Keys);

        handoverError = null;
        string mainName = "main";

        if (!string.IsNullOrEmpty(_MCU?.ExpandedMCU?.MainFunctionName))
            mainName = _MCU.ExpandedMCU.MainFunctionName;

        string testProgram = "int " + mainName + "() {return 0;}";

        // If AdditionalTestProgramLines is null, the null-conditional gives null, which is not
        // equal to false, so nothing is prepended. With one line such as "#include <x.h>", the
        // program becomes that line, a newline, and then "int main() {return 0;}".
        if (_MCU?.ExpandedMCU?.AdditionalTestProgramLines?.IsNullOrEmpty() == false)
            testProgram = string.Join("\n", _MCU.ExpandedMCU.AdditionalTestProgramLines) + "\n" + testProgram;

        using (TargetController wd = TargetController.Create())
        {
            string cFile = wd.UploadTempFile("VisualGDB_TrivialCProgram.c", testProgram, false);
            // Empty placeholders are uploaded for the object and output files so that their temp
            // paths exist before GCC writes to them.
            string objFile = wd.UploadTempFile("VisualGDB_TrivialProgram.o", "", false);
            string binFile = wd.UploadTempFile("VisualGDB_TrivialProgram.bin", "", false);
            string compileLine = CompilerFlags.GetEffectiveCFLAGS(false);
            string compileCommand = string.Format("-c \"{0}\" -o \"{1}\" {2}", cFile, objFile, compileLine);

            progress.AppendLogLine(BuildEnvironment.GCC + " " + compileCommand);
            OutputCapture ca = new OutputCapture(progress);
            int ret;
            string[] output;

            handoverError = RunGCC(wd, compileCommand, WorkingDirectory, out output, out ret, ca, 10000, null);

            // A non-zero exit code ends the probe with the compile task marked failed, and the
            // link task is never reported.
            if (ret != 0)
            {
                progress.ReportTaskCompletion(false);
                return;
            }

            progress.ReportTaskCompletion(true);

            if (!_LinkingOnly)
            {
                // StartGroup and EndGroup bracket the object and LDFLAGS, so linker groups enclose
                // all the libraries.
                string linkLine = string.Format("{0} \"{1}\" -o \"{2}\" {3} {4}", CompilerFlags.StartGroup, objFile, binFile, CompilerFlags.EffectiveLDFLAGS, CompilerFlags.EndGroup);

                // Each symbol gets a GNU ld "--defsym" set to 0. For example, ["_estack"] appends
                // " -Wl,--defsym,_estack=0", so the linker script can resolve symbols the trivial
                // program never defines.
                if (_MCU?.ExpandedMCU?.SymbolsRequiredByLinkerScript != null)
                    linkLine += " " + string.Join(" ", _MCU.ExpandedMCU.SymbolsRequiredByLinkerScript.Select(s => "-Wl,--defsym," + s + "=0").ToArray());

                progress.AppendLogLine(BuildEnvironment.GCC + " " + linkLine);

                string linkerPath = null;
                string linkerName = BuildEnvironment?.BSPToolchainObject?.Toolchain?.LDExecutable;

                // The linker is taken from the compiler's directory. For example, GCC at
                // "/tc/bin/gcc" with LDExecutable "ld" gives "/tc/bin/ld". A null or empty name
                // leaves linkerPath null.
                if (linkerName != null && linkerName != "")
                    linkerPath = Path.Combine(Path.GetDirectoryName(BuildEnvironment.GCC), linkerName);

                handoverError = RunGCC(wd, linkLine, WorkingDirectory, out output, out ret, ca, 10000, linkerPath);

                // The retry happens only if the first link failed and there are additional files.
                // It appends each file quoted, then the C flags, and raises the timeout argument
                // from 10000 to 60000.
                if (ret != 0 && _AdditionalFiles != null && _AdditionalFiles.Length > 0)
                {
                    foreach (string info in _AdditionalFiles)
                        linkLine += string.Format(" \"{0}\"", info);

                    linkLine = linkLine + " " + compileLine;
                    progress.AppendLogLine(BuildEnvironment.GCC + " " + linkLine);
                    handoverError = RunGCC(wd, linkLine, WorkingDirectory, out output, out ret, ca, 60000, linkerPath);
                }

                if (ret != 0)
                {
                    progress.ReportTaskCompletion(false);
                    return;
                }

                progress.ReportTaskCompletion(true);
            }
            else
            {
                progress.SkipCurrentTask();
            }
        }
    }

    /// <summary>
    /// Compiles and links a C++ program that throws and catches an int, using GXX and CXXFLAGS.
    /// Exit code 0 means exceptions work. Any exception counts as unsupported, and one completion
    /// is reported either way.
    /// </summary>
    public bool CheckExceptionSupport(IBuildTask indicator)
    {
        try
        {
            string program = "void func() {throw 5;} int main() {try { func(); } catch(...) {} return 0;}";

            using (TargetController wd = TargetController.Create())
            {
                string cFile = wd.UploadTempFile("VisualGDB_ExceptionTest.cpp", program, false);
                string binFile = wd.UploadTempFile("VisualGDB_ExceptionTest.elf", "", false);

                string command = string.Format("\"{0}\" -o \"{1}\" {2}", cFile, binFile, CompilerFlags.EffectiveCXXFLAGS);

                int result;
                string[] output = wd.ExecuteArray(out result, BuildEnvironment.GXX, command, null, BuildEnvironment.Environment, 10000, false, null);

                indicator.ReportTaskCompletion(result == 0);
                return result == 0;
            }
        }
        catch
        {
            indicator.ReportTaskCompletion(false);
            return false;
        }
    }

    /// <summary>
    /// ARMCC path: the compiler's banner is matched against the MDK-ARM product-version pattern and
    /// its target is set to arm-none-eabi. The linker is then queried the same way from
    /// BinaryDirectory and LDExecutable under Location. Either query returning null throws, and the
    /// result carries only the compiler info.
    /// </summary>
    private ProbeResult ExtractARMCCBundle(BSPEngine.Toolchain mcuToolchain, IBuildTask progress)
    {
        var e = BuildEnvironment.Environment;
        OutputCapture recv = new OutputCapture(progress);

        VersionQueryResult compilerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.GCC), e, null,
            RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion.PrimaryIndex, recv.ProcessLine, true, "", false);

        if (compilerInfo == null)
            throw new Exception("Failed to query ARMCC version");

        progress.ReportTaskCompletion(true);
        compilerInfo.GnuEquivalentTarget = "arm-none-eabi";

        var linkerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.Location + "\\" + mcuToolchain.BinaryDirectory + "\\" + mcuToolchain.LDExecutable), e, null,
            RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, 2, recv.ProcessLine, true, "", false);

        if (linkerInfo == null)
            throw new Exception("Failed to query LD version");

        progress.ReportTaskCompletion(true);

        return new ProbeResult() { Compiler = compilerInfo };
    }

    /// <summary>
    /// IAR path: works like the ARMCC path, but both results take the toolchain's GNUTargetID as
    /// their GNU-equivalent target, and both use the IAR version pattern's primary index.
    /// </summary>
    private ProbeResult ExtractIARBundle(BSPEngine.Toolchain mcuToolchain, IBuildTask progress)
    {
        var e = BuildEnvironment.Environment;
        OutputCapture recv = new OutputCapture(progress);

        VersionQueryResult compilerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.GCC), e, null,
            RegularExpressionCollection.Instance.BuildMessages.IAR.IARToolProductVersion, RegularExpressionCollection.Instance.BuildMessages.IAR.IARToolProductVersion.PrimaryIndex, recv.ProcessLine, true, "", false);

        if (compilerInfo == null)
            throw new Exception("Failed to query IAR compiler version");

        progress.ReportTaskCompletion(true);
        compilerInfo.GnuEquivalentTarget = mcuToolchain.GNUTargetID;

        var linkerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.Location + "\\" + mcuToolchain.BinaryDirectory + "\\" + mcuToolchain.LDExecutable), e, null,
            RegularExpressionCollection.Instance.BuildMessages.IAR.IARToolProductVersion, RegularExpressionCollection.Instance.BuildMessages.IAR.IARToolProductVersion.PrimaryIndex, recv.ProcessLine, true, "", false);

        if (linkerInfo == null)
            throw new Exception("Failed to query IAR linker version");

        linkerInfo.GnuEquivalentTarget = mcuToolchain.GNUTargetID;
        progress.ReportTaskCompletion(true);


        return new ProbeResult() { Compiler = compilerInfo };
    }

    /// <summary>
    /// CXSTM8 path: works like the IAR path, except that both tools are run with "-vers" and the
    /// final true argument.
    /// </summary>
    private ProbeResult ExtractCXSTM8Bundle(BSPEngine.Toolchain mcuToolchain, IBuildTask progress)
    {
        var e = BuildEnvironment.Environment;
        OutputCapture recv = new OutputCapture(progress);

        VersionQueryResult compilerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.GCC), e, null,
            RegularExpressionCollection.Instance.BuildMessages.CXSTM8.CosmicToolVersion, RegularExpressionCollection.Instance.BuildMessages.CXSTM8.CosmicToolVersion.PrimaryIndex, recv.ProcessLine, true, "-vers", true);

        if (compilerInfo == null)
            throw new Exception("Failed to query CXSTM8 compiler version");

        progress.ReportTaskCompletion(true);
        compilerInfo.GnuEquivalentTarget = mcuToolchain.GNUTargetID;

        var linkerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.Location + "\\" + mcuToolchain.BinaryDirectory + "\\" + mcuToolchain.LDExecutable), e, null,
            RegularExpressionCollection.Instance.BuildMessages.CXSTM8.CosmicToolVersion, RegularExpressionCollection.Instance.BuildMessages.CXSTM8.CosmicToolVersion.PrimaryIndex, recv.ProcessLine, true, "-vers", true);

        if (linkerInfo == null)
            throw new Exception("Failed to query CXSTM8 linker version");

        linkerInfo.GnuEquivalentTarget = mcuToolchain.GNUTargetID;
        progress.ReportTaskCompletion(true);

        return new ProbeResult() { Compiler = compilerInfo };
    }

    /// <summary>
    /// ARMClang path: the compiler is run with "--version --target=arm-none-eabi" against the
    /// ARMClang version pattern, and the linker is matched with the MDK-ARM pattern. The method
    /// then also tries to parse specs.
    /// </summary>
    private ProbeResult ExtractARMClangBundle(BSPEngine.Toolchain mcuToolchain, IBuildTask progress)
    {

        var e = BuildEnvironment.Environment;
        OutputCapture recv = new OutputCapture(progress);

        VersionQueryResult compilerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.GCC), e, null,
            RegularExpressionCollection.Instance.BuildMessages.Keil.ARMClangProductVersion, 2, recv.ProcessLine, true, "--version --target=arm-none-eabi", false);

        if (compilerInfo == null)
            throw new Exception("Failed to query ARMCC version");

        progress.ReportTaskCompletion(true);
        compilerInfo.GnuEquivalentTarget = "arm-none-eabi";

        var linkerInfo = CommandVersionProbe.RunAndMatchVersion(ToolchainClient, TranslatePath(BuildEnvironment.Location + "\\" + mcuToolchain.BinaryDirectory + "\\" + mcuToolchain.LDExecutable), e, null,
            RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion.PrimaryIndex, recv.ProcessLine, true, "", false);

        if (linkerInfo == null)
            throw new Exception("Failed to query LD version");

        progress.ReportTaskCompletion(true);
        ProbeResult ret = new ProbeResult() { Compiler = compilerInfo };


        try
        {
            // Replaces the shared CompilerFlags with a merge of the toolchain's CompilationFlags,
            // so ParseSpecs and any later call on this instance see the merged flags.
            CompilerFlags = CompilerFlags.Merge(BuildEnvironment.BSPToolchainObject?.Toolchain?.CompilationFlags);

            for (int i = 0; i < 3 && ret.Specs == null; i++)
                ret.Specs = ParseSpecs("c++");
        }
        catch (Exception ex)
        {
            // Spec failures on this path are not fatal. The version result is still returned, and
            // the error is kept in SpecsError only when _PrintAllErrors is set.
            Logger.Warning.WriteException(ex, "failed to detect ARMClang specs");
            if (_PrintAllErrors)
                ret.SpecsError = ex;
        }

        return ret;
    }

    public ProbeResult ProbeToolchain(IBuildTask progress)
    {
        BSPEngine.Toolchain mcuToolchain = BuildEnvironment?.BSPToolchainObject?.Toolchain;

        // A null toolchain, or any subtype besides these four, falls through to the generic probe
        // below.
        if (mcuToolchain != null)
        {
            switch (mcuToolchain.Subtype)
            {
                case ToolchainSubtype.ARMCC:
                    return ExtractARMCCBundle(mcuToolchain, progress);

                case ToolchainSubtype.ARMClang:
                    return ExtractARMClangBundle(mcuToolchain, progress);

                case ToolchainSubtype.IAR:
                    return ExtractIARBundle(mcuToolchain, progress);

                case ToolchainSubtype.CXSTM8:
                    return ExtractCXSTM8Bundle(mcuToolchain, progress);
            }
        }



        // Only CompilerVersion, Linker and Debugger are copied over. RunTrivialCompileAndLink then
        // fills Specs, and its handover error lands in SpecsError. A spec-parsing exception from
        // it propagates out of this method.
        var bundle = ProbeVersions(progress);
        ProbeResult ret = new ProbeResult() { CompilerVersion = bundle.CompilerVersion, Linker = bundle.Linker, Debugger = bundle.Debugger };
        RunTrivialCompileAndLink(ret, progress, out ret.SpecsError);
        return ret;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The order matches the three tasks RunTrivialCompileAndLink reports: specs, compile, then
    /// link.
    /// </summary>
    public static string[] ProgressMessages = new string[] { "Importing specs...", "Compiling test program...", "Linking test program..." };

    public class ProbeResult : ProbeBase.CompilerFlagsInfo
    {
    }
}
