using System.Runtime.InteropServices;

/// <summary>
/// COM interface declared as IUnknown-based. Member order defines the vtable, so members must not
/// be reordered or inserted in the middle.
/// </summary>
[Guid("C82CFFC4-72E2-4B47-9EF6-F680D25F5116")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeProjectEngine
{
	IComEnumerator Handle { get; }
	IComMemoryReader OpenMemoryReader(string path, int offset, int size);
	INativeBufferReader OpenBuffer(string path, AccessFlags flags, bool create);
	INativeBuildHost LoadIndex(string path);
	INativeBufferReader OpenSourceBuffer([In] ref SourceFile file, ConnectionKind kind, [MarshalAs(UnmanagedType.BStr)] string arguments);
	void Lookup(string path, int line, string expression, [MarshalAs(UnmanagedType.BStr)] out string result, out int resultLine);
	void GetSourceFile(string path, uint index, out SourceFile file);
	void Search(string path, int flags, [MarshalAs(UnmanagedType.BStr)] string query, ILogSink log, IVersionControlService versionControl, int limit, out IBufferSink results);
	bool IsIndexed([MarshalAs(UnmanagedType.LPWStr)] string path);
	INativeBufferReader GetHeaders();
	INativeBufferReader GetSources();
	INativeBufferReader GetSymbols();
	/// <summary>
	/// Flags come back as a 4-byte integer.
	/// </summary>
	[return: MarshalAs(UnmanagedType.I4)]
	AccessFlags GetAccessFlags();
	/// <summary>
	/// Returned as a 1-byte bool rather than the default 4-byte marshalling.
	/// </summary>
	[return: MarshalAs(UnmanagedType.I1)]
	bool Attach(INativeBuildHost host);
	[return: MarshalAs(UnmanagedType.I1)]
	bool IsReady();
	/// <summary>
	/// Returned as a BSTR, which the marshaller frees after copying it.
	/// </summary>
	[return: MarshalAs(UnmanagedType.BStr)]
	string GetPrefix(char separator);
	INativeBufferReader GetDiagnostics();
}
