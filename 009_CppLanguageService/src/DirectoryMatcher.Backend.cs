using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The operations a project's backend (ProjectJalsaVioBackend) calls to keep the database in step
/// with the project: its sources and flags, open and closed files, header discovery, the engine
/// options and the state it reports back.
/// </summary>
internal partial class DirectoryMatcher
{
	bool _HeaderDiscoveryEnabled;
	string[] _HeaderSearchDirs = new string[0];
	bool _SearchInSourceDirs, _SearchInIncludeSubdirs;
	string[] _PackageRoots = new string[0];
	readonly HashSet<string> _IgnoredHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	readonly HashSet<string> _IgnoredDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	string[] _SmartPointers = new string[0], _Allocators = new string[0], _Deallocators = new string[0];
	string[] _ExtraKeywords = new string[0];
	CodeDatabaseOptions _Options = CodeDatabaseOptions.Default;
	bool _HeaderFileOptimization, _DiagnoseUnitLookup;
	string _IntelliSensePch;
	DocumentHandle _ActiveDocument;
	string _InjectionFile;
	string _InjectionOriginal;
	RemoteAccessStatistics _RemoteStatistics;

	/// <summary>
	/// Sets the sources from a pre-built configuration block (JalsaVioData.CompilerFlagsTable:
	/// a, the argument table; b, the string table; c, one record per file): each record of c names a file (an
	/// offset into the string table) and its flag list (an offset into the argument table: a count
	/// and the string offsets of the flags).
	/// </summary>
	public int SetSources(c1 block)
	{
		var files = new List<SourceFileList.SourceFile>();
		byte[] strings = block.b ?? new byte[0], arguments = block.a ?? new byte[0], data = block.c ?? new byte[0];
		for (int record = 0; record + 8 <= data.Length; record += 8)
		{
			string path = ReadTableString(strings, BitConverter.ToInt32(data, record));
			int argumentOffset = BitConverter.ToInt32(data, record + 4);
			int count = BitConverter.ToInt32(arguments, argumentOffset);
			var flags = new string[count];
			for (int i = 0; i < count; i++)
				flags[i] = ReadTableString(strings, BitConverter.ToInt32(arguments, argumentOffset + 4 + 4 * i));
			files.Add(new SourceFileList.SourceFile { Path = path, Flags = flags });
		}
		return SetSources(new SourceFileList(files.ToArray()));
	}

	static string ReadTableString(byte[] table, int offset)
	{
		int end = offset;
		while (end < table.Length && table[end] != 0)
			end++;
		return Encoding.UTF8.GetString(table, offset, end - offset);
	}

	/// <summary>
	/// The number of files the database knows (sources and parsed units). A pre-packed database
	/// that this engine cannot read knows none, so the backend builds a regular one instead.
	/// </summary>
	public int GetFileCount()
	{
		lock (_Lock)
			return _SourceOrder.Count + _Units.Count;
	}

	/// <summary>Sets the default C and C++ flags; units parsed with other flags are parsed again when next needed.</summary>
	public void SetDefaultFlags(string[] cFlags, string[] cxxFlags)
	{
		lock (_Lock)
		{
			_CFlags = cFlags ?? new string[0];
			_CxxFlags = cxxFlags ?? new string[0];
		}
	}

	/// <summary>Sets the flags of one source; false when the file is not a source of the project.</summary>
	public bool SetSourceFlags(string path, string[] flags)
	{
		lock (_Lock)
		{
			string file = NormalizePath(path);
			if (!_Sources.ContainsKey(file))
				return false;
			_Sources[file] = flags;
			return true;
		}
	}

	/// <summary>Adds a source to the project (null flags for the defaults).</summary>
	public void AddSource(string path, string[] flags)
	{
		lock (_Lock)
		{
			string file = NormalizePath(path);
			if (string.IsNullOrEmpty(file) || file.Contains("://"))
				return;
			if (!_Sources.ContainsKey(file))
				_SourceOrder.Add(file);
			_Sources[file] = flags;
		}
	}

