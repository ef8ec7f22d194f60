/*
 * Reads a prebuilt index that maps symbol names to the libraries (containers) providing them, and
 * merges new entries into it through an external tool. The file starts with a signature and a
 * fixed header. The header gives the offsets of a serialized library list, a table of bucket end
 * offsets and the bucket data. Symbols are hashed into buckets that are read lazily and searched
 * linearly, with results cached per name. CachedSymbolFile opens the cache on demand and keeps it
 * closed during an update. Its update scope writes a text list of libraries and symbols to a temp
 * file, which MergeIntoCache passes to the tool.
 */
using MeldeTia.Tools;
using GalleRio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

class SymbolCache : IDisposable
{
	const string Signature = "XXSYMBOLCACHE";
	const int FormatVersion = 1;
	/// <summary>
	/// Read right after the signature and one extra byte. Offsets count from the start of the file,
	/// except bucket ranges, which are relative to BucketDataOffset.
	/// </summary>
	struct CacheHeader
	{
		public const int HeaderSize = 48;
		public int Version, LibraryListSize, BucketBits, ExtraOffset;
		public int LibraryListOffset, ExtraSize, BucketDescriptorsOffset, BucketCount;
		public long BucketDataOffset, ReservedSize;
	}
	FileStream _Data;
	readonly CacheHeader _Descriptor;
	readonly CacheBucket[] _Buckets;
	/// <summary>
	/// Per-name results, including null for names not found, so each name's bucket scan runs once.
	/// </summary>
	Dictionary<string, SymbolContainerEntry[]> _CachedEntries = new Dictionary<string, SymbolContainerEntry[]>();
	public readonly SymbolContainerEntry[] Containers;

	/// <summary>
	/// Serializes the library list to a .lst file beside resultingPath and runs the executable at
	/// LinuxProfiler2.QuickSymbolsPath with --mergesyms and the three paths. It throws on a
	/// non-zero exit code, and the list file is deleted in every case.
	/// </summary>
	public static void MergeIntoCache(string forexe, SymbolContainerEntry[] libs, string resultingPath)
	{
		string tempListFile = Path.ChangeExtension(resultingPath, ".lst");
		try
		{
			File.WriteAllBytes(tempListFile, ObjectSerializer.Serialize(libs, ObjectSerializer.SerializerOptions.None));
			Process qs = new Process();
			qs.StartInfo = new ProcessStartInfo
			{
				FileName = LinuxProfiler2.QuickSymbolsPath,
				Arguments = "--mergesyms \"" + forexe + "\" \"" + tempListFile + "\" \"" + resultingPath + "\"",
				UseShellExecute = false,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
			};
			qs.Start();
			qs.OutputDataReceived += LogQuickSymbolResults;
			qs.ErrorDataReceived += LogQuickSymbolResults;
			qs.BeginErrorReadLine();
			qs.BeginOutputReadLine();
			// Blocks until the tool exits; its output and error lines are forwarded one by one to
			// the exception logger.
			qs.WaitForExit();
			if (qs.ExitCode != 0)
				throw new Exception("Failed to merge symbol cache file");
		}
		finally
		{
			FileHelper.DeleteFileIfExists(tempListFile);
		}
	}

	private static void LogQuickSymbolResults(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
			Logger.ExceptionLogger.Log(e.Data);
	}

	/// <summary>
	/// Returns null when the file is missing or fails to load. On failure, the exception is first
	/// passed to MaybeRethrow.
	/// </summary>
	public static SymbolCache TryOpen(string path)
	{
		try
		{
			if (!File.Exists(path))
				return null;
			return new SymbolCache(path);
		}
		catch (Exception ex)
		{
			Logger.ExceptionLogger.MaybeRethrow(ex, "failed to load " + path);
			return null;
		}
	}

