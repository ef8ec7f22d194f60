/*
 * Declares shared contracts with no method bodies of their own. The COM types bind the Windows
 * shell automation object and a shell folder view through the runtime's interop layer, which
 * dispatches calls by vtable slot or by DispId. The plain .NET types cover several areas: tasks
 * with progress, test-result streams, debug settings, theme colours, symbol navigation, trace
 * field stores, report writers and binary buffers. The remaining structs, enums and a delegate
 * describe shell links, project trees, type bindings, file access and severity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BSPEngine;
using MeldeTia.Tasks;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

/// <summary>
/// Dual COM interface, so members can be reached by vtable slot or by DispId. Early-bound callers
/// depend on declaration order and late-bound callers on the DispId values, so reordering members
/// or editing an id breaks one path or the other.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("866738B9-6CF2-4DE8-8767-F794EBE74F4E")]
[ComVisible(true)]
public interface IShellDispatch : IShellAutomation
{
    /// <summary>
    /// The directory is passed as a VARIANT (UnmanagedType.Struct), so callers may hand in either a
    /// path string or a boxed shell folder constant.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020002)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder NameSpace([In][MarshalAs(UnmanagedType.Struct)] object directory);
    /// <summary>
    /// The rootFolder parameter is marked Optional, so callers may leave it out and let the shell
    /// choose its default root.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020003)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder BrowseForFolder([In] int hwnd, [In][MarshalAs(UnmanagedType.BStr)] string title, [In] int options, [Optional][In][MarshalAs(UnmanagedType.Struct)] object rootFolder);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020004)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object Windows();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020005)]
    void Open([In][MarshalAs(UnmanagedType.Struct)] object directory);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020006)]
    void Explore([In][MarshalAs(UnmanagedType.Struct)] object directory);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020007)]
    void MinimizeAll();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020008)]
    void UndoMinimizeALL();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020009)]
    void FileRun();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000a)]
    void CascadeWindows();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000b)]
    void TileVertically();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000c)]
    void TileHorizontally();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000d)]
    void ShutdownWindows();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000e)]
    void Suspend();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x6002000f)]
    void EjectPC();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020010)]
    void SetTime();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020011)]
    void TrayProperties();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020012)]
    void Help();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020013)]
    void FindFiles();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020014)]
    void FindComputer();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020015)]
    void RefreshMenu();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020016)]
    void ControlPanelItem([In][MarshalAs(UnmanagedType.BStr)] string cplName);
    /// <summary>
    /// The DispIds jump from 0x6002 to 0x6003 here and again later, grouping members into blocks;
    /// new members must take ids that do not collide with these.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030000)]
    int IsRestricted([In][MarshalAs(UnmanagedType.BStr)] string group, [In][MarshalAs(UnmanagedType.BStr)] string restriction);
    /// <summary>
    /// Only the file name is required; the four VARIANT arguments are optional and may be omitted
    /// from the end.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030001)]
    void ShellExecute([In][MarshalAs(UnmanagedType.BStr)] string file, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vArgs, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vDir, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vOperation, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vShow);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030002)]
    void FindPrinter([In][Optional][MarshalAs(UnmanagedType.BStr)] string name, [In][Optional][MarshalAs(UnmanagedType.BStr)] string location, [In][Optional][MarshalAs(UnmanagedType.BStr)] string model);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030003)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetSystemInformation([In][MarshalAs(UnmanagedType.BStr)] string name);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030004)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStart([In][MarshalAs(UnmanagedType.BStr)] string serviceName, [In][MarshalAs(UnmanagedType.Struct)] object persistent);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030005)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStop([In][MarshalAs(UnmanagedType.BStr)] string serviceName, [In][MarshalAs(UnmanagedType.Struct)] object persistent);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030006)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object IsServiceRunning([In][MarshalAs(UnmanagedType.BStr)] string serviceName);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030007)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object CanStartStopService([In][MarshalAs(UnmanagedType.BStr)] string serviceName);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60030008)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ShowBrowserBar([In][MarshalAs(UnmanagedType.BStr)] string clsidName, [In][MarshalAs(UnmanagedType.Struct)] object show);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60040000)]
    void AddToRecent([In][MarshalAs(UnmanagedType.Struct)] object varFile, [In][Optional][MarshalAs(UnmanagedType.BStr)] string category);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60050000)]
    void WindowsSecurity();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60050001)]
    void ToggleDesktop();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60050002)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ExplorerPolicy([In][MarshalAs(UnmanagedType.BStr)] string policy);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60050003)]
    bool GetSetting([In] int setting);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60060000)]
    void WindowSwitcher();
}
/// <summary>
/// Joins observable results, progress reporting and property-change notification under one
/// contract, so a UI can bind to a running task's progress while awaiting its ResultType.
/// </summary>
public interface IProgressTask<ResultType> : IObservableTask<ResultType>, ITaskWithProgress, INotifyPropertyChanged
{
    /// <summary>
    /// Starts the work; results and progress are then observed through the inherited interfaces.
    /// </summary>
    void Execute();
}
/// <summary>
/// Combines address resolution and value conversion with a settings hook for a debug subsystem.
/// </summary>
internal interface IDebugSettingsProvider : IAddressResolver2, IValueConverter2
{
    /// <summary>
    /// Reads settings relative to the given parent; the bool reports whether they were obtained.
    /// </summary>
    bool GetSettings(DebugSubsystemSettingsBase parent);
}
internal interface ITestReportStream : VisualGDB.TestEngine.TestReportingProtocolReader.IBasicStream, IDisposable
{
    void ReportResult(TestModeTerminationReason result, DebuggerSession session);
    /// <summary>
    /// Raised when the stream closes, so listeners can stop reading without polling.
    /// </summary>
    event EventHandler StreamClosed;
    void ReportMessage(VisualGDB.TestEngine.TestReportingProtocolReader.TestMessageSeverity severity, string message);
    /// <summary>
    /// Carries the raw bytes together with the termination reason and session, letting a receiver
    /// act on data and outcome in one call.
    /// </summary>
    void WriteData(byte[] data, TestModeTerminationReason result, DebuggerSession session);
}
/// <summary>
/// Read-only view of the active theme, for drawing code that adapts to dark or high-contrast modes.
/// </summary>
public interface IColorScheme
{
    Color AccentColor { get; }
    bool IsDarkTheme { get; }
    bool IsHighContrast { get; }
    string ThemeName { get; }
}
public interface IProjectDebugExtension : IAdvancedProjectDebugService
{
    void ApplyProperties(DwarfReader reader, Dictionary<string, string> properties);
}
internal interface ISymbolNavigator
{
    /// <summary>
    /// Name of the symbol this navigator is bound to.
    /// </summary>
    string SymbolName
    {
        get;
    }
    /// <summary>
    /// Returns whether navigation to the named symbol succeeded.
    /// </summary>
    bool NavigateToSymbol(string symbol);
    /// <summary>
    /// The address is UInt64, so 64-bit target addresses fit without truncation.
    /// </summary>
    void NavigateToStackReportEntry(UInt64 address);
}
/// <summary>
/// Pairs a target type with the provider stored in Converter; both fields default to null in a
/// default-initialised struct.
/// </summary>
public struct TypeBinding
{
    public Type TargetType;
    public ICommitScopeProvider Converter;
}
/// <summary>
/// Plain data for a shell shortcut; all three strings are null until assigned.
/// </summary>
public struct ShellLinkInfo
{
    public string Description;
    public string Target;
    public string Arguments;
}
public interface ITraceFieldStore
{
    TraceIndexField[] Fields { get; }
    /// <summary>
    /// Looks up a field from a reference, narrowed by filter, and reports through matchType how the
    /// match was made; a caller must read matchType only together with the returned field.
    /// </summary>
    TraceIndexField TryResolve(TraceFieldReference rv, TraceIndexField filter, out int matchType);
    string Name { get; set; }
    bool IsEnabled { get; set; }
    bool IsVisible { get; set; }
    uint Priority { get; set; }
    void Reset();
    void SetDepth(int min);
    /// <summary>
    /// Ordering hook for two fields, returning an int in the usual compare style.
    /// </summary>
    int Compare(TraceIndexField a, TraceIndexField b);
}
/// <summary>
/// Lacks the Flags attribute, yet some values overlap as bits, so combining members gives numbers
/// that may or may not match a named member.
/// </summary>
public enum ItemFlags2
{
    None = 0,
    Folder = 1,
    File = 2,
    /// <summary>
    /// Link equals 3, the same number as Folder | File, so the two cannot be told apart by value.
    /// </summary>
    Link = 3,
    Hidden = 4,
    /// <summary>
    /// Archive is 24, which sets bits 8 and 16, two bits rather than one.
    /// </summary>
    Archive = 24,
    Compressed = 128,
    Extended = 64,
    /// <summary>
    /// 63 sets bits 0 to 5, so it takes in Hidden and both Archive bits but neither Extended (64)
    /// nor Compressed (128).
    /// </summary>
    AllFlags = 63,
}
/// <summary>
/// COM-imported coclass with no managed class interface; its events come from the named
/// DShellFolderViewEvents source interface.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FHidden)]
[ClassInterface(ClassInterfaceType.None)]
[ComSourceInterfaces("Shell32.DShellFolderViewEvents")]
[Guid("9BA05971-F6A8-11CF-A442-00A0C90A8F39")]
[ComVisible(true)]
public class ShellFolderView : IFolderViewAutomation, IShellFolderViewControl, EventSinkBase
{
    /// <summary>
    /// Binds the view to a folder passed as an IDispatch pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(0x60020000)]
    public virtual extern void SetFolderView([In][MarshalAs(UnmanagedType.IDispatch)] object Folder);

    // The view's events (DShellFolderViewEvents): the runtime's COM event provider advises a sink
    // on the view's connection point for each handler added and unadvises it on removal.
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void add_SelectionChanged(SelectionChangedHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void remove_SelectionChanged(SelectionChangedHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void add_EnumDone(EnumDoneHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void remove_EnumDone(EnumDoneHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void add_VerbInvoked(ConfirmHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void remove_VerbInvoked(ConfirmHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void add_DefaultVerbInvoked(ConditionCheck handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void remove_DefaultVerbInvoked(ConditionCheck handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void add_BeginDrag(BeginDragHandler handler);
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void remove_BeginDrag(BeginDragHandler handler);
}
/// <summary>
/// Disposable sink for reports; OutputPath names where the output lands.
/// </summary>
internal interface IReportWriter : IDisposable
{
    string OutputPath { get; }
    /// <summary>
    /// The line is nullable, so reports not tied to a line pass null.
    /// </summary>
    void WriteReport(string name, int? line, object data);
}
/// <summary>
/// Read and Open share the value 1, so for that value either name may be shown; ReadWrite (3)
/// equals Read | Write.
/// </summary>
[Flags]
public enum FileAccessMode
{
    Read = 1,
    Open = 1,
    Write = 2,
    ReadWrite = 3,
}
/// <summary>
/// IUnknown-only interface, so each member, property getters included, takes a vtable slot in
/// declaration order; reordering breaks the binding.
/// </summary>
[Guid("794B229E-4D70-418C-88EF-9B7CA84B237C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBinaryBuffer
{
    int Count { get; }
    /// <summary>
    /// Returns one header's fields through out parameters, with both strings marshalled as BSTRs.
    /// </summary>
    void ReadHeader(int index, [MarshalAs(UnmanagedType.BStr)] out string name, out int offset, [MarshalAs(UnmanagedType.BStr)] out string typeName, out SemanticFlags kind, out uint flags);
    int Position { get; }
    /// <summary>
    /// Fills the caller's buffer with up to count bytes and returns an int, which the caller should
    /// check rather than assume equals count.
    /// </summary>
    int ReadBytes([Out][MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int count);
}
/// <summary>
/// Plain aggregate of project files, settings, folders and tree nodes; every array is null until
/// assigned.
/// </summary>
public struct ProjectTree
{
    public ProjectDescriptor.EntryInfo[] Files;
    public ProjectDescriptor.ItemInfo Settings;
    public ProjectTree.FolderInfo[] Folders;
    public ProjectTree.TreeNode2[] Nodes;
    public struct TreeNode2
    {
        public string Label;
        /// <summary>
        /// Each link maps a key to a set of folders, so one node can point to several folders under
        /// one key.
        /// </summary>
        public ProjectTree.TreeNode2.NodeLink[] Children;
        public struct NodeLink
        {
            public string Key;
            public ProjectTree.FolderInfo[] Targets;
        }
    }
    public struct FolderInfo
    {
        public string Name;
        public uint Size;
        public bool IsHidden;
    }
}
/// <summary>
/// Generic conversion delegate that turns one Arg1 into one T.
/// </summary>
public delegate T ValueConverter<T, Arg1>(Arg1 a);
public interface IProjectItem : BuildRequest3
{
    ChildItemNode Location { get; }
}
/// <summary>
/// Values rise with importance, so numeric comparison ranks Info &lt; Warning &lt; Error.
/// </summary>
public enum Severity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
