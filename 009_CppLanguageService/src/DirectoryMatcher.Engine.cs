using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CppEngine;

/// <summary>
/// The engine side of a project's code database: it keeps the project's sources with their
/// flags, parses them with libclang (LibClang), indexes every declaration, definition and
/// reference by the entity's unique id (clang's USR), and answers the language service's queries
/// from that: the translation unit of a file, the parse results of a file, completions at a point,
/// the entity at an offset with its declarations and definitions, and global searches for its
/// references. All libclang work of one database runs under one lock.
/// </summary>
internal partial class DirectoryMatcher
{
	/// <summary>
	/// One occurrence of an entity that a parse found: a declaration (a definition when
	/// Definition is set) or a reference.
	/// </summary>
	internal struct IndexEntry
	{
		/// <summary>The entity's unique id (clang's USR).</summary>
		public string Usr;
		public string Name;
		/// <summary>The name with the enclosing namespaces and classes, e.g. "Geometry::Point::Move".</summary>
		public string QualifiedName;
		/// <summary>The qualified name with the parameter types of a function.</summary>
		public string DisplayName;
		/// <summary>The qualified name of the class or namespace that holds the entity, or null.</summary>
		public string Owner;
		public int CursorKind;
		public SymbolKind Kind;
		public string File;
		public int Offset;
		public bool Declaration;
		public bool Definition;
		public bool FromMacro;
		/// <summary>The text range of a declaration (its whole body for a definition).</summary>
		public int ExtentStart, ExtentEnd;
	}

	/// <summary>
	/// A parsed translation unit with what was indexed from it. Shared by the database's cache and
	/// the parse results (ParsedTranslationUnit) handed out; libclang's unit is disposed when the last one lets go.
	/// </summary>
	internal sealed class ParsedUnit
	{
		public readonly string SourceFile;
		public readonly string[] Arguments;
		public IntPtr Handle;
		public readonly List<IndexEntry> Entries = new List<IndexEntry>();
		/// <summary>Every file the unit is made of (the source and the headers it includes), by its normalized path.</summary>
		public readonly Dictionary<string, DateTime> FileStamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		/// <summary>The unsaved texts the unit was parsed with.</summary>
		public readonly Dictionary<string, string> Buffers;
		public readonly bool Detached;
		int _References = 1;

		public ParsedUnit(string sourceFile, string[] arguments, Dictionary<string, string> buffers, bool detached)
		{
			SourceFile = sourceFile;
			Arguments = arguments;
			Buffers = buffers;
			Detached = detached;
		}

		public bool Contains(string path)
		{
			return FileStamps.ContainsKey(NormalizePath(path));
		}

		public void AddReference()
		{
			Interlocked.Increment(ref _References);
		}

		public void Release()
		{
			if (Interlocked.Decrement(ref _References) == 0)
			{
				IntPtr handle = Handle;
				Handle = IntPtr.Zero;
				if (handle != IntPtr.Zero)
					LibClang.DisposeTranslationUnit(handle);
			}
		}
	}

	readonly CodeDatabase _Owner;
	readonly string _DatabaseDirectory;
	readonly string _ProjectName;
	readonly bool _RouteLog;
	string[] _CFlags, _CxxFlags;
	/// <summary>Guards everything below and every libclang call on this database.</summary>
	readonly object _Lock = new object();
	IntPtr _ClangIndex;
	/// <summary>The project's sources with their own flags (null for the defaults), by normalized path.</summary>
	readonly Dictionary<string, string[]> _Sources = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
	readonly List<string> _SourceOrder = new List<string>();
	/// <summary>Text of open editor buffers that differs from the files, by normalized path.</summary>
	readonly Dictionary<string, string> _Buffers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>The latest parse of each unit, by the normalized path of its main file.</summary>
	readonly Dictionary<string, ParsedUnit> _Units = new Dictionary<string, ParsedUnit>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, DocumentHandle> _Handles = new Dictionary<string, DocumentHandle>(StringComparer.OrdinalIgnoreCase);
	int _NextHandleId;
	Thread _IndexingThread;
	bool _Disposed;

	internal DirectoryMatcher(CodeDatabase owner, string databaseDirectory, string[] cFlags, string[] cxxFlags, string projectName, bool routeLog)
	{
		LibClang.EnsureLoaded();
		_Owner = owner;
		_DatabaseDirectory = databaseDirectory;
		_ProjectName = projectName;
		_RouteLog = routeLog;
		_CFlags = cFlags ?? new string[0];
		_CxxFlags = cxxFlags ?? new string[0];
		_ClangIndex = LibClang.CreateIndex();
		if (_ClangIndex == IntPtr.Zero)
			throw new Exception("libclang could not create an index");
	}

	public override object InitializeLifetimeService()
	{
		// Lives until the language service disposes it.
		return null;
	}

	/// <summary>The files of the project that the database indexes (its sources), as given.</summary>
	internal string[] SourceFiles
	{
		get
		{
			lock (_Lock)
				return _SourceOrder.ToArray();
		}
	}

	/// <summary>The number of translation units parsed and kept.</summary>
	internal int LoadedUnitCount
	{
		get
		{
			lock (_Lock)
				return _Units.Count;
		}
	}

