/*
 * Gathers contracts used across the debugger's UI and backend. They cover describing values under
 * inspection, building compiled trace programs, opening and scoping sessions, reporting build and
 * status events, and hosting tool windows. Several are lifetime-bound through IDisposable, so the
 * object that creates a session, scope or event source also owns its disposal.
 */
using System;
using VisualGDB.Interactive_Common;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public interface IDebugValueInfo
{
    string Name { get; }
    string UniqueID { get; }
    string TypeName { get; }
    ChangeFlags Source { get; }
    ValueLocation Value { get; }
    ValueStorage Owner { get; }
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.ITracedDataValueView ValueView { get; }
}

public interface IConfiguratorResources
{
    System.Windows.ResourceDictionary LoadConfiguratorResources();
    bool UseVsThemeColors { get; }
}

public interface IMethodLookup
{
    ArgumentModel.ParsedName[] FindMethods(string name);
    string GetMethodName(ArgumentModel.ParsedName method);
}

public interface ITraceProgramFactory
{
    BSPEngine.Tracing.ICompiledTraceProgram CreateTraceProgram(LayoutItem[] items, ulong baseAddress);
}

/// <summary>
/// Joins Begin and End with IDisposable, so a session is opened, started, ended and then disposed
/// by its creator.
/// </summary>
public interface IDisposableSession : IVirtualMachineFileOpener, IDisposable
{
    void Begin();
    void End();
}

public interface ICommitScopeProvider
{
    /// <summary>
    /// Returns an IDisposable, so a caller can wrap the work in a using block and the scope ends
    /// when that block exits.
    /// </summary>
    IDisposable CreateCommitScope();
}

internal interface IDebugEventSource : IDisposable
{
    IReplyHandler Session { get; }
    /// <summary>
    /// wait and context control how attaching uses the given handle; context may be left out and
    /// defaults to null.
    /// </summary>
    void Attach(EventWaitHandle waitHandle, bool wait, object context = null);
    bool IsActive { get; }
    event EventHandler<CMakeErrorEventArgs> LineReceived;
    event CommandCallback StatusChanged;
    event EventHandler<ProgressEventArgs> DataReceived;
}

public interface IProjectOperations
{
    string ProjectName { get; }
    IDisposableSession CreateSession(string name);
    IVirtualMachineFileOpener OpenSession(string name);
    void Configure(AuxiliaryPackageKind kind);
    void Remove(string name);
    string Describe(HostEntry host);
    void Update(IBspSettings settings, string name);
}

/// <summary>
/// Implementers have to provide the build-step host, resource holder and disposal contracts as well
/// as coverage lookup.
/// </summary>
internal interface ICodeCoverageSource : IBuildStepHost, IResourceHolder, IDisposable
{
    VisualGDB.Backend.Subsystems.CodeCoverageInfo GetCoverage(ProjectContext4 context);
}

public interface IChecksumCalculator
{
    /// <summary>
    /// Takes a 64-bit starting value but returns an int; offset and length select the part of data
    /// that is read, for example offset 4 and length 8 read bytes 4 to 11.
    /// </summary>
    int Checksum(ulong initialValue, byte[] data, int offset, int length);
}

internal interface IValueResolver
{
    ITimingInfo LookupValue(DataPoint point);
    /// <summary>
    /// The range is given as two doubles, and the values come back untyped in an object array.
    /// </summary>
    object[] GetValues(double start, double end);
}

internal interface IKernelSessionConfigurator
{
    bool IsConfigured { get; }
    void Configure(VisualGDB.LinuxKernel.KernelRelease release, VisualGDB.LinuxKernel.Subsystems.LinuxKernelSessionSettings settings, VisualGDBProjectHelpers.GDBSettings gdbSettings);
}

internal interface IIntegralValueSource
{
    byte[] GetBytes();
    /// <summary>
    /// A source offers its raw bytes and two integral views, the value itself and a separate base
    /// value.
    /// </summary>
    VisualGDBExpressions.ExpressionValue.Integral GetIntegralValue();
    VisualGDBExpressions.ExpressionValue.Integral GetIntegralBaseValue();
}

public interface IWindowHost
{
    /// <summary>
    /// Key presses come in with the project they belong to, and raw window messages go through
    /// ProcessMessage.
    /// </summary>
    void ProcessKey(IProjectInfo project, Keys keys);
    Control HostControl { get; }
    string Title { get; }
    void ProcessMessage(Message message);
    Rectangle Bounds { get; }
    void SetVisible(bool visible);
}
