using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IFileCopier
{
    void CopyFile(p7 operation);
}

/// <summary>
/// The GUID, the dual/dispatchable flags and the DispIds all have to match the COM type library
/// this interface is imported from. Changing any of them breaks binding at run time, not at compile
/// time.
/// </summary>
[ComImport]
[Guid("4A3DF050-23BD-11D2-939F-00A0C91EEDBA")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComVisible(true)]
public interface IComDispatchInfo
{
    /// <summary>
    /// Late-bound callers reach this property through IDispatch by this DispId, so the DispId must
    /// not change even if the property is renamed.
    /// </summary>
    [DispId(1610743808)]
    string Description
    {
        // InternalCall with no body is the usual shape for an imported COM member, because the
        // runtime supplies the call through the interop layer.
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }
    [DispId(1610743809)]
    object Payload
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.Struct)]
        get;
    }
}

/// <summary>
/// This is an IUnknown-only interface, so calls go through vtable slots in declaration order.
/// Reordering, inserting or removing methods shifts every slot and calls the wrong native function.
/// </summary>
[Guid("EC2EA1BA-4975-4826-9E6F-6949AC42BFE1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComEnumerator
{
    int GetCount();
    /// <summary>
    /// The item is marshaled as a VARIANT-style struct, so Diagnostic's layout has to match what
    /// the native side writes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Struct)]
    Diagnostic GetItem(int index);
}

public interface IStreamWriter : IDisposable
{
    void Write(byte[] data);
    /// <summary>
    /// The default of -1 is compiled into each call site that omits count. Changing it here has no
    /// effect on callers until they are rebuilt.
    /// </summary>
    void WriteRange(byte[] data, int offset, int count = -1);
}

internal interface IRepairable
{
    string Title
    {
        get;
    }
    VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt
    {
        get;
    }
    void Repair(IDebugSessionCommands commands, object context);
}

public interface IToggleNotifier
{
    bool IsActive
    {
        get;
        set;
    }
    event DataReceivedHandler StateChanged;
    event EventCallback ModeChanged;
}

/// <summary>
/// Handler signature for project-change notifications. Every subscriber must accept these three
/// parameters in this order.
/// </summary>
public delegate void ProjectChangedHandler(GdbSession session, MiSession.Symbol symbol, bool flag);

internal interface IRemoteHostValidator
{
    /// <summary>
    /// Settings is passed by ref, so an implementation may replace the caller's instance as well as
    /// return a result.
    /// </summary>
    bool Validate(ref ZalmeZa.Commands.RemoteHostSettings settings, object context);
}

/// <summary>
/// Delegate that produces a byte array when given a count and a flag.
/// </summary>
public delegate byte[] DataProducer(int count, bool flag);

public interface ITracepointSource
{
    string Prefix
    {
        get;
    }
    string Message
    {
        get;
    }
    IEnumerable<ITracepointInfo> Locations
    {
        get;
    }
    ITracepointInfo Resolve(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.PersistentTracepointLocation location);
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TracepointTypeIcon Icon
    {
        get;
    }
    TracepointSourceInfo[] GetArguments(string name);
}

internal interface IProjectSettingsProvider : IValueConverter2
{
    IPathMapper2[] GetSettings(VisualGDB.VisualGDBProjectSettings2 settings);
}

public interface IReadyState
{
    bool IsReady
    {
        get;
    }
}

public interface IDeviceCatalog : l03
{
    string GetName(SourcedPath path);
    void Filter(Func<IProjectNode2, bool> predicate);
    void Select(SourcedPath path, bool flag = false);
    string Label
    {
        get;
    }
    ObservableCollection<string> GetNames(SourcedPath path);
}

public interface IBspSettings : IAsyncRunner
{
    string Name
    {
        get;
    }
    string Path
    {
        get;
    }
    bool IsEnabled
    {
        get;
    }
    bool IsDefault
    {
        get;
    }
    string Version
    {
        get;
    }
    void SetTimeout(int timeout);
    void SetOptions(BuildOptions options);
    bool Contains(string name);
}

internal interface IWpfHost : IPropertyPage
{
    System.Windows.UIElement WPFControl
    {
        get;
    }
}

/// <summary>
/// The type parameter keeps its leading-underscore name, so implementers refer to it as written.
/// </summary>
internal interface ITargetHolder<_TargetType>
{
    _TargetType Target
    {
        get;
    }
}

public interface IStreamReader : IDisposable
{
    /// <summary>
    /// The return value is the number of bytes placed into the buffer, which can be fewer than
    /// count.
    /// </summary>
    int Read(byte[] buffer, int offset, int count);
    int ReadRange(byte[] buffer, int offset, int count);
}

/// <summary>
/// The GUID and the hidden/dual/dispatchable flags must match the shell COM type library this
/// interface is imported from.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E")]
[ComVisible(true)]
public interface IShortcutLink : IShellLink
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743820)]
    void Resolve([In] int flags);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743821)]
    int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string path);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743822)]
    void SetIconLocation([In] [MarshalAs(UnmanagedType.BStr)] string path, [In] int index);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743823)]
    void Save([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object fileName);
}

public interface IToolchainProvider2
{
    string Name
    {
        get;
    }
    string Id
    {
        get;
    }
    string Version
    {
        get;
    }
    ToolchainImportSource FindToolchain(string name);
    VisualGDB.Wizard.Toolchains.ToolchainDefinition GetDefinition(ToolchainImportSource source);
}
