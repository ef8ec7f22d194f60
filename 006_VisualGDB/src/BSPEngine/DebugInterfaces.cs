/*
 * Describes how a debug method plugs into a session. An IDebugMethodController creates
 * configurators and starts a GDB stub from an IDebugStartService and a DebugStartContext. It
 * returns an IGDBStubInstance that wraps the launched external tool. The stub instance can connect
 * GDB, wait for the tool to start, classify its output and create live memory evaluators or
 * instruction tracers. The start service gives the stub project paths, variable expansion, tool
 * launching, TCP port allocation and ELF section info.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BSPEngine
{
    public interface ICustomStepOverInterruptsController
    {
        IDisposable DisableInterrupts();
    }

    public interface IDebugMethodController
    {
        ICustomDebugMethodConfigurator CreateConfigurator(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host);
        ICustomSettingsTypeProvider TypeProvider { get; }
        /// <summary>
        /// Both arguments come from the caller, and the returned stub instance is IDisposable, so
        /// whoever starts the stub disposes it.
        /// </summary>
        IGDBStubInstance StartGDBStub(IDebugStartService startService, DebugStartContext context);
        /// <summary>
        /// The legacy settings come in as a string dictionary along with the method's directory;
        /// the result is an untyped settings object.
        /// </summary>
        object TryConvertLegacyConfiguration(IBSPConfiguratorHost host, string methodDirectory, Dictionary<string, string> legacyConfiguration);
        bool SupportsConnectionTesting { get; }
    }

    public interface IDebugMethodController2 : IDebugMethodController
    {
        /// <summary>
        /// The enum values are separate bits, so one property can report several features at once.
        /// </summary>
        DebugMethodControllerCapabilities Capabilities { get; }
    }

    public interface IDebugStartService
    {
        Dictionary<string, string> SystemDictionary { get; }
        EmbeddedDebugMode Mode { get; }
        LoadedBSP.ConfiguredMCU MCU { get; }
        ICommandLineHelper CommandLineHelper { get; }
        string TargetPath { get; }
        string ProjectDirectory { get; }
        /// <summary>
        /// Both flags widen the expansion: BSP variables as well as project ones, and relative
        /// paths turned into absolute ones.
        /// </summary>
        string ExpandProjectVariables(string expression, bool alsoExpandBSPVariables, bool convertRelativePathsToAbsolute);
        bool IsCurrentFirmwareAlreadyProgrammed();
        void OnFirmwareProgrammedSuccessfully();
        /// <summary>
        /// Takes the launch info struct and returns a handle; through it the caller sends text,
        /// stops the process, reads output and gets lines as events.
        /// </summary>
        IExternalToolInstance LaunchCommandLineTool(CommandLineToolLaunchInfo info);
        ITCPPortAllocator BeginAllocatingTCPPorts();
        IBasicGUIService GUIService { get; }
        IELFFileInfo TargetFileInfo { get; }
        string GetPathWithoutSpaces(string path);
        IAdvancedProjectDebugService AdvancedDebugService { get; }
    }

    public interface IDebugStartService2 : IDebugStartService
    {
        IBasicLoggingService LoggingService { get; }
        IRemoteHostingContext RemoteContext { get; }
    }

    public interface IELFFileInfo
    {
        string Path { get; }
        long TotalSize { get; }
        ELFSectionInfo[] GetLoadableSections();
    }

    public interface IExternalToolInstance
    {
        void SendText(string text);
        void TerminateProgram();
        bool SendBreak();
        bool IsRunning { get; }
        string AllText { get; }
        int ExitCode { get; }
        /// <summary>
        /// Nullable, so a tool instance can report no process ID at all.
        /// </summary>
        int? PID { get; }
        event EventHandler<LineReceivedEventArgs> LineReceived;
    }

    public interface IExternallyProgrammableProjectDebugContext : IAdvancedProjectDebugContext
    {
        string ExternalProgrammingOptionName { get; }
        string ExternalProgrammingOptionHint { get; }
    }

    public interface IExternallyProgrammedProjectDebugService : IAdvancedProjectDebugService
    {
        void ProgramFLASHMemoryUsingExternalTool(ProgramMode mode);
        string TryGetProgrammingCOMPortIfKnown(bool showGUIIfUndefined);
    }

    public interface IGDBStubInstance : IDisposable
    {
        IExternalToolInstance Tool { get; }
        void ConnectGDBToStub(IDebugStartService service, ISimpleGDBSession session);
        /// <summary>
        /// Takes a ManualResetEvent the caller can set from another thread during the wait, and
        /// returns a bool with the outcome.
        /// </summary>
        bool WaitForToolToStart(ManualResetEvent cancelEvent);
        ILiveMemoryEvaluator CreateLiveMemoryEvaluator(IDebugStartService service);
        string TryGetMeaningfulErrorMessageFromStubOutput();
        object LocalGDBEndpoint { get; }
        IConsoleOutputClassifier OutputClassifier { get; }
    }

    public interface IGDBStubInstance2 : IGDBStubInstance
    {
        void ResumeTarget();
    }

    /// <summary>
    /// IGDBStubInstance3 builds on IGDBStubInstance2, but IGDBStubInstance4 derives straight from
    /// the base, so a stub can implement 4 without 2 or 3 and each has to be checked for
    /// separately.
    /// </summary>
    public interface IGDBStubInstance3 : IGDBStubInstance2
    {
        IInstructionTracer TryCreateInstructionTracer();
        bool TryRequestVirtualStop();
        bool IsVirtuallyStopped(ISimpleGDBSession session);
    }

    public interface IGDBStubInstance4 : IGDBStubInstance
    {
        void OnDebugSessionExiting(ISimpleGDBSession session, DebugSessionExitReason reason);
    }

    public interface IHiddenStopAwaiter : IDisposable
    {
        /// <summary>
        /// Waits up to the given timeout and returns a bool; the awaiter is IDisposable, so its
        /// owner disposes it after the wait.
        /// </summary>
        bool WaitForStop(int timeout);
    }

    public interface IInstructionTracer : IDisposable
    {
        event Action<System.Exception> Exception;
        int InstructionSizeInBytes { get; }
        IStatisticalInstructionTracer StartStatisticalTracing();
        /// <summary>
        /// addressCount tells the tracer how many recent addresses to gather into the returned
        /// dump.
        /// </summary>
        RecentAddressDump GetRecentAddresses(int addressCount);
    }

    public interface IInstructionTracer2 : IInstructionTracer
    {
        event LiveMemoryLineHandler LineTransferred;
    }

    public interface IKernelModeDebugContext : IAdvancedProjectDebugContext
    {
        bool GDBRunsRemotely { get; }
        string AutoDetectedBoardName { get; }
    }
}