	/// <summary>
	/// The state of the database: 0 when it can be used, 1 once it has been disposed.
	/// </summary>
	public int GetState()
	{
		lock (_Lock)
			return _Disposed || _ClangIndex == IntPtr.Zero ? 1 : 0;
	}

	/// <summary>
	/// Sets the project's sources and their flags (replacing the ones set before); returns how
	/// many there are now. Units parsed with other flags are parsed again when next needed.
	/// </summary>
	public int SetSources(SourceFileList sources)
	{
		lock (_Lock)
		{
			CheckNotDisposed();
			_Sources.Clear();
			_SourceOrder.Clear();
			foreach (var file in sources?.Files ?? new SourceFileList.SourceFile[0])
			{
				if (string.IsNullOrEmpty(file.Path) || file.Path.Contains("://"))
					continue;
				string path = NormalizePath(file.Path);
				if (!_Sources.ContainsKey(path))
					_SourceOrder.Add(path);
				_Sources[path] = file.Flags;
			}
			Log("{0}: {1} source files", _ProjectName, _SourceOrder.Count);
			return _SourceOrder.Count;
		}
	}

	/// <summary>
	/// Starts indexing the project's sources in the background, so that later searches find the
	/// units parsed.
	/// </summary>
	public void StartIndexing()
	{
		lock (_Lock)
		{
			CheckNotDisposed();
			if (_IndexingThread != null && _IndexingThread.IsAlive)
				return;
			_IndexingThread = new Thread(() =>
			{
				try
				{
					EnsureIndexed(null, () => false);
				}
				catch (Exception ex)
				{
					Log("Indexing {0} failed: {1}", _ProjectName, ex.Message);
				}
			})
			{ IsBackground = true, Name = "C++ engine indexing" };
			_IndexingThread.Start();
		}
	}

	/// <summary>
	/// Replaces the text the engine parses a file with by the text of its editor buffer.
	/// </summary>
	public void SetBufferText(string path, string text)
	{
		lock (_Lock)
		{
			if (text == null)
				_Buffers.Remove(NormalizePath(path));
			else
				_Buffers[NormalizePath(path)] = text;
		}
	}

	/// <summary>
	/// Starts finding the translation unit a file is parsed in: a project source is its own unit;
	/// for a header, the unit of the preferred document when it includes the header, else the first
	/// source of the project that includes it, else (when create is set) the header on its own.
	/// With wait set the call returns once the lookup is done.
	/// </summary>
	public LookupWorker FindTranslationUnit(string path, bool searchSources, bool foreground, bool refresh, DocumentHandle preferred, bool wait, bool create)
	{
		var worker = new LookupWorker(w => FindUnit(w, path, searchSources, refresh, preferred, create));
		if (wait)
			worker.TryGetResult(Timeout.Infinite, out _, out _);
		return worker;
	}

	/// <summary>
	/// The handle of the translation unit a file was last looked up in; an invalid handle when it
	/// was not looked up yet.
	/// </summary>
	public DocumentHandle GetLastTranslationUnit(string path)
	{
		lock (_Lock)
		{
			string key = NormalizePath(path);
			return _Handles.TryGetValue(key, out var handle) ? handle : default(DocumentHandle);
		}
	}

	KeyValuePair<DocumentHandle, bool> FindUnit(LookupWorker worker, string path, bool searchSources, bool refresh, DocumentHandle preferred, bool create)
	{
		string file = NormalizePath(path);
		worker.ReportProgress(LookupWorker.LookupStage.Initializing, file, 0, 0);
		lock (_Lock)
		{
			if (!refresh && _Handles.TryGetValue(file, out var known) && known.IsValid())
				return new KeyValuePair<DocumentHandle, bool>(known, known.IsDetached());
		}
		if (IsSourceFile(file))
			return Found(MakeHandle(file, null, false));

		if (preferred.IsValid() && !string.IsNullOrEmpty(preferred.GetFileName(true)))
		{
			var unit = GetUnit(preferred.GetFileName(true), false);
			try
			{
				if (unit.Contains(file))
					return Found(MakeHandle(file, unit.SourceFile, false));
			}
			finally
			{
				unit.Release();
			}
		}
		if (searchSources)
		{
			string includer = null;
			EnsureIndexed(worker, () => worker.IsCancellationRequested, unit =>
			{
				if (includer == null && unit.Contains(file))
					includer = unit.SourceFile;
			});
			if (includer != null)
				return Found(MakeHandle(file, includer, false));
		}
		if (!create)
			return Found(default(DocumentHandle));
		return Found(MakeHandle(file, null, true));
	}

	static KeyValuePair<DocumentHandle, bool> Found(DocumentHandle handle)
	{
		return new KeyValuePair<DocumentHandle, bool>(handle, handle.IsDetached());
	}

	DocumentHandle MakeHandle(string file, string sourceFile, bool detached)
	{
		lock (_Lock)
		{
			if (_Handles.TryGetValue(file, out var existing) && existing.SourceFile == sourceFile && existing.Detached == detached)
				return existing;
			var handle = new DocumentHandle(++_NextHandleId, file, sourceFile, detached);
			_Handles[file] = handle;
			return handle;
		}
	}

