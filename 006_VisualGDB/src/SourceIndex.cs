/*
 * Wraps a native C/C++ indexing engine, reached through COM interfaces, in a managed API for
 * finding translation units, querying cursor, completion, declaration and reference data, and
 * running symbol and include searches. Most per-unit methods follow one pattern: open the unit's
 * model, query an engine or open a channel, copy the native buffers into managed arrays, then
 * release every COM object in finally blocks or ComReleaseGuard wrappers. The engine reports back
 * through the IIndexingCallback methods, which raise StatusChanged and FileTableChanged, drive
 * IndexingGate and track CurrentOperation. Searches go through CallbackHost2, which raises
 * RequestQueued before submitting, and return a SearchOperation that polls progress and reads the
 * result buffers. The nested structs carry results, and EntryCollection parses a packed binary
 * list of file entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MeldeTia.Tools;

/// <summary>
/// Implementing IIndexingCallback lets the engine call OnFileParsing, OnBackgroundOperation,
/// OnStatusText and OnGlobalFileTableChange on this object once Initialize has registered it.
/// </summary>
public class SourceIndex : DisposableBase, IIndexingCallback
{
	#region Data Members
	/// <summary>
	/// Native engine behind every operation. Dispose sets it to null, and of the methods here only
	/// ObtainId checks for that.
	/// </summary>
	protected INativeBuildHost Index;
	/// <summary>
	/// The same engine object as Index, cast to IStringProvider. Dispose releases it separately.
	/// </summary>
	protected IStringProvider ComHandle;
	/// <summary>
	/// Wraps the dispatcher taken from Index.Items. StartSearch, StartIncludeSearch and BeginQuery
	/// submit their work through it.
	/// </summary>
	protected CallbackHost2 CallbackHost;
	/// <summary>
	/// Taken from Index.Controller. It builds the record sets and enumerator handles that searches
	/// submit.
	/// </summary>
	protected IFileEnumerator Provider;
	/// <summary>
	/// Copied into every progress item raised through StatusChanged.
	/// </summary>
	public string ProjectPath;
	/// <summary>
	/// Root path that the cached file-to-unit mappings belong to. FindTranslationUnit uses the
	/// cache only when the caller's root equals it, and CacheLookupResult replaces it on each
	/// store. Both read and write it under the lock on m_TUsByFileName.
	/// </summary>
	FileLocation m_CachedLookupRoot;
	/// <summary>
	/// 0 until StartShutdown swaps it to 1, so PrepareForShutdown is requested at most once.
	/// </summary>
	int m_ShutdownCalled = 0;

	/// <summary>
	/// Set by ApplyOptions. When false, a cache hit in FindTranslationUnit returns the stored
	/// location without calling ObtainId again.
	/// </summary>
	bool m_CacheEnabled = true;
	/// <summary>
	/// Keys compare case-insensitively, so "C:\Src\A.h" and "c:\src\a.h" share an entry. Slashes
	/// are not unified, so "C:/Src/A.h" is a separate key.
	/// </summary>
	Dictionary<string, FileLocation> m_TUsByFileName = new Dictionary<string, FileLocation>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Created signaled so callers waiting on it do not block before any background operation has
	/// been reported.
	/// </summary>
	protected ManualResetEvent IndexingGate = new ManualResetEvent(true);
	Dictionary<string, bool> m_CASMappingOverride = new Dictionary<string, bool>();
	#endregion

	/// <summary>
	/// Returns null for a null interface so callers can test the guard itself. A using block over a
	/// null guard skips Dispose.
	/// </summary>
	internal static ComReleaseGuard<_Type> Guard<_Type>(_Type obj) where _Type : class
	{
		if (obj == null)
			return null;
		return new ComReleaseGuard<_Type>(obj);
	}

	/// <summary>
	/// Subscribers receive the SymbolReference of each query submitted through CallbackHost2. They
	/// also receive a Level4 reference when Dispose runs.
	/// </summary>
	public event Action<SymbolReference> RequestQueued
	{
		add { CallbackHost.Completed += value; }
		remove { CallbackHost.Completed -= value; }
	}

	/// <summary>
	/// A working directory starting with "pack:" skips every filesystem step. Null option or path
	/// arrays reach the engine as a count of 0. Initialize runs last, so the engine gets this
	/// object as its callback only after all fields are set.
	/// </summary>
	internal SourceIndex(INativeIndexFactory factory, string workingDir, string[] clangOptions, string[] clangPaths, string name, bool manualPreambleCaching)
	{
		if (!workingDir.StartsWith("pack:"))
		{
			if (!Directory.Exists(workingDir))
				Directory.CreateDirectory(workingDir);

			string timestampFile = Path.Combine(workingDir, "PreambleTimestamp.txt");
			// The note file is written only when absent, so its timestamp keeps the time the
			// working directory was first set up.
			if (!File.Exists(timestampFile))
				File.WriteAllText(timestampFile, "This file tracks when the project was created. All source files modified within the last day AND after this file's timestamp will be considered recently changed and cached using preambles.");
		}

		Index = factory.CreateIndex(workingDir, clangOptions == null ? 0 : clangOptions.Length, clangOptions, clangPaths == null ? 0 : clangPaths.Length, clangPaths, name);
		// Manual preamble caching switches the engine to work mode 1. Otherwise the engine keeps
		// its own default.
		if (manualPreambleCaching)
			Index.SetWorkMode(1);
		ComHandle = (IStringProvider)Index;
		Provider = Index.Controller;
		CallbackHost = new CallbackHost2(Index.Items);

		Initialize();
	}

	/// <summary>
	/// Makes Initialize idempotent: a second call returns without registering the callback again.
	/// </summary>
	bool _Initialized;

	/// <summary>
	/// Hands the engine this object as its callback; the constructor does it, so a later call
	/// (after the pack's blobs are read) finds it done.
	/// </summary>
	public void Initialize()
	{
		if (_Initialized)
			return;
		_Initialized = true;
		Index.Initialize(this);
	}

	public int Generation { get { return Index.Generation; } }

	internal bool IsVerbose { get; private set; }

	/// <summary>
	/// The options go in by ref, so any change the engine makes is what gets stored in the static
	/// GlobalOptions.Current, which every instance shares.
	/// </summary>
	public void ApplyOptions(GlobalOptions options, bool cacheEnabled = true, bool verbose = false)
	{
		m_CacheEnabled = cacheEnabled;
		Index.SetOptions(ref options);
		GlobalOptions.Current = options;
		IsVerbose = verbose;
	}

	/// <summary>
	/// Returns a new model reference that the caller must release, or null. Every caller checks for
	/// null before use.
	/// </summary>
	protected IVersionControlService OpenUnit(FileLocation location)
	{
		return Index.GetFileModel(location.Offset, location.FilePath, location.Tag);
	}

	/// <summary>
	/// Strings containing "://" and rooted paths pass unchanged. Relative paths resolve against the
	/// process's current directory, e.g. "src\a.c" with current directory "C:\p" becomes
	/// "C:\p\src\a.c".
	/// </summary>
	string PrepareFileName(string filePath)
	{
		if (filePath.Contains("://"))   //URI path
			return filePath;
		if (Path.IsPathRooted(filePath))
			return filePath;
		return Path.GetFullPath(filePath);
	}

	/// <summary>
	/// Tries three things in order. First, a direct engine id, when the file is itself a known
	/// source; this returns a completed lookup marked true. Next, the cached unit mapping,
	/// rechecked against the unit's dependency data. Last, a full TranslationUnitLookup that runs
	/// in the background unless waitForCompletion is set.
	/// </summary>
	public TranslationUnitLookup FindTranslationUnit(string filePath, bool requireUpToDate, bool autoAdd, bool waitForCompletion, FileLocation rootPath, bool useCache = true, bool exactMatch = true)
	{
		filePath = PrepareFileName(filePath);

		FileLocation stagedState = default(FileLocation);
		if (IsVerbose)
			OnStatusText(2, "Preparing TU lookup for " + filePath + "...");
		string tag;
		uint fileId = Index.GetFileId(filePath, exactMatch, out tag);
		if (fileId != 0)
		{
			if (IsVerbose)
				OnStatusText(2, string.Format("Found {0} among sources (ID={1})", filePath, fileId));
			return new TranslationUnitLookup(new FileLocation(filePath, fileId, tag), true);
		}

		// The map and its root are only valid together, so both are read under the lock that
		// CacheLookupResult writes them under.
		if (useCache)
		{
			lock (m_TUsByFileName)
			{
				if (m_CachedLookupRoot.Equals(rootPath))
					m_TUsByFileName.TryGetValue(filePath, out stagedState);
			}
		}

		// HasPath is false for the default FileLocation left when the cache is off, the root
		// differs or no entry exists.
		if (stagedState.HasPath)
		{
			if (IsVerbose)
				OnStatusText(2, string.Format("Found {0}=>{1} mapping in cache. Rechecking...", filePath, stagedState));
			using (var mdl = Guard(Index.GetFileModel(stagedState.Offset, stagedState.FilePath, null)))
			{
				if (mdl != null)
					try
					{
						// requireUpToDate chooses an UpToDate query. Otherwise stale dependency
						// data is accepted, which avoids waiting for a reparse.
						using (var idx = Guard(mdl.Target.Query(requireUpToDate ? UnitQueryMode.UpToDate : UnitQueryMode.AllowStale, 0, null)))
						{
							if (idx != null)
							{
								if (idx.Target.ContainsFile(filePath))
								{
									// ObtainId registers the file with the cached unit as its
									// root. The result keeps filePath, and its tag is the root's
									// path.
									if (m_CacheEnabled)
										stagedState = ObtainId(filePath, stagedState);
									return new TranslationUnitLookup(stagedState, false);
								}
								// The cached unit no longer includes the file, so the entry is
								// dropped and later calls skip the recheck.
								lock (m_TUsByFileName)
									m_TUsByFileName.Remove(filePath);
							}
						}
					}
					catch { }
			}
		}
		// Reached when there is no cache entry, the cached unit or its query is unavailable, the
		// file is no longer included, or the recheck threw, since any exception there is
		// swallowed.
		if (IsVerbose)
			OnStatusText(2, "Starting full TU lookup...");
		TranslationUnitLookup lookup = new TranslationUnitLookup(this, filePath, requireUpToDate, autoAdd, rootPath);
		lookup.Start(waitForCompletion);
		return lookup;
	}

	/// <summary>
	/// Reads the whole unit's payload (AccessFlags.All, resolved) and returns the Path of every
	/// terminal matching at least one pattern. With "Foo*", both "Foo" and "FooBar" match. With
	/// "Foo", only "Foo" matches. An empty pattern array yields an empty result.
	/// </summary>
	public string[] FilterSymbolNames(FileLocation location, string fileName, string[] patterns)
	{
		List<string> lst = new List<string>();
		SymbolNameFilter[] filters = DataExtensions.ArraySelect<string, SymbolNameFilter>(patterns, p => new SymbolNameFilter(p));
		foreach (CompiledUnit.Terminal terminal in CompiledUnit.Deserialize(ReadPayload(location, fileName, AccessFlags.All, true)).Terminals.Values)
			if (filters.Any(f => f.Matches(terminal)))
				lst.Add(terminal.Path);
		return lst.ToArray();
	}

	/// <summary>
	/// Allocates the reported BufferCount and shrinks to the bytes actually read, e.g. 100 reported
	/// and 96 read gives 96 bytes. The reader is not released here; the caller keeps ownership.
	/// </summary>
	internal static byte[] ReadAllBytes(INativeBufferReader reader)
	{
		if (reader == null)
			return null;
		byte[] data = new byte[reader.BufferCount];
		int size = reader.ReadBuffer(data, data.Length);
		if (size != data.Length)
			Array.Resize(ref data, size);
		return data;
	}

	internal bool IsValidFor(INativeProjectEngine engine)
	{
		return engine.IsCompatibleWith(Index);
	}

	public void Reset()
	{
		Index.Reset();
	}

	/// <summary>
	/// Raised with parse, background-operation, text and file-table progress items, each tagged
	/// with ProjectPath.
	/// </summary>
	public event IndexNotifyHandler StatusChanged;

	public void OnFileParsing(string fileName, CppEngine.FileParsingStage stage, bool firstEncounter, IntPtr threadHandle)
	{
		if (StatusChanged != null)
			StatusChanged(this, new ProgressItem.ParseProgress(ProjectPath, fileName, stage, firstEncounter, threadHandle));
	}

	public void OnBackgroundOperation(CppEngine.BackgroundIndexOperation operation, CppEngine.BackgroundOperationStatus status, string fileName, int done, int total)
	{
		// Only the default operation drives IndexingGate. A finished status sets the gate and
		// any other status resets it, so waiters on the gate are blocked exactly while that
		// operation is running.
		if (operation == default(CppEngine.BackgroundIndexOperation))
		{
			if (status == CppEngine.BackgroundOperationStatus.bosFinished)
				IndexingGate.Set();
			else
				IndexingGate.Reset();
		}
		// Raised for every operation, including ones that do not touch IndexingGate.
		if (StatusChanged != null)
			StatusChanged(this, new ProgressItem.IndexProgress(ProjectPath, operation, status, fileName, done, total));
	}

	/// <summary>
	/// FindTranslationUnit emits its verbose trace at level 2.
	/// </summary>
	public void OnStatusText(int level, string text)
	{
		if (StatusChanged != null)
			StatusChanged(this, new ProgressItem.MessageItem { Path = ProjectPath, Text = text, Level = level });
	}

	/// <summary>
	/// Registers the file in the engine's cache, with an optional include chain, and returns its id
	/// with a null tag. A null chain is sent as count 0.
	/// </summary>
	public FileLocation ResolveFile(string filePath, string[] includeChain = null)
	{
		filePath = PrepareFileName(filePath);
		uint id = Index.CacheFile(filePath, includeChain == null ? 0 : includeChain.Length, includeChain, false, 0, null);
		return new FileLocation(filePath, id, null);
	}

	/// <summary>
	/// All three blobs must be non-null, because each one's Length is read for the call.
	/// </summary>
	public IndexStatistics GetFileDependencies(IndexBlobs blobs)
	{
		IndexStatistics stats;
		Index.GetStatistics(blobs.Header, blobs.Header.Length, blobs.Footer, blobs.Footer.Length, blobs.Body, blobs.Body.Length, out stats);
		return stats;
	}

	public void InvalidateFile(string fileName)
	{
		// Normalized like the lookup paths, so a relative name reaches the engine as the same
		// absolute path.
		fileName = PrepareFileName(fileName);
		Index.InvalidateFile(fileName);
	}

	public void SetFileContents(string fileName, string contents)
	{
		fileName = PrepareFileName(fileName);
		// Encoding.UTF8.GetBytes writes no byte-order mark, so the engine gets the bare text
		// bytes.
		byte[] data = System.Text.Encoding.UTF8.GetBytes(contents);
		Index.SetFileContents(fileName, data, data.Length);
	}

	public void SetFileFlag(string fileName, bool forceReload = true)
	{
		fileName = PrepareFileName(fileName);
		// forceReload true maps to ConnectionFlags.None and false maps to ConnectionFlags.Secure.
		Index.SetFileMapping(fileName, forceReload ? ConnectionFlags.None : ConnectionFlags.Secure);
	}

	public void Flush()
	{
		Index.FlushFileCache();
	}

	public void SetMacro(string name, int kind, string value)
	{
		Index.SetMacro(name, kind, value);
	}

	public IndexPayload GetCursorInfo(FileLocation location, string fileName, int line, int column, int capabilities, string referenceFile = null)
	{
		IVersionControlService model = OpenUnit(location);
		if (model == null)
			return null;
		try
		{
			IDataChannel channel = model.OpenRepository(fileName, line + 1, column + 1, (DeviceCapabilities)capabilities, null, null, default(StatusCode), referenceFile);
			if (channel == null)
				return null;
			try
			{
				int nodeCount, stringDataSize, nodeDataSize;
				channel.GetBufferSizes(out nodeCount, out stringDataSize, out nodeDataSize);
				byte[] stringData = new byte[stringDataSize];
				byte[] nodeData = new byte[nodeDataSize];
				int readCount = channel.ReadBuffers(stringData, stringDataSize, nodeData, nodeDataSize);
				// The node count is clamped to what was read: 10 reported and 7 read keeps 7.
				nodeCount = Math.Min(nodeCount, readCount);
				SizeInfo range = default(SizeInfo);
				channel.GetRange(out range.StartLine, out range.StartColumn, out range.EndLine, out range.EndColumn);
				ValidationResult validation;
				channel.Validate(out validation);
				return new IndexPayload(nodeCount, stringData, nodeData, range, validation, location);
			}
			finally
			{
				if (channel != null)
					Marshal.ReleaseComObject(channel);
			}
		}
		finally
		{
			if (model != null)
				Marshal.ReleaseComObject(model);
		}
	}

	/// <summary>
	/// A null list sends nothing and leaves the engine's include paths as they were. SetPreIncludes
	/// below sends an empty list instead.
	/// </summary>
	public void SetIncludeDirs(bool local, string[] paths, bool append)
	{
		if (paths == null)
			return;
		Index.SetIncludeSearchPaths(local, paths, paths.Length, append);
	}

	public void SetPreIncludes(string[] preIncludes)
	{
		// An empty list is still sent, so a null argument clears the engine's pre-includes.
		if (preIncludes == null)
			preIncludes = new string[0];
		Index.SetPreIncludes(0, preIncludes, preIncludes.Length);
	}

	/// <summary>
	/// The three lists go out as kinds 0, 1 and 2, in that order.
	/// </summary>
	public void SetSearchPaths(string[] sysIncludes, string[] localIncludes, string[] userIncludes)
	{
		SetPathList(0, sysIncludes);
		SetPathList(1, localIncludes);
		SetPathList(2, userIncludes);
	}

	public void SetPathList(int kind, string[] paths)
	{
		if (paths == null)
			paths = new string[0];
		// The array is cloned so the prefix stripping below leaves the caller's array unchanged.
		paths = (string[])paths.Clone();
		for (int i = 0; i < paths.Length; i++)
		{
			// Only the text after the last colon is kept. For example, "sys:C:\inc" becomes
			// "\inc". A plain rooted path such as "C:\inc" keeps its drive letter.
			int colonPos = paths[i].LastIndexOf(':');
			if (colonPos != -1 && !(colonPos == 1 && char.IsLetter(paths[i][0])))
				paths[i] = paths[i].Substring(colonPos + 1);
		}
		Index.SetSearchPathList((LogLevel)kind, paths, paths.Length);
	}

	public int GetStatusCode()
	{
		return Index.GetStatusCode();
	}

	/// <summary>
	/// Uses the same one-based conversion as GetCursorInfo and also passes prefix, context and
	/// status code. Details are read for item -1. The name, position, signature, documentation and
	/// path fill the out fields, and TypeName comes from the return value.
	/// </summary>
	public SymbolDetails GetCompletionItems(FileLocation location, string fileName, int line, int column, int capabilities, string prefix, int statusCode, string referenceFile = null, string context = null)
	{
		IVersionControlService model = OpenUnit(location);
		if (model == null)
			return null;
		try
		{
			IDataChannel channel = model.OpenRepository(fileName, line + 1, column + 1, (DeviceCapabilities)capabilities, prefix, context, (StatusCode)statusCode, referenceFile);
			if (channel == null)
				return null;
			try
			{
				SymbolDetails details = new SymbolDetails();
				details.TypeName = channel.GetSymbolDetails(-1, Index, out details.Name, out details.Line, out details.Column, out details.Signature, out details.Documentation, out details.FilePath);
				return details;
			}
			finally
			{
				if (channel != null)
					Marshal.ReleaseComObject(channel);
			}
		}
		finally
		{
			if (model != null)
				Marshal.ReleaseComObject(model);
		}
	}

	/// <summary>
	/// Goes model, then a Default-mode engine query, then a raw-data reader, then bytes. Any null
	/// step returns null. The nested finally blocks release the reader, engine and model in reverse
	/// order of acquisition.
	/// </summary>
	public byte[] ReadPayload(FileLocation location, string name, AccessFlags access, bool resolve = true)
	{
		IVersionControlService model = OpenUnit(location);
		if (model == null)
			return null;
		try
		{
			INativeProjectEngine engine = model.Query(UnitQueryMode.Default, 0, null);
			try
			{
				if (engine == null)
					return null;
				INativeBufferReader reader = engine.GetRawData(name, access, resolve);
				if (reader == null)
					return null;
				try
				{
					byte[] ret = new byte[reader.BufferCount];
					int size = reader.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				finally
				{
					if (reader != null)
						Marshal.ReleaseComObject(reader);
				}
			}
			finally
			{
				if (engine != null)
					Marshal.ReleaseComObject(engine);
			}
		}
		finally
		{
			if (model != null)
				Marshal.ReleaseComObject(model);
		}
	}

	/// <summary>
	/// Works like ReadPayload, but the query runs in Metadata mode and carries the options. options
	/// must be non-null, since its Length is read before the query.
	/// </summary>
	public byte[] ReadMetadata(FileLocation location, string fileName, string[] options)
	{
		IVersionControlService model = OpenUnit(location);
		if (model == null)
			return null;
		try
		{
			INativeProjectEngine engine = model.Query(UnitQueryMode.Metadata, options.Length, options);
			try
			{
				if (engine == null)
					return null;
				INativeBufferReader reader = engine.GetMetadata();
				if (reader == null)
					return null;
				try
				{
					byte[] ret = new byte[reader.BufferCount];
					int size = reader.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				finally
				{
					if (reader != null)
						Marshal.ReleaseComObject(reader);
				}
			}
			finally
			{
				if (engine != null)
					Marshal.ReleaseComObject(engine);
			}
		}
		finally
		{
			if (model != null)
				Marshal.ReleaseComObject(model);
		}
	}

	public DeclarationInfo GetDeclarationInfo(FileLocation location, string fileName, int line, int column, int capabilities, string prefix, string referenceFile)
	{
		IVersionControlService model = OpenUnit(location);
		if (model == null)
			return default(DeclarationInfo);
		try
		{
			// DeclarationOnly is added to whatever capabilities the caller passed. On any
			// unavailable step the method returns the default struct with both strings null.
			IDataChannel channel = model.OpenRepository(fileName, line + 1, column + 1, (DeviceCapabilities)capabilities | DeviceCapabilities.DeclarationOnly, prefix, null, default(StatusCode), referenceFile);
			if (channel == null)
				return default(DeclarationInfo);
			try
			{
				DeclarationInfo info = default(DeclarationInfo);
				channel.GetDeclaration(out info.Signature, out info.FileName);
				return info;
			}
			finally
			{
				if (channel != null)
					Marshal.ReleaseComObject(channel);
			}
		}
		finally
		{
			if (model != null)
				Marshal.ReleaseComObject(model);
		}
	}

	/// <summary>
	/// Reuses GetCursorInfo and returns null when it yields nothing.
	/// </summary>
	public StringTable FindSymbolAt(FileLocation location, string fileName, int line, int column, DeviceCapabilities capabilities = DeviceCapabilities.Standard)
	{
		IndexPayload payload = GetCursorInfo(location, fileName, line, column, (int)capabilities, null);
		if (payload != null)
			return new StringTable(payload, (string)null, -1, -1);
		return null;
	}

	/// <summary>
	/// NotifyCompleted runs first, so RequestQueued subscribers get a Level4 reference while the
	/// engine is still alive. Shutdown follows, then the interfaces and the dispatcher are
	/// released, with Index released last.
	/// </summary>
	public override void Dispose()
	{
		CallbackHost.NotifyCompleted();
		Index.Shutdown();
		Marshal.ReleaseComObject(ComHandle);
		ComHandle = null;
		Marshal.ReleaseComObject(Provider);
		Provider = null;
		CallbackHost.Dispose();
		Marshal.ReleaseComObject(Index);
		Index = null;
		ComHandle = null;
		base.Dispose();
	}

	public void SetDefineLists(string[] defines, string[] undefines)
	{
		// A null list is sent with count 0.
		Index.SetDefines(defines == null ? 0 : defines.Length, defines, undefines == null ? 0 : undefines.Length, undefines);
	}

	/// <summary>
	/// Needs an exact-match id and returns false when the file is unknown. Non-null options go to
	/// the unit with the first flag true. Null options send false, 0 and null.
	/// </summary>
	public bool TryReparse(string fileName, string[] options)
	{
		string tag;
		uint id = Index.GetFileId(fileName, true, out tag);
		if (id == 0)
			return false;

		IVersionControlService mdl = Index.GetFileModel(id, fileName, null);
		try
		{
			mdl.SetOptions(options != null, options == null ? 0 : options.Length, options);
		}
		finally
		{
			Marshal.ReleaseComObject(mdl);
		}
		return true;
	}

	/// <summary>
	/// Asks the unit's model to refresh and does nothing when the model cannot be opened.
	/// </summary>
	public void CloseUnit(FileLocation location)
	{
		using (var guard = Guard(Index.GetFileModel(location.Offset, location.FilePath, location.Tag)))
		{
			if (guard == null)
				return;
			IVersionControlService mdl = guard.Target;
			if (mdl == null)
				return;
			mdl.Refresh();
		}
	}

	/// <summary>
	/// Exact-match lookup. An unknown file gives the default FileLocation, which has no path.
	/// </summary>
	public FileLocation FindFileId(string fileName)
	{
		string tag;
		uint id = Index.GetFileId(fileName, true, out tag);
		if (id == 0)
			return default(FileLocation);
		return new FileLocation(fileName, id, tag);
	}

	/// <summary>
	/// The engine returns one string joined with '|', and "a|b|c" becomes ["a", "b", "c"]. A null
	/// reply, or a unit that cannot be opened, gives null.
	/// </summary>
	public string[] GetFlagNames(FileLocation location)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			string response = mdl.GetPrefix('|');
			if (response == null)
				return null;
			return response.Split('|');
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	/// <summary>
	/// If the model cannot be opened, the method returns before notifying the engine. If opening or
	/// SetAutoCommit throws, the exception is swallowed and the change is still notified.
	/// </summary>
	public void MarkUnitDirty(FileLocation location, string fileName, bool force)
	{
		IVersionControlService mdl = null;
		try
		{
			mdl = OpenUnit(location);
			if (mdl == null)
				return;
			mdl.SetAutoCommit(true);
		}
		catch { }
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
		Index.NotifyUnitChanged(location.Offset, fileName);
	}

	/// <summary>
	/// Unlike MarkUnitDirty, exceptions here propagate. A model that cannot be opened also skips
	/// the notification.
	/// </summary>
	public void MarkUnitClean(FileLocation location, string fileName)
	{
		using (var mdl = Guard(OpenUnit(location)))
		{
			if (mdl == null)
				return;
			mdl.Target.SetAutoCommit(false);
		}
		Index.NotifyUnitChanged(location.Offset, fileName);
	}

	/// <summary>
	/// Always NoParsing. AllowStale is added unless upToDate is set, and Locked is added unless
	/// AccessFlags.Sync is present. For example, upToDate false without Sync gives
	/// NoParsing|AllowStale|Locked. The engine is handed to the returned reader and not released
	/// here.
	/// </summary>
	public NativeResultReader OpenReader(FileLocation location, string fileName, bool upToDate, AccessFlags access)
	{
		using (var mdl = Guard(OpenUnit(location)))
		{
			if (mdl == null)
				return null;
			UnitQueryMode mode = upToDate ? UnitQueryMode.NoParsing : UnitQueryMode.NoParsing | UnitQueryMode.AllowStale;
			if ((access & AccessFlags.Sync) == 0)
				mode |= UnitQueryMode.Locked;
			INativeProjectEngine engine = mdl.Target.Query(mode, 0, null);
			if (engine == null)
				return null;
			return new NativeResultReader(this, engine, access, fileName);
		}
	}

	public byte[] ReadBlob(FileLocation location, string fileName, string[] options)
	{
		using (var mdl = Guard(OpenUnit(location)))
		{
			if (mdl == null)
				return null;
			// A null options array is sent with count 0. Bytes are copied and trimmed as in
			// ReadAllBytes.
			using (var reader = Guard(mdl.Target.Add(fileName, options, options != null ? options.Length : 0)))
			{
				if (reader == null)
					return null;
				byte[] ret = new byte[reader.Target.BufferCount];
				int size = reader.Target.ReadBuffer(ret, ret.Length);
				if (size != ret.Length)
					Array.Resize(ref ret, size);
				return ret;
			}
		}
	}

	/// <summary>
	/// Capabilities start at Standard, with WithContext and WithComments added on request. The
	/// channel is released as soon as the BrowserIndexData constructor returns.
	/// </summary>
	public BrowserIndexData GetCursor(FileLocation location, string fileName, int line, int column, bool withContext, bool withComments, string referenceFile = null)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return default(BrowserIndexData);
		try
		{
			DeviceCapabilities capabilities = DeviceCapabilities.Standard;
			if (withContext)
				capabilities |= DeviceCapabilities.WithContext;
			if (withComments)
				capabilities |= DeviceCapabilities.WithComments;
			IDataChannel channel = mdl.OpenRepository(fileName, line + 1, column + 1, capabilities, null, null, default(StatusCode), referenceFile);
			if (channel == null)
				return default(BrowserIndexData);
			try
			{
				return new BrowserIndexData(channel, Index);
			}
			finally
			{
				Marshal.ReleaseComObject(channel);
			}
		}
		finally
		{
			Marshal.ReleaseComObject(mdl);
		}
	}

	/// <summary>
	/// An engine borrowed from a supplied reader stays owned by that reader. Only an engine queried
	/// here is released, which ownsEngine tracks.
	/// </summary>
	public SourceFile[] FindReferences(FileLocation location, string fileName, int offset, string symbolName, int mode, NativeResultReader reader = null, int endOffset = -1)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			INativeProjectEngine engine = reader?.NativeObject;
			bool ownsEngine = false;
			if (engine == null)
			{
				engine = mdl.Query(UnitQueryMode.Default, 0, null);
				ownsEngine = true;
			}
			try
			{
				if (engine == null)
					return null;
				if (endOffset < 0)
					endOffset = offset;
				IBufferSink sink;
				engine.FindReferences(fileName, offset, symbolName, (ReferenceSearchMode)mode, mdl, endOffset, out sink);
				if (sink == null)
					return null;
				try
				{
					int count = sink.Capacity;
					SourceFile[] ret = new SourceFile[count];
					// The byte size handed to the sink is count times the marshalled size of
					// SourceFile.
					sink.Fill(ret, count * Marshal.SizeOf(typeof(SourceFile)));
					return ret;
				}
				finally
				{
					Marshal.ReleaseComObject(sink);
				}
			}
			finally
			{
				if (ownsEngine && engine != null)
					Marshal.ReleaseComObject(engine);
			}
		}
		finally
		{
			Marshal.ReleaseComObject(mdl);
		}
	}

	/// <summary>
	/// allowStale selects AllowStale|Background. Otherwise a Default query is used. The engine
	/// passes to a reader that is disposed once the snippet is read.
	/// </summary>
	public EntryCollection FindUsages(FileLocation location, string fileName, SourceFile symbol, bool includeDeclarations, int maxResults, bool allowStale = false)
	{
		using (var mdl = Guard(OpenUnit(location)))
		{
			if (mdl == null)
				return null;
			UnitQueryMode mode = UnitQueryMode.Default;
			if (allowStale)
				mode = UnitQueryMode.AllowStale | UnitQueryMode.Background;
			using (NativeResultReader reader = new NativeResultReader(this, mdl.Target.Query(mode, 0, null), AccessFlags.None, fileName))
				return reader.ReadSnippet(symbol, fileName, includeDeclarations, maxResults);
		}
	}

	internal event FileTableEventHandler FileTableChanged;

	/// <summary>
	/// Null whenever no global file-table operation is in progress. SearchOperation.GetProgress
	/// reports it ahead of the search's own progress.
	/// </summary>
	public ProgressItem.FileOperationProgress CurrentOperation { get; private set; }

	public void OnGlobalFileTableChange(CppEngine.GlobalFileTableOperation operation, string fileName, int progress, int total)
	{
		ProgressItem.FileOperationProgress args = new ProgressItem.FileOperationProgress(ProjectPath, operation, fileName, progress, total);
		StatusChanged?.Invoke(this, args);
		FileTableChanged?.Invoke(this, args);
		// Done, Bypassed and the default enum value clear the current operation. Any other value
		// records it.
		if (operation == CppEngine.GlobalFileTableOperation.gftoDone || operation == CppEngine.GlobalFileTableOperation.gftoBypassed || operation == default(CppEngine.GlobalFileTableOperation))
		{
			CurrentOperation = null;
			return;
		}
		CurrentOperation = args;
	}

	internal WaitHandle GetWaitHandle(bool background)
	{
		Microsoft.Win32.SafeHandles.SafeWaitHandle handle = Index.GetWaitHandle(background);
		// A new event has its SafeWaitHandle replaced by the engine's, so waiting on the result
		// waits on the engine's own handle.
		return new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = handle };
	}

	/// <summary>
	/// Returns null when the engine opens no query. Otherwise query.Id gives the entry count, and
	/// each entry is read by index into a location with a null tag plus its load options.
	/// </summary>
	internal KeyValuePair<FileLocation, LoadOptions>[] GetDependencies(string fileName, bool recursive = false)
	{
		IItemQuery query = Index.OpenFile(fileName, recursive);
		if (query == null)
			return null;
		try
		{
			int count = query.Id;
			KeyValuePair<FileLocation, LoadOptions>[] ret = new KeyValuePair<FileLocation, LoadOptions>[count];
			for (int i = 0; i < count; i++)
			{
				string path;
				uint id;
				LoadOptions options;
				query.Query(i, out path, out id, out options);
				ret[i] = new KeyValuePair<FileLocation, LoadOptions>(new FileLocation(path, id, null), options);
			}
			return ret;
		}
		finally
		{
			Marshal.ReleaseComObject(query);
		}
	}

	public PendingState WaitForPending()
	{
		PendingState state;
		Index.WaitForPending(out state);
		return state;
	}

	/// <summary>
	/// Three outcomes. An unopenable unit reports DoesNotContainFile. A missing engine reports
	/// DependencyDataUnavailable. Otherwise the engine's ContainsFile decides. Without
	/// requireUpToDate the query also adds Background, which FindTranslationUnit's recheck does
	/// not.
	/// </summary>
	internal CppEngine.InclusionCheckResult CheckInclusion(FileLocation location, string fileName, bool requireUpToDate)
	{
		using (var mdl = Guard(Index.GetFileModel(location.Offset, location.FilePath, null)))
		{
			if (mdl == null)
				return CppEngine.InclusionCheckResult.DoesNotContainFile;
			using (var engine = Guard(mdl.Target.Query(requireUpToDate ? UnitQueryMode.UpToDate : UnitQueryMode.AllowStale | UnitQueryMode.Background, 0, null)))
			{
				if (engine == null)
					return CppEngine.InclusionCheckResult.DependencyDataUnavailable;
				return engine.Target.ContainsFile(fileName) ? CppEngine.InclusionCheckResult.ContainsFile : CppEngine.InclusionCheckResult.DoesNotContainFile;
			}
		}
	}

	/// <summary>
	/// Returns the default location after Dispose. A root's Tag is resolved as a file (non-exact);
	/// when it is known, that file becomes the root. Failures are ignored and the original root is
	/// kept. For example, tag "proj.cpp" with id 7 makes the root ("proj.cpp", 7).
	/// </summary>
	public FileLocation ObtainId(string fileName, FileLocation rootPath = default(FileLocation))
	{
		if (Index == null)
			return default(FileLocation);
		string tag;
		uint rootId;
		if (rootPath.Tag != null)
		{
			try
			{
				rootId = Index.GetFileId(rootPath.Tag, false, out tag);
				if (rootId != 0)
					rootPath = new FileLocation(rootPath.Tag, rootId, null);
			}
			catch { }
		}
		uint id = Index.CacheFile(fileName, 0, null, true, rootPath.Offset, rootPath.FilePath);
		// The returned tag is the root's path, which the cached path in FindTranslationUnit relies
		// on.
		return new FileLocation(fileName, id, rootPath.FilePath);
	}

	/// <summary>
	/// Every store also replaces the shared root, under the same lock FindTranslationUnit reads
	/// with.
	/// </summary>
	internal void CacheLookupResult(string fileName, FileLocation location, FileLocation rootPath)
	{
		lock (m_TUsByFileName)
		{
			m_TUsByFileName[fileName] = location;
			m_CachedLookupRoot = rootPath;
		}
	}

	public void StartShutdown()
	{
		// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
		// continues.
		if (Interlocked.Exchange(ref m_ShutdownCalled, 1) != 0)
			return;
		Index.PrepareForShutdown();
	}

	/// <summary>
	/// isEmpty is set before the null checks and is false when records is null. The method returns
	/// null when records or the indexed item is missing. Linkage arrives as uint and is cast
	/// through int into the enum.
	/// </summary>
	internal static TuInfo[] ReadTuInfos(IRecordSet records, int index, out bool isEmpty)
	{
		IBinaryBuffer buffer = null;
		List<TuInfo> lst = new List<TuInfo>();
		try
		{
			isEmpty = records != null ? records.IsEmpty : false;
			if (records == null)
				return null;
			buffer = records.GetItem(index);
			if (buffer == null)
				return null;
			for (int count = buffer.Count, j = 0; j < count; j++)
			{
				TuInfo info = default(TuInfo);
				uint linkage;
				buffer.ReadHeader(j, out info.Path, out info.Offset, out info.Alias, out info.Kind, out linkage);
				info.Linkage = (LanguageTokenType)(int)linkage;
				lst.Add(info);
			}
			return lst.ToArray();
		}
		finally
		{
			if (buffer != null)
				Marshal.ReleaseComObject(buffer);
		}
	}

	/// <summary>
	/// Each key becomes a request whose path and UseRawPath flag SelectLookupPath chooses. Returns
	/// null when the dispatcher gives no handle. The operation's key count is keys.Length.
	/// </summary>
	public SearchOperation StartSearch(Priority priority, LookupKey[] keys, SymbolReference reference)
	{
		LookupRequest[] requests = new LookupRequest[keys.Length];
		int i;
		for (i = 0; i < keys.Length; i++)
		{
			requests[i].Flags = keys[i].Flags;
			requests[i].Name = SelectLookupPath(keys[i].Name, ref requests[i].Flags);
		}
		IRecordSet records = Provider.EnumerateItems(requests, requests.Length);
		IWaitHandleSource2 handle = CallbackHost.Query(priority, records, reference);
		if (handle == null)
			return null;
		return new SearchOperation(this, handle, records, keys.Length);
	}

	/// <summary>
	/// Hands the provider's enumerator handle back through waitSource and submits it with a Level1
	/// reference owned by the session, which RequestQueued subscribers receive.
	/// </summary>
	internal IWaitHandleSource2 BeginQuery(BrowserSession session, Priority priority, out IWaitHandleSource waitSource)
	{
		waitSource = Provider.GetEnumeratorHandle();
		return CallbackHost.Query(priority, waitSource, new SymbolReference(Priority5.Level1, null) { Owner = session });
	}

	/// <summary>
	/// FileName, FilePath and IncludedFile count as file queries. A file query on a present file
	/// sends RawPath and sets UseRawPath. Any other case clears the flag, and a non-file kind
	/// prefers a non-empty Alias: Alias "x.h" and RawPath "C:\x.h" send "x.h".
	/// </summary>
	static string SelectLookupPath(FileRef file, ref QueryKind kind)
	{
		bool isFileQuery = false;
		switch (kind & QueryKind.KindMask)
		{
			case QueryKind.FileName:
			case QueryKind.FilePath:
			case QueryKind.IncludedFile:
				isFileQuery = true;
				break;
		}

		string path;
		if (isFileQuery && file.isPresent)
		{
			path = file.RawPath;
			kind = kind | QueryKind.UseRawPath;
		}
		else
		{
			if (!isFileQuery && !string.IsNullOrEmpty(file.Alias))
				path = file.Alias;
			else
				path = file.RawPath;
			kind = kind & ~QueryKind.UseRawPath;
		}
		return path;
	}

	/// <summary>
	/// Paths and kinds travel as parallel arrays. An entry with an alias has 0x40000000 OR'd into
	/// its kind. The operation's key count is 1, whatever the number of includes.
	/// </summary>
	public SearchOperation StartIncludeSearch(Priority priority, IncludeSpec[] includes, SymbolReference reference)
	{
		string[] paths = new string[includes.Length];
		int[] kinds = new int[includes.Length];
		int i;
		for (i = 0; i < includes.Length; i++)
		{
			paths[i] = includes[i].Path;
			kinds[i] = (int)includes[i].Kind;
			if (includes[i].HasAlias)
				kinds[i] |= 0x40000000;
		}
		IRecordSet records = Provider.EnumerateFiltered(includes.Length, paths, kinds);
		IWaitHandleSource2 handle = CallbackHost.Query(priority, records, reference);
		if (handle == null)
			return null;
		return new SearchOperation(this, handle, records, 1);
	}

	/// <summary>
	/// Two nulls are equal, and one null is not. Otherwise slashes become backslashes and both
	/// sides are lowercased with the current culture: "C:/Src/a.h" equals "c:\src\A.H".
	/// </summary>
	public static bool PathsEqual(string a, string b)
	{
		if (a == null || b == null)
			return a == null && b == null;
		return a.Replace('/', '\\').ToLower() == b.Replace('/', '\\').ToLower();
	}

	/// <summary>
	/// background selects a Background query; otherwise NoParsing is used. An unavailable unit or
	/// engine gives the default SourceFile.
	/// </summary>
	public SourceFile GetDefinition(FileLocation location, string fileName, uint symbolId, bool background = false)
	{
		using (var mdl = Guard(OpenUnit(location)))
		{
			if (mdl == null)
				return default(SourceFile);
			using (var engine = Guard(mdl.Target.Query(background ? UnitQueryMode.Background : UnitQueryMode.NoParsing, 0, null)))
			{
				if (engine == null)
					return default(SourceFile);
				SourceFile result;
				engine.Target.GetDefinition(fileName, symbolId, out result);
				return result;
			}
		}
	}

	/// <summary>
	/// Positions go to the model as given, with no +1 conversion, unlike the cursor methods.
	/// GetBlobByName, GetBlobByOffset and GetBlobRange copy their streams the same way.
	/// </summary>
	public byte[] GetBlobAt(FileLocation location, string fileName, int startLine, int startColumn, int endLine, int endColumn)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			INativeBufferReader stream = null;
			try
			{
				stream = mdl.Commit(fileName, startLine, startColumn, endLine, endColumn);
				if (stream != null)
				{
					byte[] ret = new byte[stream.BufferCount];
					int size = stream.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				return null;
			}
			finally
			{
				if (stream != null)
					Marshal.ReleaseComObject(stream);
			}
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	public byte[] GetBlobByName(FileLocation location, string fileName, int property)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			INativeBufferReader stream = null;
			try
			{
				// The property number picks the blob. A null stream returns null.
				stream = mdl.Checkout(fileName, property);
				if (stream != null)
				{
					byte[] ret = new byte[stream.BufferCount];
					int size = stream.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				return null;
			}
			finally
			{
				if (stream != null)
					Marshal.ReleaseComObject(stream);
			}
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	public byte[] GetBlobByOffset(FileLocation location, string fileName, int offset)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			INativeBufferReader stream = null;
			try
			{
				// The offset goes through unchanged.
				stream = mdl.Branch(fileName, offset);
				if (stream != null)
				{
					byte[] ret = new byte[stream.BufferCount];
					int size = stream.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				return null;
			}
			finally
			{
				if (stream != null)
					Marshal.ReleaseComObject(stream);
			}
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	public byte[] GetBlobRange(FileLocation location, string fileName, int startLine, int startColumn, int endLine, int endColumn, int customNodeType)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return null;
		try
		{
			INativeBufferReader stream = null;
			try
			{
				// The range and customNodeType go to the model unchanged.
				stream = mdl.Merge(fileName, startLine, startColumn, endLine, endColumn, customNodeType);
				if (stream != null)
				{
					byte[] ret = new byte[stream.BufferCount];
					int size = stream.ReadBuffer(ret, ret.Length);
					if (size != ret.Length)
						Array.Resize(ref ret, size);
					return ret;
				}
				return null;
			}
			finally
			{
				if (stream != null)
					Marshal.ReleaseComObject(stream);
			}
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	/// <summary>
	/// False when the unit cannot be opened. Otherwise the model's IsConnected is returned.
	/// </summary>
	public bool IsLoaded(FileLocation location)
	{
		IVersionControlService mdl = OpenUnit(location);
		if (mdl == null)
			return false;
		try
		{
			return mdl.IsConnected;
		}
		finally
		{
			if (mdl != null)
				Marshal.ReleaseComObject(mdl);
		}
	}

	public void SetCompileFlags(bool disabled, string[] blacklist, bool preIncludeCaching, bool accurateDependencyCaching, string[] whitelist)
	{
		// Null black and white lists are sent with count 0.
		Index.SetCompileFlags(disabled, blacklist != null ? blacklist.Length : 0, blacklist, preIncludeCaching, accurateDependencyCaching, whitelist != null ? whitelist.Length : 0, whitelist);
	}

	public void SetLanguageMode(string mode, bool pauseAllParsingOperations)
	{
		Index.SetLanguageMode(mode, pauseAllParsingOperations);
	}

	internal bool CacheEnabled
	{
		get { return m_CacheEnabled; }
	}

	/// <summary>
	/// Copies the engine's view of the file, trimmed to the bytes actually read, and releases the
	/// reader afterwards.
	/// </summary>
	public byte[] ReadFileBytes(string fileName)
	{
		INativeBufferReader ret = Index.ReadFile(fileName);
		try
		{
			byte[] fileContents = new byte[ret.BufferCount];
			int size = ret.ReadBuffer(fileContents, fileContents.Length);
			if (size != fileContents.Length)
				Array.Resize(ref fileContents, size);
			return fileContents;
		}
		finally
		{
			Marshal.ReleaseComObject(ret);
		}
	}

	public void Compact()
	{
		Index.Compact();
	}

	public void SetRootPath(string path)
	{
		Index.RootPath = path;
	}

	/// <summary>
	/// Lets one COM interface be released by a using block. Callers reach the interface through
	/// Target.
	/// </summary>
	internal class ComReleaseGuard<_Type> : IDisposable where _Type : class
	{
		public readonly _Type Target;

		public ComReleaseGuard(_Type target)
		{
			Target = target;
		}

		public void Dispose()
		{
			if (Target != null)
				Marshal.ReleaseComObject(Target);
		}
	}

	/// <summary>
	/// Owns the dispatcher and releases it in Dispose. Query raises Completed before submitting, so
	/// subscribers see the reference even when Submit returns null.
	/// </summary>
	protected class CallbackHost2 : IDisposable
	{
		IQueryDispatcher m_Dispatcher;

		public CallbackHost2(IQueryDispatcher dispatcher)
		{
			m_Dispatcher = dispatcher;
		}

		public void Dispose()
		{
			Marshal.ReleaseComObject(m_Dispatcher);
		}

		public IWaitHandleSource2 Query(Priority priority, INativeObject target, SymbolReference reference)
		{
			Completed?.Invoke(reference);
			return m_Dispatcher.Submit(priority, target);
		}

		public event Action<SymbolReference> Completed;

		public void NotifyCompleted()
		{
			Completed?.Invoke(new SymbolReference(Priority5.Level4, null));
		}
	}

	/// <summary>
	/// Trailing '*' characters are trimmed, so "Foo**" becomes the prefix "Foo". Prefix tests use
	/// culture-sensitive StartsWith; exact tests use ordinal ==.
	/// </summary>
	class SymbolNameFilter
	{
		string m_Prefix;
		bool m_IsWildcard;

		public SymbolNameFilter(string pattern)
		{
			m_Prefix = pattern.TrimEnd('*');
			if (pattern.EndsWith("*"))
				m_IsWildcard = true;
		}

		public bool Matches(CompiledUnit.Terminal terminal)
		{
			if (m_IsWildcard)
				return terminal.Name.StartsWith(m_Prefix);
			return terminal.Name == m_Prefix;
		}
	}

	[Serializable]
	public struct SourceLocation
	{
		public string FileName;
		public int Line;
		public override string ToString() { return string.Format("{0}: +{1}", Path.GetFileName(FileName), Line); }
	}

	[Serializable]
	public struct FileEntry2
	{
		public string FileName;
		public int Line;
		public SemanticFlags Kind;

		/// <summary>
		/// True only when Kind carries no reference flags and its reference kind is Definition.
		/// </summary>
		public bool IsIndexed
		{
			get { return !SymbolKindExtensions.HasReferenceFlags(Kind) && SymbolKindExtensions.GetReferenceKind(Kind) == ErrorKind.Definition; }
		}

		public override string ToString() { return string.Format("{0}: +{1}", Path.GetFileName(FileName), Line); }

		/// <summary>
		/// Kind is dropped, leaving only the file and line.
		/// </summary>
		public static SourceLocation ToLocation(FileEntry2 entry)
		{
			return new SourceLocation { FileName = entry.FileName, Line = entry.Line };
		}
	}

	/// <summary>
	/// The layout is a 4-byte signature, then groups of an int32 name length, the UTF-8 name, an
	/// int32 count and count 5-byte records (an int32 line plus one kind byte), read in
	/// BitConverter's machine byte order. m_Length bounds parsing, not the array length.
	/// </summary>
	[Serializable]
	public class EntryCollection : IEnumerable<FileEntry2>
	{
		readonly byte[] m_Data;
		readonly int m_Length;

		public uint Signature
		{
			get
			{
				// Data shorter than 4 bytes, or null, reports uint.MaxValue.
				if (m_Data != null && m_Data.Length >= 4)
					return BitConverter.ToUInt32(m_Data, 0);
				return uint.MaxValue;
			}
		}

		public EntryCollection(byte[] data, int length)
		{
			m_Data = data;
			m_Length = length;
		}

		/// <summary>
		/// Lazy and restartable, so each enumeration reparses from byte 4. The first truncated
		/// field ends it silently.
		/// </summary>
		public IEnumerator<FileEntry2> GetEnumerator()
		{
			int pos = 4;
			while (true)
			{
				if (pos + 4 > m_Length)
					yield break;
				int nameLength = BitConverter.ToInt32(m_Data, pos);
				pos += 4;
				if (pos + nameLength > m_Length)
					yield break;
				string fileName = Encoding.UTF8.GetString(m_Data, pos, nameLength);
				pos += nameLength;
				if (pos + 4 > m_Length)
					yield break;
				int count = BitConverter.ToInt32(m_Data, pos);
				pos += 4;
				// The whole group must fit before any record is yielded. A group named "a.c" with
				// count 2 needs 4+3+4+10 = 21 bytes.
				if (pos + count * 5 > m_Length)
					yield break;
				for (int i = 0; i < count; i++)
				{
					yield return new FileEntry2 { FileName = fileName, Line = BitConverter.ToInt32(m_Data, pos), Kind = (SemanticFlags)m_Data[pos + 4] };
					pos += 5;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public FileEntry2[] ToArray()
		{
			List<FileEntry2> lst = new List<FileEntry2>();
			foreach (FileEntry2 entry in this)
				lst.Add(entry);
			return lst.ToArray();
		}
	}

	/// <summary>
	/// Holds the submitted handle, its record set and the key count that GetIndices passes on.
	/// </summary>
	public class SearchOperation : DisposableBase
	{
		SourceIndex m_Owner;
		IRecordSet m_Results;
		IWaitHandleSource2 m_Handle;
		readonly int m_KeyCount;
		ManualResetEvent m_CompletedEvent;

		public SearchOperation(SourceIndex owner, IWaitHandleSource2 handle, IRecordSet results, int keyCount)
		{
			m_Owner = owner;
			m_Results = results;
			m_Handle = handle;
			m_KeyCount = keyCount;
			// The handle's wait handle replaces the new event's, so WaitForCompletion waits on the
			// engine's signal.
			m_CompletedEvent = new ManualResetEvent(false) { SafeWaitHandle = m_Handle.WaitHandle };
		}

		/// <summary>
		/// -1 waits without limit. The return value is false if the timeout elapses first.
		/// </summary>
		public bool WaitForCompletion(int timeout = -1)
		{
			return m_CompletedEvent.WaitOne(timeout, false);
		}

		/// <summary>
		/// While the owner's global file table is updating, that operation is reported with phase
		/// sspUpdatingGFT. Otherwise the handle supplies the phase, label, path and counts.
		/// </summary>
		public SearchProgress GetProgress()
		{
			ProgressItem.FileOperationProgress op = m_Owner.CurrentOperation;
			if (op != null)
				return new SearchProgress { Done = op.Progress, Total = op.Total, Label = op.StatusText, Phase = CppEngine.SymbolSearchPhase.sspUpdatingGFT };

			SearchProgress progress = default(SearchProgress);
			m_Handle.Lookup(out progress.Phase, out progress.Label, out progress.Path, out progress.Done, out progress.Total);
			return progress;
		}

		public override void Dispose()
		{
			Marshal.ReleaseComObject(m_Handle);
			Marshal.ReleaseComObject(m_Results);
			m_Handle = null;
		}

		public VersionTriple GetResultSet()
		{
			VersionTriple result;
			m_Handle.Fetch(out result);
			return result;
		}

		public int[] GetIndices(out bool isEmpty)
		{
			int[] result = null;
			isEmpty = false;
			// With no result set, the result is null and isEmpty is false.
			m_Results?.Fetch(m_KeyCount, out result, out isEmpty);
			return result;
		}

		public TuInfo[] GetUnitInfos(int index, out bool isEmpty)
		{
			return ReadTuInfos(m_Results, index, out isEmpty);
		}

		public byte[] GetData(int index)
		{
			IBinaryBuffer buffer = null;
			try
			{
				IRecordSet records = m_Results;
				if (records == null)
					return null;
				buffer = records.GetItem(index);
				if (buffer == null)
					return null;
				// The buffer's Position gives the length. A length of 0 returns null rather than
				// an empty array.
				int length = buffer.Position;
				if (length == 0)
					return null;
				byte[] ret = new byte[length];
				int size = buffer.ReadBytes(ret, length);
				if (size != length)
					Array.Resize(ref ret, size);
				return ret;
			}
			finally
			{
				if (buffer != null)
					Marshal.ReleaseComObject(buffer);
			}
		}

		/// <summary>
		/// Returns the first entry whose Name equals name (ordinal). On no match, or null input,
		/// index stays -1.
		/// </summary>
		public static bool TryFindIndex(SearchMatch2[] matches, string name, out int index)
		{
			index = -1;
			if (matches == null || name == null)
				return false;
			for (int i = 0; i < matches.Length; i++)
			{
				if (matches[i].Name == name)
				{
					index = i;
					return true;
				}
			}
			return false;
		}

		public void Cancel()
		{
			m_Handle.Reset();
		}

		[Serializable]
		public struct SearchProgress
		{
			public CppEngine.SymbolSearchPhase Phase;
			public string Label;
			public string Path;
			public int Done;
			public int Total;

			public override string ToString()
			{
				// Done 1 of Total 3 prints "[33%]" followed by the phase.
				return string.Format("[{0:f0}%] {1}", Done * 100d / Total, Phase);
			}
		}
	}

	[Serializable]
	public struct SearchMatch2
	{
		public FileEntry2 Entry;
		public string Name;

		public override string ToString()
		{
			// Prints the name, then the entry's file and line, as in "Foo: a.c:+12".
			return string.Format("{0}: {1}:+{2}", Name, Entry.FileName, Entry.Line);
		}
	}

	[Serializable]
	public struct TuInfo
	{
		public string Path;
		public int Offset;
		public string Alias;
		public SemanticFlags Kind;
		public LanguageTokenType Linkage;

		public bool IsHeaderFile
		{
			get { return SymbolKindExtensions.HasFlag(Kind, SemanticFlags.Header); }
		}

		/// <summary>
		/// With reference flags the semantic kind must be Source. Without them the reference kind
		/// must be Source.
		/// </summary>
		public bool IsSource
		{
			get
			{
				if (SymbolKindExtensions.HasReferenceFlags(Kind))
					return SymbolKindExtensions.GetSemanticKind(Kind) == SemanticReference.Source;
				return SymbolKindExtensions.GetReferenceKind(Kind) == ErrorKind.Source;
			}
		}

		public FileRef ToFileRef()
		{
			// Offset -2 marks the file as not present. Any other value, including -1, counts as
			// present.
			return new FileRef(Path, Offset != -2, Alias);
		}

		public FileEntry2 ToEntry()
		{
			return new FileEntry2 { FileName = Path, Line = Offset, Kind = Kind };
		}

		public IncludeSpec ToInclude(ParseFlags kind = ParseFlags.Default)
		{
			// HasAlias is true for any non-null Alias, even an empty one. DisplayPath ignores
			// empty aliases.
			return new IncludeSpec { Path = Path, HasAlias = Alias != null, Kind = kind };
		}
	}

	[Serializable]
	public struct FileRef
	{
		public readonly string RawPath;
		public readonly string Alias;
		public readonly bool isPresent;

		public FileRef(string rawPath, bool present, string alias)
		{
			RawPath = rawPath;
			isPresent = present;
			Alias = alias;
		}

		/// <summary>
		/// Not present and without an alias, so SelectLookupPath sends RawPath and clears
		/// UseRawPath.
		/// </summary>
		public FileRef(string rawPath)
			: this(rawPath, false, (string)null)
		{
		}

		public string NormalizedPath
		{
			// Recomputed on each access.
			get { return ScopeName.Normalize(RawPath, ContextInfo.Default); }
		}

		public string DisplayPath
		{
			get
			{
				if (!string.IsNullOrEmpty(Alias))
					return Alias;
				return RawPath;
			}
		}

		public override string ToString()
		{
			return RawPath;
		}
	}

	[Serializable]
	public struct DeclarationInfo
	{
		public string FileName;
		public string Signature;
	}

	/// <summary>
	/// Passed to GetFileDependencies, which needs all three arrays.
	/// </summary>
	[Serializable]
	public struct IndexBlobs
	{
		public byte[] Header;
		public byte[] Body;
		public byte[] Footer;
	}

	/// <summary>
	/// StartIncludeSearch reads Path and Kind, and sets an extra kind bit when HasAlias is true.
	/// </summary>
	[Serializable]
	public struct IncludeSpec
	{
		public string Path;
		public bool HasAlias;
		public ParseFlags Kind;
	}

	internal delegate void FileTableEventHandler(SourceIndex sender, ProgressItem.FileOperationProgress e);
	public delegate void IndexNotifyHandler(object sender, ProgressItem e);

	[Serializable]
	public struct LookupKey
	{
		/// <summary>
		/// SelectLookupPath reads Name and may toggle UseRawPath on a copy of Flags, leaving this
		/// key unchanged.
		/// </summary>
		public FileRef Name;
		public QueryKind Flags;
	}

	[Serializable]
	public struct CachedBlob
	{
		public BlobDescriptor Key;
		public byte[] Data;
	}
}