	public SymbolCache(string path)
	{
		_Data = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		// The signature, one byte after it, then the 48-byte header: 13 + 1 + 48 = 62 bytes.
		byte[] data = new byte[Signature.Length + 1 + CacheHeader.HeaderSize];
		if (_Data.Read(data, 0, data.Length) != data.Length)
			throw new Exception("Failed to read " + path);
		if (!data.Take(Signature.Length).SequenceEqual(Encoding.ASCII.GetBytes(Signature)))
			throw new Exception("Mismatching signature for " + path);
		CacheHeader desc = RawBlockReader.Deserialize<CacheHeader>(data, Signature.Length + 1, ObjectSerializer.SerializerOptions.None);
		// Only format version 1 is accepted.
		if (desc.Version != FormatVersion)
			throw new Exception(string.Format("Mismatching format version for {0}: {1}", path, desc.Version));

		// The library list is read with LibraryListSize bytes from LibraryListOffset.
		data = new byte[desc.LibraryListSize];
		_Data.Seek(desc.LibraryListOffset, SeekOrigin.Begin);
		if (_Data.Read(data, 0, data.Length) != data.Length)
			throw new Exception("Failed to read library list from " + path);

		// Containers is indexed by the numbers stored in the bucket records.
		Containers = RawBlockReader.Deserialize<LibraryList>(data, 0, ObjectSerializer.SerializerOptions.None).Containers;

		_Descriptor = desc;
		_Buckets = new CacheBucket[desc.BucketCount];
		// Each bucket descriptor is an 8-byte end offset. Bucket i runs from the previous bucket's
		// end (0 for bucket 0) up to its own end.
		data = new byte[_Buckets.Length * 8];
		
		_Data.Seek(desc.BucketDescriptorsOffset, SeekOrigin.Begin);
		if (_Data.Read(data, 0, data.Length) != data.Length)
			throw new Exception("Failed to read bucket descriptors from " + path);
		
		for (int i = 0; i < _Buckets.Length; i++)
			_Buckets[i].EndOffset = BitConverter.ToUInt64(data, i * 8);
	}

	public void Dispose()
	{
		_Data.Dispose();
	}

	public SymbolContainerEntry[] FindContainers(string symbolName)
	{
		if (symbolName == null)
			return null;

		SymbolContainerEntry[] result;
		if (_CachedEntries.TryGetValue(symbolName, out result))
			return result;

		// The low BucketBits bits of the hash pick the bucket; with BucketBits = 8 the mask is
		// 255.
		uint bucketId = (AnnotationTable.ComputeHash(symbolName) & ((1u << _Descriptor.BucketBits) - 1));
		// Bucket bytes are read from disk on first use and kept in the bucket entry for later
		// lookups.
		if (_Buckets[bucketId].Data == null)
		{
			ulong start = 0;
			if (bucketId > 0)
				start = _Buckets[bucketId - 1].EndOffset;
			int len = (int)(_Buckets[bucketId].EndOffset - start);
			byte[] buffer1 = new byte[len];
			_Data.Seek((long)start + _Descriptor.BucketDataOffset, SeekOrigin.Begin);
			if (_Data.Read(buffer1, 0, buffer1.Length) != buffer1.Length)
				throw new Exception("Failed to read bucket #" + bucketId);
			_Buckets[bucketId].Data = buffer1;
		}
		int pos = 0;
		byte[] buffer = _Buckets[bucketId].Data;
		SymbolContainerEntry[] res = null;
		// Each record is a 4-byte name length, the UTF-8 name, a 4-byte count and that many 4-byte
		// container indices.
		while (pos < buffer.Length)
		{
			int nameLength = BitConverter.ToInt32(buffer, pos);
			pos += 4;
			bool expectedName = false;
			// The name is decoded only when its stored length equals the searched name's length.
			if (nameLength == symbolName.Length)
			{
				string name = Encoding.UTF8.GetString(buffer, pos, nameLength);
				expectedName = (name == symbolName);
			}
			pos += nameLength;

			int len = BitConverter.ToInt32(buffer, pos);
			pos += 4;
			if (expectedName)
			{
				res = new SymbolContainerEntry[len];
				for (int i = 0; i < len; i++)
				{
					int val = BitConverter.ToInt32(buffer, pos);
					pos += 4;
					res[i] = Containers.TryGet(val);
				}
			}
			else
				pos += len * 4;
		}
		_CachedEntries[symbolName] = res;
		return res;
	}

	public class SymbolContainerEntry
	{
		public string Path;
		public long Size;
		public int Timestamp;
		public string RedirectPath;
		public string Description;

		public SymbolContainerEntry()
		{
		}

		public SymbolContainerEntry(SymbolContainerInfo info)
		{
			Path = info.Path;
			Timestamp = info.Timestamp;
			Size = info.Size;
		}

		public override string ToString()
		{
			return Path;
		}

		/// <summary>
		/// A non-empty RedirectPath takes precedence over Path.
		/// </summary>
		public string ResolvedPath
		{
			get
			{
				if (!string.IsNullOrEmpty(RedirectPath))
					return RedirectPath;
				return Path;
			}
		}

