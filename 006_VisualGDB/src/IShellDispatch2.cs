/*
 * Managed binding to the Windows Shell automation interface IShellDispatch2. As a dual ComImport
 * interface, each call goes through a vtable slot fixed by declaration order after the IDispatch
 * methods, while DispId serves late-bound IDispatch callers. InternalCall members have no managed
 * body; the runtime routes them to the COM object. Object parameters and results travel as
 * VARIANTs and strings as BSTRs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// ComImport marks the interface as defined by the native shell; the GUID below must match its
/// interface ID for a cast from a shell object to succeed.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("286E6F1B-7113-4355-9562-96B7E9D64C54")]
[ComVisible(true)]
public interface IShellDispatch2 : IShellDispatch
{
    /// <summary>
    /// The folder argument is passed as a VARIANT, so either a path string or a numeric folder
    /// constant fits; the result is the matching folder object, or null when the shell finds none.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743810)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder NameSpace([In] [MarshalAs(UnmanagedType.Struct)] object folder);

    /// <summary>
    /// Shows the shell's folder picker with windowHandle as its owner; the result is null when the
    /// user cancels, and callers may omit rootFolder.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder BrowseForFolder([In] int windowHandle, [In] [MarshalAs(UnmanagedType.BStr)] string title, [In] int options, [In] [Optional]
        [MarshalAs(UnmanagedType.Struct)]
        object rootFolder);

    /// <summary>
    /// Returns the collection of open shell windows as a late-bound IDispatch object, so it must be
    /// used through dynamic or reflection calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743812)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object Windows();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743813)]
    void Open([In] [MarshalAs(UnmanagedType.Struct)] object folder);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743814)]
    void Explore([In] [MarshalAs(UnmanagedType.Struct)] object folder);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743815)]
    void MinimizeAll();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743816)]
    void UndoMinimizeALL();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743817)]
    void FileRun();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743818)]
    void CascadeWindows();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743819)]
    void TileVertically();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743820)]
    void TileHorizontally();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743821)]
    void ShutdownWindows();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743822)]
    void Suspend();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743823)]
    void EjectPC();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743824)]
    void SetTime();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743825)]
    void TrayProperties();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743826)]
    void Help();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743827)]
    void FindFiles();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743828)]
    void FindComputer();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743829)]
    void RefreshMenu();

    /// <summary>
    /// Opens the Control Panel item named by the argument, such as a .cpl file name.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743830)]
    void ControlPanelItem([In] [MarshalAs(UnmanagedType.BStr)] string directory);

    /// <summary>
    /// Returns the policy value stored for the restriction within the group, or zero when none is
    /// set.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809344)]
    int IsRestricted([In] [MarshalAs(UnmanagedType.BStr)] string group, [In] [MarshalAs(UnmanagedType.BStr)] string restriction);

    /// <summary>
    /// Only file is required; C# callers may omit the optional arguments, and each one given
    /// travels as a VARIANT.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809345)]
    void ShellExecute([In] [MarshalAs(UnmanagedType.BStr)] string file, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
        object arguments, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
        object directory, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
        object operation, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
        object show);

    /// <summary>
    /// All three search criteria are optional strings that callers may omit.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809346)]
    void FindPrinter([In] [Optional] [MarshalAs(UnmanagedType.BStr)]
        string name, [In] [Optional] [MarshalAs(UnmanagedType.BStr)]
        string location, [In] [Optional] [MarshalAs(UnmanagedType.BStr)]
        string model);

    /// <summary>
    /// The result VARIANT becomes a managed object whose type depends on the requested name, so
    /// callers must cast it.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809347)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetSystemInformation([In] [MarshalAs(UnmanagedType.BStr)] string name);

    /// <summary>
    /// ServiceStart and ServiceStop return their outcome as a VARIANT that callers cast; persistent
    /// is also passed as a VARIANT.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809348)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStart([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)]
        object persistent);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809349)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStop([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)]
        object persistent);

    /// <summary>
    /// IsServiceRunning and CanStartStopService also return VARIANTs to be cast to the expected
    /// managed type.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809350)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object IsServiceRunning([In] [MarshalAs(UnmanagedType.BStr)] string serviceName);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809351)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object CanStartStopService([In] [MarshalAs(UnmanagedType.BStr)] string serviceName);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809352)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ShowBrowserBar([In] [MarshalAs(UnmanagedType.BStr)] string classId, [In] [MarshalAs(UnmanagedType.Struct)]
        object show);

    /// <summary>
    /// filePath is a VARIANT; category is an optional string that callers may omit.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610874880)]
    void AddToRecent([In] [MarshalAs(UnmanagedType.Struct)] object filePath, [In] [Optional] [MarshalAs(UnmanagedType.BStr)]
        string category);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610940416)]
    void WindowsSecurity();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610940417)]
    void ToggleDesktop();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610940418)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ExplorerPolicy([In] [MarshalAs(UnmanagedType.BStr)] string policy);

    /// <summary>
    /// The bool result uses the COM default VARIANT_BOOL marshaling.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610940419)]
    bool GetSetting([In] int setting);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1611005952)]
    void WindowSwitcher();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1611071488)]
    void SearchCommand();
}
