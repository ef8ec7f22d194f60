/*
 * Declares COM interop types whose calls the runtime marshals: one imported class and three
 * IUnknown-based interfaces with fixed GUIDs. The MarshalAs attributes fix how each argument
 * crosses to native code: BSTR or LPWStr for strings, LPArray for arrays and I1 for one-byte
 * booleans. Changing a signature, an attribute or the member order therefore changes what the
 * native side sees.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// ComImport together with InternalCall extern methods means the runtime forwards every call to the
/// COM object, so no managed bodies exist. ClassInterfaceType.None generates no class interface.
/// </summary>
[ComImport]
[ClassInterface(ClassInterfaceType.None)]
[DefaultMember("Name")]
[Guid("2FE352EA-FD1F-11D2-B1F4-00C04F8EEB3E")]
[ComVisible(true)]
public class ContextMenuHandler : FolderItem2
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743823)]
	[return: MarshalAs(UnmanagedType.Interface)]
	public virtual extern FolderItemVerbs Verbs();

	/// <summary>
	/// An optional object parameter marshalled as Struct travels as a VARIANT, and an omitted
	/// argument reaches COM as a missing value.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743824)]
	public virtual extern void InvokeVerb([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object verb);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809344)]
	public virtual extern void InvokeVerbEx([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object verb, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object args);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809345)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object ExtendedProperty([In] [MarshalAs(UnmanagedType.BStr)] string propertyName);
}

/// <summary>
/// InterfaceIsIUnknown gives no IDispatch, so methods are bound by vtable slot in declaration
/// order; inserting or reordering members shifts every later slot.
/// </summary>
[Guid("90A94DDA-1DDC-4722-8703-F832724C0589")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDebugStreamWriter
{
	/// <summary>
	/// length is passed separately because an LPArray parameter without a size index reaches native
	/// code as a bare pointer.
	/// </summary>
	void Write([MarshalAs(UnmanagedType.LPArray)] byte[] data, int length);
	void Copy([MarshalAs(UnmanagedType.BStr)] string path, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int bufferSize, int offset, int count, LexFlags mode, int flags, out int bytesRead, out int bytesWritten);
	/// <summary>
	/// [Out] means the callee writes into data and extra, so the caller must allocate them at least
	/// dataSize and extraSize long.
	/// </summary>
	void Read([Out] [MarshalAs(UnmanagedType.LPArray)] byte[] data, int dataSize, [Out] [MarshalAs(UnmanagedType.LPArray)] byte[] extra, int extraSize, out int bytesRead);
	bool IsValid
	{
		[return: MarshalAs(UnmanagedType.I1)]
		get;
	}
}

[Guid("100E4378-B4FE-44C7-9B11-7A0F3EF34DC2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataChannel
{
	void GetBufferSizes(out int nodeCount, out int stringDataSize, out int nodeDataSize);
	int ReadBuffers([Out] [MarshalAs(UnmanagedType.LPArray)] byte[] input, int inputSize, [Out] [MarshalAs(UnmanagedType.LPArray)] byte[] output, int outputSize);
	void Validate(out ValidationResult result);
	[return: MarshalAs(UnmanagedType.BStr)]
	string GetSymbolDetails(int index, [MarshalAs(UnmanagedType.IUnknown)] object context, [MarshalAs(UnmanagedType.BStr)] out string name, out int start, out int end, [MarshalAs(UnmanagedType.BStr)] out string text1, [MarshalAs(UnmanagedType.BStr)] out string text2, [MarshalAs(UnmanagedType.BStr)] out string text3);
	void AnalyzeDataTable(out int count1, out int count2, out int count3, out int count4, out int count5, out int count6, out ScanMode2 header);
	void GetLibraryEntry(int index, out string name, out string value, out string description, out int flags);
	string GetExportedFunction(int index, int length, out string suffix);
	void GetRange(out int start, out int end, out int step, out int count);
	bool IsDirty
	{
		[return: MarshalAs(UnmanagedType.I1)]
		get;
	}
	void GetDeclaration(out string first, out string second);
}

[Guid("92699805-BA57-4D94-AD39-B605A2EBBB67")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeBuildHost
{
	/// <summary>
	/// Each string array goes as an array of wide-string pointers; the count arguments tell native
	/// code how many entries to read, so they must match the array lengths.
	/// </summary>
	void SetDefines(int defineCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] defines, int undefineCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] undefines);
	/// <summary>
	/// The defaults apply only to C# callers; the native side always receives every argument.
	/// </summary>
	uint CacheFile([MarshalAs(UnmanagedType.LPWStr)] string path, int flags = 0, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] arguments = null, bool force = false, uint id = 0u, string source = null);
	void InvalidateFile([MarshalAs(UnmanagedType.LPWStr)] string path);
	void SetMacro(string path, int kind, string value);
	IVersionControlService GetFileModel(uint id, [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.LPWStr)] string options = null);
	uint GetFileId([MarshalAs(UnmanagedType.LPWStr)] string path, bool create, out string resolvedPath);
	void Compact();
	void Initialize(IIndexingCallback callback);
	/// <summary>
	/// options is passed by reference with [In], so the struct is marshalled to native code but
	/// changes made there are not copied back.
	/// </summary>
	void SetOptions([In] ref GlobalOptions options);
	void SetFileMapping([MarshalAs(UnmanagedType.LPWStr)] string path, ConnectionFlags flags = ConnectionFlags.None);
	void SetFileContents([MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int length);
	void NotifyUnitChanged(uint id, [MarshalAs(UnmanagedType.LPWStr)] string name);
	void PrepareForShutdown();
	/// <summary>
	/// Returns a SafeWaitHandle, so the managed caller owns the wait handle and closes it by
	/// disposing it.
	/// </summary>
	SafeWaitHandle GetWaitHandle(bool reset);
	IItemQuery OpenFile(string path, bool create);
	IQueryDispatcher Items { get; }
	IFileEnumerator Controller { get; }
	void SetCompileFlags(bool enable, int mode, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] arguments, bool verbose, bool incremental, int count, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] extraArguments);
	void SetLanguageMode(string mode, bool pauseAllParsingOperations);
	/// <summary>
	/// The bools are marshalled as single bytes; count must match the length of paths.
	/// </summary>
	void SetIncludeSearchPaths([MarshalAs(UnmanagedType.I1)] bool local, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] paths, int count, [MarshalAs(UnmanagedType.I1)] bool append);
	INativeBufferReader ReadFile(string path);
	void Shutdown();
	void WaitForPending(out PendingState state);
	string RootPath { set; }
	void FlushFileCache();
	void GetStatistics([MarshalAs(UnmanagedType.LPArray)] byte[] first, int firstSize, [MarshalAs(UnmanagedType.LPArray)] byte[] second, int secondSize, [MarshalAs(UnmanagedType.LPArray)] byte[] third, int thirdSize, out IndexStatistics statistics);
	void SetWorkMode(int mode);
	int Generation { get; }
	void SetPreIncludes(int kind, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] arguments, int count);
	void Reset();
	void SetSearchPathList([MarshalAs(UnmanagedType.I4)] LogLevel level, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] categories, int count);
	int GetStatusCode();
}