	/// <summary>
	/// Parses a file (in the unit of the document when it has one) and returns its parse results,
	/// which stay valid while the caller holds them.
	/// </summary>
	public ParsedTranslationUnit Parse(DocumentHandle document, string path, bool reparse, ParseFlags flags)
	{
		string file = NormalizePath(path ?? document.FilePath);
		string main = document.IsValid() ? NormalizePath(document.GetFileName(true)) : file;
		var unit = GetUnit(main, reparse);
		return new ParsedTranslationUnit(this, unit, file, flags);
	}

	/// <summary>
	/// The code completion suggestions at a 0-based line and column of a file. immediateText, when
	/// set, is the text of the file to complete in instead of its buffer. flags are CompletionFlags values.
	/// </summary>
	public CompletionSuggestions GetCompletions(DocumentHandle document, string path, int line, int column, int flags, string immediateText)
	{
		var options = (CompletionFlags)flags;
		string file = NormalizePath(path);
		string main = document.IsValid() ? NormalizePath(document.GetFileName(true)) : file;
		var unit = GetUnit(main, false);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var buffers = new Dictionary<string, string>(_Buffers, StringComparer.OrdinalIgnoreCase);
				if (immediateText != null)
					buffers[file] = immediateText;
				string text = buffers.TryGetValue(file, out var buffered) ? buffered : File.ReadAllText(file);
				int clangColumn = ByteColumn(text, line, column, out string prefix);

				uint clangOptions = 0;
				if ((options & CompletionFlags.IncludeMacros) != 0)
					clangOptions |= LibClang.CompleteIncludeMacros;
				if ((options & CompletionFlags.IncludeCodePatterns) != 0)
					clangOptions |= LibClang.CompleteIncludeCodePatterns;
				if ((options & CompletionFlags.IncludeBriefComments) != 0)
					clangOptions |= LibClang.CompleteIncludeBriefComments;

				var found = LibClang.CodeComplete(unit.Handle, file, line + 1, clangColumn, buffers, clangOptions);
				var items = new List<CompletionSuggestions.Item>();
				var seen = new HashSet<string>();
				foreach (var completion in found)
				{
					if (string.IsNullOrEmpty(completion.TypedText))
						continue;
					bool keyword = completion.CursorKind == LibClang.CursorNotImplemented && completion.Text == completion.TypedText;
					if (keyword && (options & CompletionFlags.IncludeKeywords) == 0)
						continue;
					if ((options & CompletionFlags.ExactMatch) != 0 && !completion.TypedText.StartsWith(prefix, StringComparison.Ordinal))
						continue;
					// Overloads and repeated declarations give one entry per signature.
					if (!seen.Add(completion.TypedText + "\0" + completion.Text))
						continue;
					items.Add(new CompletionSuggestions.Item
					{
						Name = completion.TypedText,
						Text = completion.Text,
						ResultType = completion.ResultType,
						Comment = completion.BriefComment,
						Kind = KindOf(completion.CursorKind, false, false),
						Priority = completion.Priority,
					});
				}
				items.Sort((a, b) =>
				{
					int byPriority = a.Priority.CompareTo(b.Priority);
					return byPriority != 0 ? byPriority : string.Compare(a.Name, b.Name, StringComparison.Ordinal);
				});
				return new CompletionSuggestions(items.ToArray(), prefix);
			}
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>
	/// The 1-based byte column clang wants for a 0-based character column of a line, and the
	/// identifier that ends there.
	/// </summary>
	static int ByteColumn(string text, int line, int column, out string prefix)
	{
		int start = 0;
		for (int i = 0; i < line; i++)
		{
			int next = text.IndexOf('\n', start);
			if (next < 0)
				throw new ArgumentOutOfRangeException(nameof(line), "The file has fewer than " + (line + 1) + " lines");
			start = next + 1;
		}
		int end = text.IndexOf('\n', start);
		string lineText = end < 0 ? text.Substring(start) : text.Substring(start, end - start);
		column = Math.Min(column, lineText.Length);
		int p = column;
		while (p > 0 && (char.IsLetterOrDigit(lineText[p - 1]) || lineText[p - 1] == '_'))
			p--;
		prefix = lineText.Substring(p, column - p);
		return Encoding.UTF8.GetByteCount(lineText.Substring(0, column)) + 1;
	}

	/// <summary>
	/// The entity at an offset of a parsed file: the declaration a reference or call there refers
	/// to, or the declaration itself. Null when the offset names nothing.
	/// </summary>
	public SymbolLookup[] LookupEntity(DocumentHandle document, string path, int offset, string macroName, int mode, ParsedTranslationUnit engine, int bufferOffset)
	{
		ParsedUnit unit = engine != null ? engine.Unit : null;
		if (unit != null)
			unit.AddReference();
		else
			unit = GetUnit(document.IsValid() ? NormalizePath(document.GetFileName(true)) : NormalizePath(path), false);
		try
		{
			var lookup = LookupAt(unit, NormalizePath(path ?? engine?.FilePath), offset);
			if (lookup == null)
				return null;
			return new[] { lookup.Value };
		}
		finally
		{
			unit.Release();
		}
	}

