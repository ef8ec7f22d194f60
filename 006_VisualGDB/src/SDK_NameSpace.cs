using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

#pragma warning disable 649, 108

/// <summary>
/// ComImport binds this type to an existing COM interface named by the Guid. FDual means it can be
/// called both through its vtable and through IDispatch, so two things must stay in step: the
/// declaration order, which sets the vtable slots, and the DispIds. Inserting, removing or
/// reordering members shifts every later slot.
/// </summary>
[ComImport, TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("EFD84B2D-4BCF-4298-BE25-EB542A59FBDA"), ComVisible(true)]
public interface IShellAutomation : IShellDispatchBase
{
	/// <summary>
	/// The directory is a VARIANT (Struct), so any value a variant can hold may be passed; the
	/// result is marshalled as a typed IShellFolder interface.
	/// </summary>
	[DispId(1610743810), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
	IShellFolder NameSpace(
		[In, MarshalAs(UnmanagedType.Struct)] object varDir);
	/// <summary>
	/// Window and Options are passed as plain ints; RootFolder is marked Optional, so C# callers
	/// may omit it.
	/// </summary>
	[DispId(1610743811), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
	IShellFolder BrowseForFolder([In] int Window, [In, MarshalAs(UnmanagedType.BStr)] string Title, [In] int Options, [In, MarshalAs(UnmanagedType.Struct), Optional] object RootFolder);
	/// <summary>
	/// The result is a raw IDispatch, so callers get only a late-bound object, with no typed
	/// interface.
	/// </summary>
	[DispId(1610743812), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.IDispatch)]
	object Windows();
	/// <summary>
	/// Open and Explore take their target as a VARIANT, in the same way as NameSpace.
	/// </summary>
	[DispId(1610743813), MethodImpl(MethodImplOptions.InternalCall)]
	void Open([In, MarshalAs(UnmanagedType.Struct)] object vDir);
	[DispId(1610743814), MethodImpl(MethodImplOptions.InternalCall)]
	void Explore([In, MarshalAs(UnmanagedType.Struct)] object vDir);
	[DispId(1610743815), MethodImpl(MethodImplOptions.InternalCall)]
	void MinimizeAll();
	[DispId(1610743816), MethodImpl(MethodImplOptions.InternalCall)]
	void UndoMinimizeALL();
	[DispId(1610743817), MethodImpl(MethodImplOptions.InternalCall)]
	void FileRun();
	[DispId(1610743818), MethodImpl(MethodImplOptions.InternalCall)]
	void CascadeWindows();
	[DispId(1610743819), MethodImpl(MethodImplOptions.InternalCall)]
	void TileVertically();
	[DispId(1610743820), MethodImpl(MethodImplOptions.InternalCall)]
	void TileHorizontally();
	[DispId(1610743821), MethodImpl(MethodImplOptions.InternalCall)]
	void ShutdownWindows();
	[DispId(1610743822), MethodImpl(MethodImplOptions.InternalCall)]
	void Suspend();
	[DispId(1610743823), MethodImpl(MethodImplOptions.InternalCall)]
	void EjectPC();
	[DispId(1610743824), MethodImpl(MethodImplOptions.InternalCall)]
	void SetTime();
	[DispId(1610743825), MethodImpl(MethodImplOptions.InternalCall)]
	void TrayProperties();
	[DispId(1610743826), MethodImpl(MethodImplOptions.InternalCall)]
	void Help();
	[DispId(1610743827), MethodImpl(MethodImplOptions.InternalCall)]
	void FindFiles();
	[DispId(1610743828), MethodImpl(MethodImplOptions.InternalCall)]
	void FindComputer();
	[DispId(1610743829), MethodImpl(MethodImplOptions.InternalCall)]
	void RefreshMenu();
	[DispId(1610743830), MethodImpl(MethodImplOptions.InternalCall)]
	void ControlPanelItem([In, MarshalAs(UnmanagedType.BStr)] string bstrDir);
	/// <summary>
	/// This method returns a plain int instead of a variant, so the caller gets a number with no
	/// wrapping.
	/// </summary>
	[DispId(1610809344), MethodImpl(MethodImplOptions.InternalCall)]
	int IsRestricted([In, MarshalAs(UnmanagedType.BStr)] string bstrGroupPolicy, [In, MarshalAs(UnmanagedType.BStr)] string bstrRestriction);
	/// <summary>
	/// Only the file is required; the four VARIANT arguments that follow are Optional and may be
	/// left out.
	/// </summary>
	[DispId(1610809345), MethodImpl(MethodImplOptions.InternalCall)]
	void ShellExecute([In, MarshalAs(UnmanagedType.BStr)] string sFile, [In, MarshalAs(UnmanagedType.Struct), Optional] object vArgs, [In, MarshalAs(UnmanagedType.Struct), Optional] object vDir, [In, MarshalAs(UnmanagedType.Struct), Optional] object vOperation, [In, MarshalAs(UnmanagedType.Struct), Optional] object vShow);
	/// <summary>
	/// All three BStr arguments are Optional, so the method can be called with none of them.
	/// </summary>
	[DispId(1610809346), MethodImpl(MethodImplOptions.InternalCall)]
	void FindPrinter([In, Optional, MarshalAs(UnmanagedType.BStr)] string name, [In, Optional, MarshalAs(UnmanagedType.BStr)] string location, [In, Optional, MarshalAs(UnmanagedType.BStr)] string model);
	/// <summary>
	/// The result is a VARIANT returned as object, so callers must check and cast its runtime type
	/// themselves.
	/// </summary>
	[DispId(1610809347), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object GetSystemInformation([In, MarshalAs(UnmanagedType.BStr)] string bstrName);
	/// <summary>
	/// Persistent is passed as a VARIANT instead of a bool, and ServiceStop below takes the same
	/// argument pair.
	/// </summary>
	[DispId(1610809348), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object ServiceStart([In, MarshalAs(UnmanagedType.BStr)] string ServiceName, [In, MarshalAs(UnmanagedType.Struct)] object Persistent);
	[DispId(1610809349), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object ServiceStop([In, MarshalAs(UnmanagedType.BStr)] string ServiceName, [In, MarshalAs(UnmanagedType.Struct)] object Persistent);
	[DispId(1610809350), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object IsServiceRunning([In, MarshalAs(UnmanagedType.BStr)] string ServiceName);
	[DispId(1610809351), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object CanStartStopService([In, MarshalAs(UnmanagedType.BStr)] string ServiceName);
	[DispId(1610809352), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object ShowBrowserBar([In, MarshalAs(UnmanagedType.BStr)] string bstrGuid, [In, MarshalAs(UnmanagedType.Struct)] object vShow);
	/// <summary>
	/// The file is a VARIANT, and the category BStr is Optional.
	/// </summary>
	[DispId(1610874880), MethodImpl(MethodImplOptions.InternalCall)]
	void AddToRecent([In, MarshalAs(UnmanagedType.Struct)] object varFile, [In, Optional, MarshalAs(UnmanagedType.BStr)] string bstrCategory);
	[DispId(1610940416), MethodImpl(MethodImplOptions.InternalCall)]
	void WindowsSecurity();
	[DispId(1610940417), MethodImpl(MethodImplOptions.InternalCall)]
	void ToggleDesktop();
	[DispId(1610940418), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)]
	object ExplorerPolicy([In, MarshalAs(UnmanagedType.BStr)] string bstrPolicyName);
	/// <summary>
	/// The bool has no MarshalAs, so the default COM interop marshalling for bool, VARIANT_BOOL,
	/// applies.
	/// </summary>
	[DispId(1610940419), MethodImpl(MethodImplOptions.InternalCall)]
	bool GetSetting([In] int lSetting);
}

/// <summary>
/// The members start at 4096 and do not form a dense range, since 4097 is skipped; code that
/// indexes or loops over them must not assume contiguous values.
/// </summary>
[Guid("51a12a34-d833-4d42-b822-2c2da305aa14")]
public enum ShellCommand
{
	Minimize       = 4096,
	Restore        = 4098,
	Cascade        = 4099,
	TileHorizontal = 4100,
	TileVertical   = 4101,
	Properties     = 4102,
	Search         = 4103,
	Run            = 4104,
	Desktop        = 4105,
	Help           = 4106,
}
#pragma warning restore 649, 108