		/// <summary>
		/// RedirectPath and Description are not carried over into the info.
		/// </summary>
		public SymbolContainerInfo ToContainerInfo()
		{
			return new SymbolContainerInfo { Path = Path, Timestamp = Timestamp, Size = Size };
		}
	}

	public class CachedSymbolFile : ISymbolCacheFile
	{
		string _Path;
		SymbolCache _OpenedFile;
		/// <summary>
		/// Set to false when an update starts, so the next lookup reopens the file once.
		/// </summary>
		bool _StreamIsUpToDate;
		bool _IsBeingUpdated;

		public CachedSymbolFile(string path)
		{
			_Path = path;
		}

		/// <summary>
		/// Only one update may run at a time. The open cache is closed and stays closed, and
		/// lookups return null until the scope is disposed.
		/// </summary>
		public ISymbolCacheUpdateScope BeginUpdating()
		{
			if (_IsBeingUpdated)
				throw new Exception(_Path + " is already being updated");
			_IsBeingUpdated = true;
			if (_OpenedFile != null)
			{
				_OpenedFile?.Dispose();
				_OpenedFile = null;
			}
			_StreamIsUpToDate = false;
			return new CacheUpdateScope(this);
		}

		/// <summary>
		/// Nothing is opened while an update runs. Otherwise the file is reopened once after each
		/// update, and a missing file leaves _OpenedFile null.
		/// </summary>
		private void EnsureStreamIsUpToDate()
		{
			if (_IsBeingUpdated)
				return;
			if (!_StreamIsUpToDate)
			{
				_OpenedFile?.Dispose();
				_OpenedFile = SymbolCache.TryOpen(_Path);
				_StreamIsUpToDate = true;
			}
		}

		public SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbolName)
		{
			EnsureStreamIsUpToDate();
			var file = _OpenedFile;
			if (file == null)
				return null;

			var cacheEntries = file.FindContainers(symbolName);
			if (cacheEntries == null)
				return null;
			// Converts the cache entries to SymbolContainerInfo values carrying path, timestamp
			// and size.
			return cacheEntries.ArraySelect(e => e.ToContainerInfo());
		}

		public SymbolContainerInfo[] ContainedSymbols
		{
			get
			{
				EnsureStreamIsUpToDate();
				var file = _OpenedFile;
				if (file == null)
					return null;

				var libs = file.Containers;
				if (libs == null)
					return null;
				return libs.ArraySelect(e => e.ToContainerInfo());
			}
		}

		public void Dispose()
		{
			_OpenedFile?.Dispose();
			_OpenedFile = null;
		}

		class CacheUpdateScope : ISymbolCacheUpdateScope
		{
			CachedSymbolFile _Updater;
			HostHelpers.TempFileHandle _TempFile;
			StreamWriter _Writer;
			List<SymbolContainerInfo> _Libs;
			/// <summary>
			/// Entries go to a fresh temp file, and the library list stays in memory until
			/// Complete.
			/// </summary>
			public CacheUpdateScope(CachedSymbolFile updater)
			{
				_Updater = updater;
				_TempFile = HostHelpers.CreateTempFile();
				_Writer = new StreamWriter(_TempFile.FilePath);
				_Libs = new List<SymbolContainerInfo>();
			}

			/// <summary>
			/// Writes the library's index on its own line, then each symbol on a line prefixed with
			/// a tab.
			/// </summary>
			public void AddSymbolEntry(SymbolContainerInfo library, string[] symbols)
			{
				if (_Writer == null)
					throw new InvalidOperationException("The cache file updater has been already completed");
				_Writer.WriteLine(_Libs.Count.ToString());
				_Libs.Add(library);

				foreach (var v in symbols.EnsureNotNull())
					_Writer.WriteLine("\t" + v);
			}

			/// <summary>
			/// Closes the list file before the merge runs; later AddSymbolEntry calls throw.
			/// </summary>
			public void Complete()
			{
				_Writer?.Dispose();
				_Writer = null;

				SymbolCache.MergeIntoCache(_Updater._Path, _Libs.ArraySelect(l => new SymbolContainerEntry(l)), _TempFile.FilePath);

			}

			/// <summary>
			/// Clears the busy flag even if Complete was never called, so a new update can begin.
			/// </summary>
			public void Dispose()
			{
				_Writer?.Dispose();
				_TempFile?.Dispose();
				_Updater._IsBeingUpdated = false;
			}
		}
	}

	struct LibraryList
	{
		public SymbolContainerEntry[] Containers;
	}
	struct CacheBucket
	{
		public ulong EndOffset;
		public byte[] Data;
	}
}
