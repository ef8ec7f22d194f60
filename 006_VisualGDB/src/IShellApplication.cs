/*
 * Declares a COM dual interface that lets managed code drive a shell automation object: folder
 * namespaces and browsing, window arrangement, system dialogs, shell execution, printer search,
 * system information and service control. No managed code implements it; the runtime's COM wrapper
 * forwards every call, passing strings as BSTR and object arguments and results as VARIANT.
 * Callers can bind early through vtable slots, which follow declaration order, or late through
 * IDispatch by each DispId, so both the member order and the ids must match the native object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The Guid is the interface id the runtime asks the native object for when code casts to this
/// interface, so the cast fails if the object does not implement it.
/// </summary>
[ComImport]
[Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComVisible(true)]
public interface IShellApplication : IShellDispatch
{
    /// <summary>
    /// folder is marshaled as a VARIANT, so any value the runtime can turn into a VARIANT can be
    /// passed. The returned pointer is wrapped as IShellFolder.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743810)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder NameSpace([In] [MarshalAs(UnmanagedType.Struct)] object folder);

    /// <summary>
    /// windowHandle is a 32-bit int. rootFolder is marked Optional, so callers may leave it out.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IShellFolder BrowseForFolder([In] int windowHandle, [In] [MarshalAs(UnmanagedType.BStr)] string title, [In] int options, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object rootFolder);

    /// <summary>
    /// The result is marshaled as an IDispatch pointer and arrives as a plain object, so callers
    /// must use late binding or a cast to reach its members.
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

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743830)]
    void ControlPanelItem([In] [MarshalAs(UnmanagedType.BStr)] string itemName);

    /// <summary>
    /// Both arguments are passed as BSTRs, and the result comes back as a plain int.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809344)]
    int IsRestricted([In] [MarshalAs(UnmanagedType.BStr)] string group, [In] [MarshalAs(UnmanagedType.BStr)] string restriction);

    /// <summary>
    /// Only file is required. The four Optional VARIANT parameters can be left out by callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809345)]
    void ShellExecute([In] [MarshalAs(UnmanagedType.BStr)] string file, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object arguments, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object directory, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object operation, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object show);

    /// <summary>
    /// All three strings are optional BSTR parameters and can be left out.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809346)]
    void FindPrinter([In] [Optional] [MarshalAs(UnmanagedType.BStr)] string name, [In] [Optional] [MarshalAs(UnmanagedType.BStr)] string location, [In] [Optional] [MarshalAs(UnmanagedType.BStr)] string model);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809347)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetSystemInformation([In] [MarshalAs(UnmanagedType.BStr)] string name);

    /// <summary>
    /// Results from this and the following service members come back as VARIANTs typed as object,
    /// so callers must check or convert the runtime type before using them.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809348)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStart([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)] object persistent);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809349)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object ServiceStop([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)] object persistent);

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
    object ShowBrowserBar([In] [MarshalAs(UnmanagedType.BStr)] string classId, [In] [MarshalAs(UnmanagedType.Struct)] object show);
}