	/// <summary>Removes a source from the project and drops its parsed unit.</summary>
	public void RemoveSource(string path)
	{
		lock (_Lock)
		{
			string file = NormalizePath(path);
			if (_Sources.Remove(file))
				_SourceOrder.RemoveAll(s => string.Equals(s, file, StringComparison.OrdinalIgnoreCase));
			DropUnit(file);
		}
	}

	void DropUnit(string mainFile)
	{
		if (_Units.TryGetValue(mainFile, out var unit))
		{
			_Units.Remove(mainFile);
			unit.Release();
		}
	}

	/// <summary>Drops every parsed unit, so that each is parsed again when next needed.</summary>
	public void Invalidate()
	{
		lock (_Lock)
		{
			foreach (var unit in _Units.Values)
				unit.Release();
			_Units.Clear();
		}
	}

	/// <summary>Drops the parsed units and the translation units files were looked up in.</summary>
	public void ClearCache()
	{
		lock (_Lock)
		{
			Invalidate();
			_Handles.Clear();
		}
	}

	/// <summary>
	/// The remote directories were read again: the units are parsed again when next needed, so
	/// that they see the files as they are now.
	/// </summary>
	public void OnRemoteDirectoriesUpdated()
	{
		Invalidate();
	}

	/// <summary>
	/// A file's editor buffer was closed or saved: its text is read from the file again; unless
	/// keepParsed is set, its unit is dropped too.
	/// </summary>
	public void ClearOpenBuffer(string path, bool keepParsed)
	{
		lock (_Lock)
		{
			string file = NormalizePath(path);
			_Buffers.Remove(file);
			if (!keepParsed)
				DropUnit(file);
		}
	}

	/// <summary>
	/// A file of a translation unit was opened (changed set) or closed: on a change the unit of the
	/// document is parsed again when next needed; on a close the unit of a file parsed on its own
	/// is dropped.
	/// </summary>
	public void ReportTuChange(DocumentHandle document, string path, bool changed)
	{
		lock (_Lock)
		{
			string main = document.IsValid() ? NormalizePath(document.GetFileName(true)) : NormalizePath(path);
			if (changed || document.IsDetached() || !_Sources.ContainsKey(main))
				DropUnit(main);
		}
	}

	/// <summary>A file of a translation unit was renamed: its handle follows it under the new path.</summary>
	public void NotifyTuRenamed(DocumentHandle document, string path)
	{
		lock (_Lock)
		{
			string file = NormalizePath(path);
			string old = document.FilePath == null ? null : NormalizePath(document.FilePath);
			if (old != null)
				_Handles.Remove(old);
			if (document.IsValid())
			{
				string source = document.SourceFile == null || string.Equals(document.SourceFile, old, StringComparison.OrdinalIgnoreCase) ? null : document.SourceFile;
				_Handles[file] = new DocumentHandle(document.Id, file, source, document.Detached);
			}
			if (old != null)
				DropUnit(old);
		}
	}

	/// <summary>The document the user works in now; its unit is parsed first.</summary>
	public void SetActiveDocument(DocumentHandle document)
	{
		lock (_Lock)
			_ActiveDocument = document;
	}

	/// <summary>True when the file of the document is in a parsed unit.</summary>
	public bool IsFileInIndex(DocumentHandle document)
	{
		lock (_Lock)
		{
			if (!document.IsValid())
				return false;
			string main = NormalizePath(document.GetFileName(true));
			string file = NormalizePath(document.FilePath ?? main);
			return _Units.TryGetValue(main, out var unit) && unit.Contains(file);
		}
	}

	/// <summary>The translation unit a file is parsed in (looked up now when it was not yet).</summary>
	public DocumentHandle GetTranslationUnit(string path, DocumentHandle preferred)
	{
		var worker = FindTranslationUnit(path, true, true, false, preferred, true, true);
		worker.TryGetResult(0, out var handle, out _);
		return handle;
	}

