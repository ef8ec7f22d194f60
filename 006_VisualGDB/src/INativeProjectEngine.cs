/*
 * COM interface to a native code-model engine reached through IUnknown, so the vtable slots follow
 * member order and members must not be reordered, removed or inserted in between. Most calls take
 * a file path and hand results back through reader objects or out parameters.
 */
using System.Runtime.InteropServices;

[Guid("C82CFFC4-72E2-4B47-9EF6-F680D25F5116")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeProjectEngine
{
	IComEnumerator Handle { get; }
	IComMemoryReader GetItems(string path, int offset, int size);
	INativeBufferReader GetRawData(string path, AccessFlags flags, bool resolve);
	INativeBuildHost LoadIndex(string path);
	INativeBufferReader GetSnippet([In] ref SourceFile file, ConnectionKind kind, [MarshalAs(UnmanagedType.BStr)] string arguments);
	void GetRange(string path, int line, string expression, [MarshalAs(UnmanagedType.BStr)] out string result, out int resultLine);
	void GetDefinition(string path, uint symbolId, out SourceFile file);
	void FindReferences(string path, int offset, [MarshalAs(UnmanagedType.BStr)] string symbolName, ReferenceSearchMode mode, IVersionControlService unit, int endOffset, out IBufferSink results);
	bool ContainsFile([MarshalAs(UnmanagedType.LPWStr)] string path);
	INativeBufferReader GetDependencies();
	INativeBufferReader GetMetadata();
	INativeBufferReader GetSummary();
	[return: MarshalAs(UnmanagedType.I4)]
	AccessFlags GetAccessFlags();
	/// <summary>
	/// I1 marshals this bool as a single byte instead of the default four-byte Win32 BOOL, so the
	/// native side must return one byte; the same holds for HasChanges.
	/// </summary>
	[return: MarshalAs(UnmanagedType.I1)]
	bool IsCompatibleWith(INativeBuildHost host);
	[return: MarshalAs(UnmanagedType.I1)]
	bool HasChanges();
	[return: MarshalAs(UnmanagedType.BStr)]
	string GetText(char separator);
	INativeBufferReader GetDiagnostics();
	/// <summary>
	/// The line ranges of the given file in the unit, read out through the returned reader.
	/// </summary>
	IComRangeReader GetRanges([MarshalAs(UnmanagedType.LPWStr)] string path);
}
