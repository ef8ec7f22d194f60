/*
 * Declares the managed shape of a COM dual interface, so calls go to an existing native object and
 * never to managed code. Each member is bound in two ways: by its position for vtable calls and by
 * its DispId for IDispatch callers. Reordering members or editing a DispId therefore changes which
 * native routine runs. Parameters typed object are marshaled as VARIANTs and strings as BSTRs, and
 * those marked Optional may be left out by callers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// ComImport plus the Guid ties this interface to the native IID, which must match exactly for
/// casts from a COM object to succeed.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("177160CA-BB5A-411C-841D-BD38FACDEAA0")]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
public interface IShellDispatch3 : IShellApplication
{
	/// <summary>
	/// InternalCall means there is no managed body, and the runtime supplies the call stub, as it
	/// does for every member below.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743810)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IShellFolder NameSpace([In][MarshalAs(UnmanagedType.Struct)] object folder);

	/// <summary>
	/// The window handle is passed as a 32-bit int, and rootFolder is an optional VARIANT that
	/// accepts any value a VARIANT can carry.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743811)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IShellFolder BrowseForFolder([In] int windowHandle, [In][MarshalAs(UnmanagedType.BStr)] string title, [In] int options, [Optional][In][MarshalAs(UnmanagedType.Struct)] object rootFolder);

	/// <summary>
	/// The result comes back as a raw IDispatch with no typed interface, so callers must read it
	/// through late binding or dynamic.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743812)]
	[return: MarshalAs(UnmanagedType.IDispatch)]
	object Windows();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743813)]
	void Open([In][MarshalAs(UnmanagedType.Struct)] object folder);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743814)]
	void Explore([In][MarshalAs(UnmanagedType.Struct)] object folder);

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
	void ControlPanelItem([In][MarshalAs(UnmanagedType.BStr)] string itemName);

	/// <summary>
	/// DispIds move to a new numeric range from here, so any added member needs its own unused id
	/// rather than the next number in sequence.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809344)]
	int IsRestricted([In][MarshalAs(UnmanagedType.BStr)] string group, [In][MarshalAs(UnmanagedType.BStr)] string restriction);

	/// <summary>
	/// Only file is required, and the other four are optional VARIANTs that are marshaled only when
	/// supplied.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809345)]
	void ShellExecute([In][MarshalAs(UnmanagedType.BStr)] string file, [Optional][In][MarshalAs(UnmanagedType.Struct)] object arguments, [Optional][In][MarshalAs(UnmanagedType.Struct)] object directory,
		[Optional][In][MarshalAs(UnmanagedType.Struct)] object operation, [Optional][In][MarshalAs(UnmanagedType.Struct)] object show);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809346)]
	void FindPrinter([Optional][In][MarshalAs(UnmanagedType.BStr)] string name, [Optional][In][MarshalAs(UnmanagedType.BStr)] string location, [Optional][In][MarshalAs(UnmanagedType.BStr)] string model);

	/// <summary>
	/// The result is a VARIANT boxed as object, so callers must check its runtime type before
	/// casting it.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809347)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object GetSystemInformation([In][MarshalAs(UnmanagedType.BStr)] string name);

	/// <summary>
	/// Both persistent and the return value are VARIANTs rather than bool, so unbox the result only
	/// after checking its type.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809348)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object ServiceStart([In][MarshalAs(UnmanagedType.BStr)] string serviceName, [In][MarshalAs(UnmanagedType.Struct)] object persistent);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809349)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object ServiceStop([In][MarshalAs(UnmanagedType.BStr)] string serviceName, [In][MarshalAs(UnmanagedType.Struct)] object persistent);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809350)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object IsServiceRunning([In][MarshalAs(UnmanagedType.BStr)] string serviceName);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809351)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object CanStartStopService([In][MarshalAs(UnmanagedType.BStr)] string serviceName);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809352)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object ShowBrowserBar([In][MarshalAs(UnmanagedType.BStr)] string classId, [In][MarshalAs(UnmanagedType.Struct)] object show);

	/// <summary>
	/// file is a VARIANT, while category is an optional string marshaled as a BSTR.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610874880)]
	void AddToRecent([In][MarshalAs(UnmanagedType.Struct)] object file, [Optional][In][MarshalAs(UnmanagedType.BStr)] string category);
}
