/// <summary>
/// The native code browser session of the source indexing engine, reached through COM. Every call
/// but Disconnect is made under the browser session's lock; Shutdown ends the session before the
/// object is released.
/// </summary>
public interface INativeCodeBrowser
{
	void GetSourceLocation(uint id, out string fileName, out int line);

	/// <summary>
	/// A reader of size bytes at offset of the file fileId, with the diagnostics in entries
	/// (count of them) attached.
	/// </summary>
	INativeBufferReader CreateBufferReader(uint fileId, uint offset, uint size, DiagnosticEntry[] entries, int count);

	uint LookupId(string name);

	/// <summary>
	/// The lines of the item id, separated by '\n'; null when it has none.
	/// </summary>
	string GetLines(uint id);

	void ExecuteQuery(IWaitHandleSource2 query);

	void GetMetrics(ref ScreenMetrics metrics);

	/// <summary>
	/// Looks text up among the tokens of the given kinds (kindCount of them, none when kinds is
	/// null); length is updated to the matched length. Returns the index of the match.
	/// </summary>
	int Search(string text, byte[] kinds, int kindCount, int flags, ref uint length);

	void SetPaths(int count, string[] paths);

	void SetFlags(BrowserFlags flags);

	/// <summary>
	/// Prepares count lines from line on; location.StartLine comes back as the size in bytes that
	/// CopySourceData then fills.
	/// </summary>
	void ReadSource(TaskState state, int line, int count, out SourceLocation5 location);

	void CopySourceData(int size, byte[] data);

	void SetEnabled(uint id, EnableMode mode);

	void Disconnect();

	void Shutdown();
}