	internal SymbolLookup? LookupAt(ParsedUnit unit, string file, int offset)
	{
		lock (_Lock)
		{
			CheckNotDisposed();
			var cursor = LibClang.GetCursorAt(unit.Handle, file, offset);
			var target = TargetOf(cursor);
			if (target == null)
				return null;
			var entity = target.Value;
			string usr = LibClang.GetUSR(entity);
			if (string.IsNullOrEmpty(usr))
				return null;
			string declFile = LibClang.GetCursorLocation(entity, out int declOffset, out _, out _);
			return new SymbolLookup
			{
				m_EntityID = usr,
				m_DefinitionKind = LibClang.IsDefinition(entity) ? SymbolSourceKind.Definition : SymbolSourceKind.Declaration,
				File = declFile,
				Offset = declOffset,
				Kind = KindOf(entity),
				m_symbol = QualifiedName(entity, true),
			};
		}
	}

	/// <summary>The declaration a cursor names: itself for a declaration, what it refers to otherwise.</summary>
	static LibClang.CXCursor? TargetOf(LibClang.CXCursor cursor)
	{
		if (LibClang.IsNull(cursor))
			return null;
		if (LibClang.IsDeclaration(cursor.Kind) || cursor.Kind == LibClang.CursorMacroDefinition)
			return cursor;
		var referenced = LibClang.GetReferenced(cursor);
		if (LibClang.IsNull(referenced))
			return null;
		return referenced;
	}

	/// <summary>
	/// The places of an entity by its id: the ones the mode asks for (ExpressionMode values), with
	/// the other overloads of a function when includeOverloads is set.
	/// </summary>
	public SymbolDefinitions FindDefinitions(DocumentHandle document, string path, SymbolLookup symbol, bool reparse, int mode, bool includeOverloads)
	{
		return CollectOccurrences(symbol, includeOverloads, (ExpressionMode)mode);
	}

	internal SymbolDefinitions CollectOccurrences(SymbolLookup symbol, bool includeOverloads, ExpressionMode mode)
	{
		if (string.IsNullOrEmpty(symbol.m_EntityID))
			return null;
		var entries = new List<IndexEntry>();
		EnsureIndexed(null, () => false, unit => entries.AddRange(unit.Entries));

		var ids = new HashSet<string> { symbol.m_EntityID };
		if (includeOverloads)
		{
			string name = entries.Where(e => e.Usr == symbol.m_EntityID && e.Declaration).Select(e => e.QualifiedName).FirstOrDefault();
			if (name != null)
			{
				foreach (var e in entries)
					if (e.Declaration && e.QualifiedName == name && IsFunctionKind(e.CursorKind))
						ids.Add(e.Usr);
			}
		}

		var matching = entries.Where(e => ids.Contains(e.Usr)).ToList();
		IEnumerable<IndexEntry> selected;
		switch (mode)
		{
			case ExpressionMode.Definition:
				selected = matching.Where(e => e.Definition);
				// A declaration is where to go when the project holds no definition.
				if (!selected.Any())
					selected = matching.Where(e => e.Declaration);
				break;
			case ExpressionMode.References:
				selected = matching;
				break;
			default:
				selected = matching.Where(e => e.Declaration);
				break;
		}
		var occurrences = Distinct(selected).Select(e => new Occurrence
		{
			File = e.File,
			Offset = e.Offset,
			Flags = e.FromMacro ? TokenFlags.MacroReference : TokenFlags.None,
			Definition = e.Definition,
		}).ToArray();
		return new SymbolDefinitions(Fnv1aHash.ComputeHash(symbol.m_EntityID), occurrences);
	}

