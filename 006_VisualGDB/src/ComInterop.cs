/*
 * Declares the COM interop contracts through which managed code and native components call each
 * other. Most are IUnknown-based vtable interfaces covering debugging, record fetching, file
 * enumeration, indexing callbacks and version control; two are dual dispatch interfaces, and one
 * is an imported shell link class. The types hold no logic: the runtime marshaler turns each call
 * into a native one according to the attributes on each member. Objects pass from one interface to
 * another, for example IFileEnumerator returns IRecordSet and IWaitHandleSource, and
 * IVersionControlService.GetStatus hands back an IDebugHost2.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CppEngine;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Because the interface is IUnknown-based, each method's vtable slot is fixed by its declaration
/// order, so reordering or inserting members shifts the slots that native code calls.
/// </summary>
[Guid("B9BA6385-2859-4E36-A362-6A9153F9FBCD")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDebugHost2
{
	IComFolderItems Evaluate(string expression, int start, int length);
	IComFolderItems GetState();
	void Attach(AttachTarget target);
	/// <summary>
	/// The handler reaches native code as a raw function pointer. The caller must keep the delegate
	/// referenced for as long as native code may call it, or the garbage collector can reclaim it.
	/// </summary>
	void Subscribe(ProcessFlags flags, [MarshalAs(UnmanagedType.FunctionPtr)] ItemMoveHandler handler);
}

[Guid("FC276485-07B7-412D-A745-242B1AD3E174")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IRecordSet : INativeObject
{
	int Count { get; }
	bool IsEmpty
	{
		// I1 makes the getter return a one-byte native bool instead of the default interop bool
		// width.
		[return: MarshalAs(UnmanagedType.I1)]
		get;
	}
	IBinaryBuffer GetItem(int index);
	/// <summary>
	/// SizeParamIndex = 0 sizes the returned ids array from the count argument, so Fetch(10, ...)
	/// marshals back ten ints. hasMore is also a one-byte bool.
	/// </summary>
	void Fetch(int count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ids, [MarshalAs(UnmanagedType.I1)] out bool hasMore);
}

[ComImport]
[Guid("F9C013DC-3C23-4041-8E39-CFB402F7EA59")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[DefaultMember("FinalBack")]
[ComVisible(true)]
public interface IWizardHost : IWizardBase
{
	/// <summary>
	/// These bodiless members are routed by the runtime's COM stub to the underlying object in
	/// DispId order.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(0)]
	void FinalBack();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1)]
	void FinalNext();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(2)]
	void Cancel();

	[DispId(3)]
	string Caption
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
	}

	/// <summary>
	/// set_Property and get_Property share DispId 4. To IDispatch clients they therefore form one
	/// indexed Property with a put and a get, where name is the index and value travels as a
	/// VARIANT.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(4)]
	void set_Property([In] [MarshalAs(UnmanagedType.BStr)] string name, [In] [MarshalAs(UnmanagedType.Struct)] ref object value);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(4)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object get_Property([In] [MarshalAs(UnmanagedType.BStr)] string name);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(5)]
	void SetWizardButtons([In] bool backEnabled, [In] bool nextEnabled, [In] bool finishEnabled);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(6)]
	void SetHeaderText([In] [MarshalAs(UnmanagedType.BStr)] string title, [In] [MarshalAs(UnmanagedType.BStr)] string subtitle);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(7)]
	[return: MarshalAs(UnmanagedType.BStr)]
	string SignString([In] [MarshalAs(UnmanagedType.BStr)] string text);
}

[Guid("DF3EBC40-8B35-431A-A385-D5EABC41884F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IIndexingCallback
{
	/// <summary>
	/// Paths arrive as ANSI strings while OnStatusText receives UTF-16 text, so each parameter must
	/// keep the marshal type that the native caller writes.
	/// </summary>
	void OnFileParsing([MarshalAs(UnmanagedType.LPStr)] string path, FileParsingStage stage, bool completed, IntPtr context);
	void OnBackgroundOperation(BackgroundIndexOperation operation, BackgroundOperationStatus status, [MarshalAs(UnmanagedType.LPStr)] string path, int done, int total);
	void OnStatusText(int code, [MarshalAs(UnmanagedType.LPWStr)] string text);
	void OnGlobalFileTableChange(GlobalFileTableOperation operation, [MarshalAs(UnmanagedType.LPStr)] string path, int index, int count);
}

[Guid("F0C65D19-4484-4DA6-B0CA-70F6463B6A89")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IWaitHandleSource : INativeObject
{
	SafeWaitHandle WaitHandle { get; }
	int Handle { get; }
}

/// <summary>
/// ComImport with a Guid ties this class to a COM class: creating it creates that COM object, and
/// each extern member is forwarded to it under the same DispId that IShellLink declares.
/// </summary>
[ComImport]
[ClassInterface(ClassInterfaceType.None)]
[Guid("11219420-1768-11D1-95BE-00609797EA4F")]
[ComVisible(true)]
public class ShellLinkObject : IShortcutLink, IShellLinkDual
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743820)]
	public virtual extern void Resolve([In] int flags);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743821)]
	public virtual extern int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string iconPath);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743822)]
	public virtual extern void SetIconLocation([In] [MarshalAs(UnmanagedType.BStr)] string iconPath, [In] int iconIndex);

	/// <summary>
	/// The file argument may be omitted and is passed as a VARIANT.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743823)]
	public virtual extern void Save([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object file);
}

[Guid("8DF93C8F-7DCA-4786-B3B3-CC3CED748EAE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IFileEnumerator
{
	IRecordSet EnumerateItems([MarshalAs(UnmanagedType.LPArray)] LookupRequest[] queries, int count);
	/// <summary>
	/// patterns is marshaled as an array of UTF-16 string pointers, while ids uses the default
	/// array marshaling.
	/// </summary>
	IRecordSet EnumerateFiltered(int flags, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] patterns, int[] ids);
	IWaitHandleSource GetEnumeratorHandle();
}

[ComImport]
[Guid("88A05C00-F000-11CE-8350-444553540000")]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComVisible(true)]
public interface IShellLink
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743820)]
	void Resolve([In] int flags);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743821)]
	int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string iconPath);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743822)]
	void SetIconLocation([In] [MarshalAs(UnmanagedType.BStr)] string iconPath, [In] int iconIndex);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743823)]
	void Save([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object file);
}

[Guid("CA3914A5-9D6B-4EF6-9C07-8785BA7F3D4F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IVersionControlService
{
	void SetOptions(bool enabled, int flags, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] options);
	/// <summary>
	/// The C# compiler fills in default argument values at each managed call site, so omitted
	/// arguments reach native code as Default, 0 and null.
	/// </summary>
	INativeProjectEngine Query(UnitQueryMode mode = UnitQueryMode.Default, int flags = 0, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] arguments = null);
	/// <summary>
	/// userName, password and branch carry no MarshalAs, so they use the default string marshaling
	/// for COM interface methods, unlike path, which is an explicit UTF-16 pointer.
	/// </summary>
	IDataChannel OpenRepository([MarshalAs(UnmanagedType.LPWStr)] string path, int mode, int timeout, DeviceCapabilities capabilities, string userName = null, string password = null, StatusCode status = default(StatusCode), string branch = null);

	string RepositoryPath
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	/// <summary>
	/// This parameter has no MarshalAs, so it uses the default COM bool representation, whereas
	/// IsConnected below returns a one-byte value.
	/// </summary>
	void SetAutoCommit(bool enabled);

	bool IsConnected
	{
		[return: MarshalAs(UnmanagedType.I1)]
		get;
	}

	[return: MarshalAs(UnmanagedType.BStr)]
	string GetPrefix(char kind);

	INativeBufferReader Commit(string message, int first, int second, int third, int fourth);
	INativeBufferReader Checkout(string revision, int flags);
	INativeBufferReader Merge(string revision, int first, int second, int third, int fourth, int fifth);
	INativeBufferReader Branch(string name, int flags);

	string CurrentBranch
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	void Refresh();
	INativeBufferReader Add([MarshalAs(UnmanagedType.LPWStr)] string root, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] files, int flags);
	int GetStatus(TranslationUnitFlags flags, bool recursive, out IDebugHost2 host);
	IComEnumerator GetLog();
	void SetRemoteUrl(int index, string url);
}