	/// <summary>
	/// The directories the #include lines of the document's unit are searched in, in search
	/// order: the -iquote, -I, -isystem and -idirafter arguments it is parsed with.
	/// </summary>
	public string[] GetIncludeDirectories(DocumentHandle document)
	{
		string main = NormalizePath(document.GetFileName(true));
		if (string.IsNullOrEmpty(main))
			return new string[0];
		string[] args;
		lock (_Lock)
			args = ArgumentsFor(main, !IsSourceFile(main));
		var dirs = new List<string>();
		string[] options = { "-iquote", "-I", "-isystem", "-idirafter" };
		for (int i = 0; i < args.Length; i++)
		{
			foreach (var option in options)
			{
				if (!args[i].StartsWith(option, StringComparison.Ordinal))
					continue;
				string dir = args[i].Length > option.Length ? args[i].Substring(option.Length) : (i + 1 < args.Length ? args[++i] : null);
				if (!string.IsNullOrEmpty(dir) && !dirs.Contains(dir))
					dirs.Add(dir.Trim('"'));
				break;
			}
		}
		return dirs.ToArray();
	}

	/// <summary>Where the background indexing stands: the sources not parsed yet and the ones parsed.</summary>
	public DatabaseLogEntry.DatabaseStatus GetDatabaseStatus()
	{
		lock (_Lock)
		{
			int processed = _SourceOrder.Count(s => _Units.ContainsKey(s));
			bool indexing = _IndexingThread != null && _IndexingThread.IsAlive;
			return new DatabaseLogEntry.DatabaseStatus
			{
				NumProcessed = processed,
				NumPending = indexing ? _SourceOrder.Count - processed : 0,
				Activity = indexing ? "Indexing " + _ProjectName : null,
			};
		}
	}

	/// <summary>How often remote files were read and how long it took.</summary>
	public RemoteAccessStatistics GetRemoteStatistics()
	{
		lock (_Lock)
			return _RemoteStatistics;
	}

	/// <summary>
	/// The contents of a file as the engine parses it: its editor buffer when one is open, else the
	/// file. Remote files are read only through their open buffers here.
	/// </summary>
	public byte[] GetFileContents(string path)
	{
		string file = NormalizePath(path);
		lock (_Lock)
		{
			if (_Buffers.TryGetValue(file, out var text))
				return Encoding.UTF8.GetBytes(text);
		}
		if (file.Contains("://"))
			throw new IOException("The code database cannot read the remote file " + path + " (it is not open in an editor)");
		var started = DateTime.Now;
		byte[] data = File.ReadAllBytes(file);
		lock (_Lock)
		{
			_RemoteStatistics.DownloadCount++;
			_RemoteStatistics.DownloadTime += (ulong)(DateTime.Now - started).Ticks;
		}
		return data;
	}

	/// <summary>
	/// Turns header discovery on (with the directories to search, whether to search beside the
	/// sources and below the include directories, and the roots of downloadable packages) or off.
	/// </summary>
	public void SetHeaderDiscovery(bool enable, string[] searchDirs, bool searchInSourceDirs, bool searchInIncludeSubdirs, string[] packageRoots)
	{
		lock (_Lock)
		{
			_HeaderDiscoveryEnabled = enable;
			_HeaderSearchDirs = enable ? (searchDirs ?? new string[0]) : new string[0];
			_SearchInSourceDirs = enable && searchInSourceDirs;
			_SearchInIncludeSubdirs = enable && searchInIncludeSubdirs;
			_PackageRoots = enable ? (packageRoots ?? new string[0]) : new string[0];
		}
	}

	/// <summary>Adds a directory to the ones header discovery searches.</summary>
	public void AddHeaderDiscoveryDirectory(string directory, bool recursive)
	{
		lock (_Lock)
		{
			if (string.IsNullOrEmpty(directory) || _HeaderSearchDirs.Contains(directory, StringComparer.OrdinalIgnoreCase))
				return;
			_HeaderSearchDirs = _HeaderSearchDirs.Concat(new[] { directory }).ToArray();
			_SearchInIncludeSubdirs |= recursive;
		}
	}