	/// <summary>One entry for each place (a header indexed from several units is found once per unit).</summary>
	static IEnumerable<IndexEntry> Distinct(IEnumerable<IndexEntry> entries)
	{
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var e in entries.OrderBy(e => e.File, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Offset))
		{
			if (seen.Add(e.File + "|" + e.Offset + "|" + e.Usr))
				yield return e;
		}
	}

	/// <summary>
	/// Starts a search of the project for each group: the entity (by its id) and the relation to
	/// follow from it. The search runs in the background; EngineSearch reports its progress and results.
	/// </summary>
	public EngineSearch StartSearch(SearchFlags flags, k4[] groups, OperationTitle operation)
	{
		CheckNotDisposed();
		return new EngineSearch(this, groups ?? new k4[0], flags);
	}

	/// <summary>
	/// The places of each group's relation, in the group order, from all indexed units.
	/// </summary>
	internal SourceEntity[][] Search(k4[] groups, SearchFlags flags, EngineSearch progress)
	{
		var entries = new List<IndexEntry>();
		EnsureIndexed(null, () => progress.IsAborted, unit => entries.AddRange(unit.Entries), progress);
		var definitions = entries.Where(e => e.Definition && IsFunctionKind(e.CursorKind)).ToList();
		var result = new SourceEntity[groups.Length][];
		for (int i = 0; i < groups.Length; i++)
		{
			var key = groups[i].b;
			IEnumerable<IndexEntry> selected = entries.Where(e => e.Usr == key.m_EntityID);
			switch (groups[i].a & ~CodeMapRelationKind.Reverse)
			{
				case CodeMapRelationKind.Definition:
				case CodeMapRelationKind.Definitions:
					selected = selected.Where(e => e.Definition);
					break;
				case CodeMapRelationKind.Declarations:
					selected = selected.Where(e => e.Declaration && !e.Definition);
					break;
				case CodeMapRelationKind.DefinitionReferences:
					selected = selected.Where(e => e.Declaration);
					break;
				case CodeMapRelationKind.References:
					break;
				case CodeMapRelationKind.MacroExpansions:
					selected = selected.Where(e => !e.Declaration);
					break;
				default:
					// Relations the index does not record (calls, overrides, base types) find nothing.
					selected = Enumerable.Empty<IndexEntry>();
					break;
			}
			var found = Distinct(selected).Select(e => new SourceEntity
			{
				FilePath = e.File,
				Offset = e.Offset,
				Entity = new LocationKey(e.Usr, false, null) { IsDefinition = e.Definition, FilePath = e.File },
				Kind = e.Kind,
				ReferenceType = (e.FromMacro ? TokenFlags.MacroReference : TokenFlags.None) | (e.Definition ? TokenFlags.Definition : e.Declaration ? (TokenFlags)ModifierKind.Declaration : TokenFlags.None),
				InCallable = !e.Declaration && definitions.Any(d => PathsEqual(d.File, e.File) && d.ExtentStart <= e.Offset && e.Offset < d.ExtentEnd),
			});
			if ((flags & SearchFlags.StopAtFirstMatch) != 0)
				found = found.Take(1);
			result[i] = found.ToArray();
		}
		return result;
	}

	#region Parsing and indexing
	internal static string NormalizePath(string path)
	{
		if (string.IsNullOrEmpty(path) || path.Contains("://"))
			return path;
		try
		{
			return Path.GetFullPath(path);
		}
		catch (Exception)
		{
			return path;
		}
	}

	static bool IsCFile(string path)
	{
		return string.Equals(Path.GetExtension(path), ".c", StringComparison.OrdinalIgnoreCase);
	}

	static readonly string[] SourceExtensions = { ".c", ".cc", ".cpp", ".cxx", ".c++", ".cp", ".ino", ".m", ".mm" };

	bool IsSourceFile(string path)
	{
		lock (_Lock)
		{
			if (_Sources.ContainsKey(path))
				return true;
		}
		return SourceExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>The arguments a file is parsed with: its own flags, or the project's C or C++ defaults.</summary>
	string[] ArgumentsFor(string file, bool detachedHeader)
	{
		string[] flags;
		lock (_Lock)
		{
			if (!_Sources.TryGetValue(file, out flags) || flags == null)
				flags = IsCFile(file) ? _CFlags : _CxxFlags;
		}
		var args = new List<string>(flags.Where(f => !string.IsNullOrEmpty(f)));
		args.AddRange(ExtraArguments());
		// A header parsed on its own is read as the language of the project's sources.
		if (detachedHeader)
		{
			args.Insert(0, "-x");
			args.Insert(1, "c++");
		}
		return args.ToArray();
	}

	/// <summary>
	/// The latest parse of a unit, parsed again when one of its files or buffers changed (or
	/// always with reparse set). The caller releases it.
	/// </summary>
	internal ParsedUnit GetUnit(string mainFile, bool reparse)
	{
		lock (_Lock)
		{
			CheckNotDisposed();
			bool detached = !IsSourceFile(mainFile);
			string[] args = ArgumentsFor(mainFile, detached);
			if (_Units.TryGetValue(mainFile, out var cached) && !reparse && IsCurrent(cached, args))
			{
				cached.AddReference();
				return cached;
			}
			var unit = ParseUnit(mainFile, args, detached);
			if (cached != null)
				cached.Release();
			_Units[mainFile] = unit;
			unit.AddReference();
			return unit;
		}
	}

	/// <summary>True when the unit was parsed with the flags its main file has now and none of its files or buffers changed since.</summary>
	internal bool IsUnitCurrent(ParsedUnit unit)
	{
		lock (_Lock)
		{
			if (_Disposed)
				return false;
			return IsCurrent(unit, ArgumentsFor(unit.SourceFile, unit.Detached));
		}
	}

	bool IsCurrent(ParsedUnit unit, string[] args)
	{
		if (!unit.Arguments.SequenceEqual(args))
			return false;
		foreach (var file in unit.FileStamps)
		{
			if (File.Exists(file.Key) ? File.GetLastWriteTimeUtc(file.Key) != file.Value : file.Value != DateTime.MinValue)
				return false;
			_Buffers.TryGetValue(file.Key, out var now);
			unit.Buffers.TryGetValue(file.Key, out var then);
			if (now != then)
				return false;
		}
		return true;
	}

	ParsedUnit ParseUnit(string mainFile, string[] args, bool detached)
	{
		var buffers = new Dictionary<string, string>(_Buffers, StringComparer.OrdinalIgnoreCase);
		var started = DateTime.Now;
		var unit = new ParsedUnit(mainFile, args, buffers, detached);
		unit.Handle = LibClang.Parse(_ClangIndex, mainFile, args, buffers,
			LibClang.TUDetailedPreprocessingRecord | LibClang.TUKeepGoing | LibClang.TUCacheCompletionResults);
		foreach (var file in LibClang.GetIncludedFiles(unit.Handle))
		{
			string path = NormalizePath(file);
			if (!unit.FileStamps.ContainsKey(path))
				unit.FileStamps[path] = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
		}
		IndexUnit(unit);
		Log("Parsed {0} ({1} entities, {2:F0} ms)", mainFile, unit.Entries.Count, (DateTime.Now - started).TotalMilliseconds);
		return unit;
	}

	/// <summary>
	/// Walks the unit's cursors and records each declaration and each reference to a declaration
	/// in the files of the project (system headers are skipped).
	/// </summary>
	void IndexUnit(ParsedUnit unit)
	{
		var names = new Dictionary<string, string[]>();
		var seen = new HashSet<string>();
		LibClang.CursorVisitor visitor = null;
		visitor = (cursor, parent, data) =>
		{
			string file = LibClang.GetCursorLocation(cursor, out int offset, out _, out _);
			if (file == null || !unit.FileStamps.ContainsKey(NormalizePath(file)) || IsSystemFile(file))
				return LibClang.ChildVisitResult.Continue;
			int kind = cursor.Kind;
			bool declaration = LibClang.IsDeclaration(kind) || kind == LibClang.CursorMacroDefinition;
			LibClang.CXCursor? entity = null;
			if (declaration)
				entity = cursor;
			else if (IsReferenceKind(kind))
			{
				var referenced = LibClang.GetReferenced(cursor);
				if (!LibClang.IsNull(referenced))
					entity = referenced;
			}
			if (entity != null)
			{
				var target = entity.Value;
				string usr = LibClang.GetUSR(target);
				if (!string.IsNullOrEmpty(usr) && seen.Add(usr + "|" + NormalizePath(file) + "|" + offset + "|" + declaration))
				{
					if (!names.TryGetValue(usr, out var naming))
						names[usr] = naming = new[] { LibClang.GetSpelling(target), QualifiedName(target, false), QualifiedName(target, true), OwnerName(target) };
					// Access specifiers ("public:") and other unnamed declarations name no entity.
					if (string.IsNullOrEmpty(naming[0]))
						return LibClang.ChildVisitResult.Recurse;
					var entry = new IndexEntry
					{
						Usr = usr,
						Name = naming[0],
						QualifiedName = naming[1],
						DisplayName = naming[2],
						Owner = naming[3],
						CursorKind = target.Kind,
						Kind = KindOf(target),
						File = NormalizePath(file),
						Offset = offset,
						Declaration = declaration,
						Definition = declaration && LibClang.IsDefinition(cursor),
						FromMacro = kind == LibClang.CursorMacroExpansion,
					};
					if (declaration)
					{
						LibClang.GetCursorExtent(cursor, out entry.ExtentStart, out entry.ExtentEnd);
					}
					unit.Entries.Add(entry);
				}
			}
			// Nothing inside a macro definition or an expansion is an entity of its own.
			return kind == LibClang.CursorMacroDefinition || kind == LibClang.CursorMacroExpansion ? LibClang.ChildVisitResult.Continue : LibClang.ChildVisitResult.Recurse;
		};
		LibClang.VisitChildren(LibClang.GetTranslationUnitCursor(unit.Handle), visitor);
	}

	static bool IsSystemFile(string file)
	{
		return file.StartsWith("/usr/include/", StringComparison.Ordinal) || file.StartsWith("/usr/lib/", StringComparison.Ordinal) || file.StartsWith("/usr/local/include/", StringComparison.Ordinal);
	}

	static bool IsReferenceKind(int kind)
	{
		switch (kind)
		{
			case LibClang.CursorTypeRef:
			case LibClang.CursorTemplateRef:
			case LibClang.CursorNamespaceRef:
			case LibClang.CursorMemberRef:
			case LibClang.CursorVariableRef:
			case LibClang.CursorOverloadedDeclRef:
			case LibClang.CursorDeclRefExpr:
			case LibClang.CursorMemberRefExpr:
			case LibClang.CursorMacroExpansion:
				return true;
			default:
				return false;
		}
	}

	internal static bool IsFunctionKind(int kind)
	{
		return kind == LibClang.CursorFunctionDecl || kind == LibClang.CursorCXXMethod || kind == LibClang.CursorConstructor
			|| kind == LibClang.CursorDestructor || kind == LibClang.CursorConversionFunction || kind == LibClang.CursorFunctionTemplate;
	}

	internal static bool IsScopeKind(int kind)
	{
		return kind == LibClang.CursorNamespace || kind == LibClang.CursorClassDecl || kind == LibClang.CursorStructDecl
			|| kind == LibClang.CursorUnionDecl || kind == LibClang.CursorClassTemplate || kind == LibClang.CursorEnumDecl;
	}

	/// <summary>
	/// The name of a declaration with the namespaces and classes around it; with parameters set,
	/// a function's name carries its parameter types.
	/// </summary>
	static string QualifiedName(LibClang.CXCursor cursor, bool parameters)
	{
		string own = parameters ? LibClang.GetDisplayName(cursor) : LibClang.GetSpelling(cursor);
		string owner = OwnerName(cursor);
		return owner == null ? own : owner + "::" + own;
	}

	static string OwnerName(LibClang.CXCursor cursor)
	{
		var parts = new List<string>();
		var parent = LibClang.GetSemanticParent(cursor);
		while (!LibClang.IsNull(parent) && IsScopeKind(parent.Kind))
		{
			string name = LibClang.GetSpelling(parent);
			parts.Insert(0, string.IsNullOrEmpty(name) ? "(anonymous)" : name);
			parent = LibClang.GetSemanticParent(parent);
		}
		return parts.Count == 0 ? null : string.Join("::", parts);
	}

	static SymbolKind KindOf(LibClang.CXCursor cursor)
	{
		bool method = cursor.Kind == LibClang.CursorCXXMethod;
		return KindOf(cursor.Kind, method && LibClang.IsVirtualMethod(cursor), method && LibClang.IsStaticMethod(cursor));
	}

	static readonly Dictionary<string, SymbolKind?> KindsByName = new Dictionary<string, SymbolKind?>();

	/// <summary>
	/// The symbol kind the language service uses for a clang cursor kind, found by its name
	/// ("Class", "Method"...) among the SymbolKind values; default when SymbolKind has no such
	/// member.
	/// </summary>
	internal static SymbolKind KindOf(int cursorKind, bool isVirtual, bool isStatic)
	{
		string name;
		switch (cursorKind)
		{
			case LibClang.CursorStructDecl: name = "Struct"; break;
			case LibClang.CursorUnionDecl: name = "Union"; break;
			case LibClang.CursorClassDecl: name = "Class"; break;
			case LibClang.CursorEnumDecl: name = "Enum"; break;
			case LibClang.CursorFieldDecl: name = "Field"; break;
			case LibClang.CursorEnumConstantDecl: name = "EnumValue"; break;
			case LibClang.CursorFunctionDecl: name = "Function"; break;
			case LibClang.CursorVarDecl: name = "Variable"; break;
			case LibClang.CursorParmDecl: name = "Parameter"; break;
			case LibClang.CursorTypedefDecl: name = "Typedef"; break;
			case LibClang.CursorTypeAliasDecl: name = "TypeAlias"; break;
			case LibClang.CursorCXXMethod: name = isVirtual ? "VirtualMethod" : isStatic ? "StaticMethod" : "Method"; break;
			case LibClang.CursorConversionFunction: name = "Operator"; break;
			case LibClang.CursorNamespace: name = "Namespace"; break;
			case LibClang.CursorConstructor: name = "Constructor"; break;
			case LibClang.CursorDestructor: name = "Destructor"; break;
			case LibClang.CursorTemplateTypeParameter: name = "TemplateTypeParameter"; break;
			case LibClang.CursorNonTypeTemplateParameter: name = "TemplateParameter"; break;
			case LibClang.CursorFunctionTemplate: name = "FunctionTemplate"; break;
			case LibClang.CursorClassTemplate: name = "ClassTemplate"; break;
			case LibClang.CursorMacroDefinition: name = "Macro"; break;
			default: return default(SymbolKind);
		}
		lock (KindsByName)
		{
			if (!KindsByName.TryGetValue(name, out var kind))
			{
				kind = Enum.IsDefined(typeof(SymbolKind), name) ? (SymbolKind?)Enum.Parse(typeof(SymbolKind), name) : null;
				KindsByName[name] = kind;
			}
			return kind ?? default(SymbolKind);
		}
	}

	/// <summary>
	/// Parses every source of the project whose last parse is out of date, reporting progress to
	/// the worker or search; calls visit for each unit (the sources, then the other units parsed).
	/// </summary>
	void EnsureIndexed(LookupWorker worker, Func<bool> cancelled, Action<ParsedUnit> visit = null, EngineSearch search = null)
	{
		string[] sources = SourceFiles;
		var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < sources.Length; i++)
		{
			if (cancelled())
				throw new OperationCanceledException("The search was cancelled");
			worker?.ReportProgress(LookupWorker.LookupStage.Progress, sources[i], i, sources.Length);
			search?.Report(SymbolSearchPhase.sspBuildingFiles, sources[i], i, sources.Length);
			ParsedUnit unit;
			try
			{
				unit = GetUnit(sources[i], false);
			}
			catch (Exception ex)
			{
				Log("Cannot parse {0}: {1}", sources[i], ex.Message);
				continue;
			}
			try
			{
				visited.Add(sources[i]);
				visit?.Invoke(unit);
			}
			finally
			{
				unit.Release();
			}
		}
		if (visit == null)
			return;
		// Headers parsed on their own and files outside the project's list that were opened count too.
		List<ParsedUnit> others;
		lock (_Lock)
		{
			others = _Units.Where(u => !visited.Contains(u.Key)).Select(u => u.Value).ToList();
			foreach (var unit in others)
				unit.AddReference();
		}
		foreach (var unit in others)
		{
			try
			{
				visit(unit);
			}
			finally
			{
				unit.Release();
			}
		}
	}
	#endregion

	void Log(string format, params object[] args)
	{
		if (_RouteLog)
			_Owner?.WriteLog(new DatabaseLogEntry(DateTime.Now, string.Format(format, args)));
	}

	void CheckNotDisposed()
	{
		if (_Disposed)
			throw new ObjectDisposedException("DirectoryMatcher", "The code database of " + _ProjectName + " has been closed");
	}

	public void Dispose()
	{
		lock (_Lock)
		{
			if (_Disposed)
				return;
			_Disposed = true;
			foreach (var unit in _Units.Values)
				unit.Release();
			_Units.Clear();
			if (_ClangIndex != IntPtr.Zero)
			{
				// Units still held by parse results keep working: libclang disposes an index
				// only after its units.
				LibClang.DisposeIndex(_ClangIndex);
				_ClangIndex = IntPtr.Zero;
			}
		}
		_Owner?.Forget(this);
	}

	/// <summary>
	/// The places of one entity that a lookup found: its hash and its occurrences.
	/// </summary>
	[Serializable]
	public class SymbolDefinitions
	{
		public readonly uint Hash;
		public readonly Occurrence[] Occurrences;

		public SymbolDefinitions(uint hash, Occurrence[] occurrences)
		{
			Hash = hash;
			Occurrences = occurrences ?? new Occurrence[0];
		}
	}

	/// <summary>
	/// A global search running in the engine: it parses what is out of date, then collects the
	/// places of each group. The language service polls it (WaitForCompletion), reads its progress (GetProgress) and, once
	/// done, each group's places (GetResults).
	/// </summary>
	public class EngineSearch : MarshalByRefObject, IDisposable
	{
		/// <summary>How far a search got.</summary>
		[Serializable]
		public struct SearchProgress
		{
			/// <summary>The number of files to go through.</summary>
			public int a;
			public SymbolSearchPhase b;
			/// <summary>The file being worked on.</summary>
			public string c;
			/// <summary>The number of files done.</summary>
			public int d;
			/// <summary>What is being done, in words; null for the phase's own text.</summary>
			public string e;

			public SymbolSearchPhase Phase => b;
			public int total => a;
			public int current => d;
		}

		readonly ManualResetEvent _Done = new ManualResetEvent(false);
		readonly object _SyncRoot = new object();
		SearchProgress _Progress;
		SourceEntity[][] _Results;
		byte[] _Records;
		Exception _Error;
		volatile bool _Aborted;

		internal EngineSearch(DirectoryMatcher database, k4[] groups, SearchFlags flags)
		{
			Start("C++ engine search", () =>
			{
				var results = database.Search(groups, flags, this);
				lock (_SyncRoot)
					_Results = results;
			});
		}

		/// <summary>Starts a search of the relations among the given entities (see DirectoryMatcher.StartRelationSearch).</summary>
		internal EngineSearch(DirectoryMatcher database, NodeDescriptor[] nodes, SearchFlags flags)
		{
			Start("C++ engine relation search", () =>
			{
				var records = database.Relations(nodes, flags, this);
				lock (_SyncRoot)
				{
					_Records = records;
					_Results = new SourceEntity[0][];
				}
			});
		}

		/// <summary>Runs the search on a background thread; its error is kept, and the search is done either way.</summary>
		void Start(string threadName, Action search)
		{
			_Progress.b = SymbolSearchPhase.sspCreatingFileList;
			var thread = new Thread(() =>
			{
				try
				{
					search();
				}
				catch (Exception ex)
				{
					lock (_SyncRoot)
						_Error = ex;
				}
				finally
				{
					lock (_SyncRoot)
						_Progress.b = SymbolSearchPhase.sspDone;
					_Done.Set();
				}
			})
			{ IsBackground = true, Name = threadName };
			thread.Start();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		internal bool IsAborted => _Aborted;

		internal void Report(SymbolSearchPhase phase, string file, int done, int total)
		{
			lock (_SyncRoot)
				_Progress = new SearchProgress { a = total, b = phase, c = file, d = done };
		}

		/// <summary>Waits up to timeoutMs for the search; true once it is done.</summary>
		public bool WaitForCompletion(int timeoutMs)
		{
			return _Done.WaitOne(Math.Max(0, timeoutMs));
		}

		public SearchProgress GetProgress()
		{
			lock (_SyncRoot)
				return _Progress;
		}

		/// <summary>
		/// The places found for group i; complete is set when the search went through the whole
		/// project. A failed search throws its error.
		/// </summary>
		public SourceEntity[] GetResults(int i, out bool complete)
		{
			lock (_SyncRoot)
			{
				if (_Error != null && !(_Error is OperationCanceledException))
					throw new Exception("The search failed: " + _Error.Message, _Error);
				complete = _Results != null;
				return _Results != null && i >= 0 && i < _Results.Length ? _Results[i] : null;
			}
		}

		/// <summary>
		/// The relation records a relation search found (12 bytes each: the RelationKind, the
		/// index of the target entity, the index of the source entity); null for other searches.
		/// </summary>
		public byte[] GetRelationRecords(int i)
		{
			lock (_SyncRoot)
				return i == 0 ? _Records : null;
		}

		/// <summary>Stops the search.</summary>
		public void Abort()
		{
			_Aborted = true;
		}

		public void Dispose()
		{
			_Aborted = true;
			System.Runtime.Remoting.RemotingServices.Disconnect(this);
		}
	}
}