	/// <summary>
	/// Sets the headers (headers set) or directories that header discovery leaves out: the entries
	/// replace the list with replace set, else they are added to it.
	/// </summary>
	public void UpdateIgnoredHeaders(bool headers, string[] entries, bool replace)
	{
		lock (_Lock)
		{
			var list = headers ? _IgnoredHeaders : _IgnoredDirs;
			if (replace)
				list.Clear();
			foreach (var entry in entries ?? new string[0])
				if (!string.IsNullOrEmpty(entry))
					list.Add(entry);
		}
	}

	/// <summary>The names of the project's smart pointer types, allocators and deallocators.</summary>
	public void SetSmartPointersAndAllocators(string[] smartPointers, string[] allocators, string[] deallocators)
	{
		lock (_Lock)
		{
			_SmartPointers = smartPointers ?? new string[0];
			_Allocators = allocators ?? new string[0];
			_Deallocators = deallocators ?? new string[0];
		}
	}

	/// <summary>Keywords that code completion suggests besides the language's own.</summary>
	public void SetExtraKeywords(string[] keywords)
	{
		lock (_Lock)
			_ExtraKeywords = keywords ?? new string[0];
	}

	internal string[] ExtraKeywords
	{
		get
		{
			lock (_Lock)
				return _ExtraKeywords;
		}
	}

	/// <summary>Sets the engine options, whether headers are parsed in their sources' units and whether unit lookups are logged.</summary>
	public void SetEngineOptions(CodeDatabaseOptions options, bool headerFileOptimization, bool diagnoseUnitLookup)
	{
		lock (_Lock)
		{
			_Options = options;
			_HeaderFileOptimization = headerFileOptimization;
			_DiagnoseUnitLookup = diagnoseUnitLookup;
		}
	}

	/// <summary>A header every file of the project is parsed with first (an IntelliSense-only precompiled header).</summary>
	public void SetPrecompiledHeader(string pchFile)
	{
		lock (_Lock)
			_IntelliSensePch = pchFile;
	}

	/// <summary>
	/// The flags added to each file's own: the IntelliSense-only header, included first, and,
	/// while header discovery is on, its directories (and the sources' directories when set),
	/// searched after the include directories, less the ones the user left out.
	/// </summary>
	internal IEnumerable<string> ExtraArguments()
	{
		lock (_Lock)
		{
			var args = new List<string>();
			if (!string.IsNullOrEmpty(_IntelliSensePch))
				args.AddRange(new[] { "-include", _IntelliSensePch });
			if (_HeaderDiscoveryEnabled)
			{
				var dirs = new List<string>(_HeaderSearchDirs);
				dirs.AddRange(_PackageRoots);
				if (_SearchInSourceDirs)
					dirs.AddRange(_SourceOrder.Select(Path.GetDirectoryName));
				foreach (var dir in dirs.Where(d => !string.IsNullOrEmpty(d) && !d.Contains("://") && !_IgnoredDirs.Contains(d)).Distinct(StringComparer.OrdinalIgnoreCase))
					args.AddRange(new[] { "-idirafter", dir });
			}
			return args;
		}
	}

	/// <summary>
	/// Inserts the generated prototypes of an Arduino sketch (content) at a byte offset of its
	/// main file, in the text the engine parses; a null file removes the ones inserted before.
	/// </summary>
	public void ApplyArduinoPrototypes(string file, int byteOffset, string content)
	{
		lock (_Lock)
		{
			if (_InjectionFile != null)
			{
				if (_InjectionOriginal != null)
					_Buffers[_InjectionFile] = _InjectionOriginal;
				else
					_Buffers.Remove(_InjectionFile);
				DropUnit(_InjectionFile);
				_InjectionFile = null;
				_InjectionOriginal = null;
			}
			if (file == null || byteOffset < 0 || content == null)
				return;
			string path = NormalizePath(file);
			_Buffers.TryGetValue(path, out var original);
			string text = original ?? File.ReadAllText(path);
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			int offset = Math.Min(byteOffset, bytes.Length);
			string injected = Encoding.UTF8.GetString(bytes, 0, offset) + content + Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset);
			_InjectionFile = path;
			_InjectionOriginal = original;
			_Buffers[path] = injected;
			DropUnit(path);
		}
	}
}
