using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio;

/// <summary>
/// Caches on disk which header files declare which symbols (the known declaration cache of the
/// include resolver), so a symbol's header can be suggested without parsing every header again.
/// </summary>
internal static class SymbolCacheFiles
{
	/// <summary>
	/// One cache file: for each container (a file, with the timestamp and size it had when it was
	/// scanned) the symbols it provides. The file is read when the cache is created and written
	/// each time an update completes.
	/// </summary>
	public sealed class SymbolCacheFile : ISymbolCacheFile
	{
		const int FormatVersion = 1;

		readonly string _FullPath;
		readonly object _Lock = new object();
		readonly Dictionary<string, Entry> _EntriesByPath = new Dictionary<string, Entry>(StringComparer.InvariantCultureIgnoreCase);
		readonly Dictionary<string, HashSet<string>> _ContainersBySymbol = new Dictionary<string, HashSet<string>>();

		class Entry
		{
			public SymbolContainerInfo Container;
			public string[] Symbols;
		}

		public SymbolCacheFile(string fullPath)
		{
			_FullPath = fullPath;
			try
			{
				if (File.Exists(fullPath))
					Load();
			}
			catch (Exception ex)
			{
				// A damaged cache is dropped; it is rebuilt as headers are scanned again.
				Diagnostics2.DebugLog.LogException(ex, "failed to load the symbol cache " + fullPath);
				_EntriesByPath.Clear();
				_ContainersBySymbol.Clear();
			}
		}

		public SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbol)
		{
			lock (_Lock)
			{
				if (symbol == null || !_ContainersBySymbol.TryGetValue(symbol, out var paths))
					return new SymbolContainerInfo[0];
				return paths.Select(p => _EntriesByPath[p].Container).ToArray();
			}
		}

		public SymbolContainerInfo[] ContainedSymbols
		{
			get
			{
				lock (_Lock)
					return _EntriesByPath.Values.Select(e => e.Container).ToArray();
			}
		}

		public ISymbolCacheUpdateScope BeginUpdating()
		{
			return new UpdateScope(this);
		}

		public void Dispose()
		{
		}

		/// <summary>Replaces what the cache knows about each container with its new symbols and writes the file.</summary>
		void Apply(List<Entry> entries)
		{
			lock (_Lock)
			{
				foreach (var entry in entries)
				{
					if (_EntriesByPath.TryGetValue(entry.Container.Path, out var old))
						foreach (var symbol in old.Symbols)
							if (_ContainersBySymbol.TryGetValue(symbol, out var set))
							{
								set.Remove(entry.Container.Path);
								if (set.Count == 0)
									_ContainersBySymbol.Remove(symbol);
							}
					Add(entry);
				}
				Save();
			}
		}

		void Add(Entry entry)
		{
			_EntriesByPath[entry.Container.Path] = entry;
			foreach (var symbol in entry.Symbols)
			{
				if (!_ContainersBySymbol.TryGetValue(symbol, out var set))
					_ContainersBySymbol[symbol] = set = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				set.Add(entry.Container.Path);
			}
		}

		void Load()
		{
			using (var reader = new BinaryReader(File.OpenRead(_FullPath)))
			{
				if (reader.ReadInt32() != FormatVersion)
					return;
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					var container = new SymbolContainerInfo { Path = reader.ReadString(), Timestamp = reader.ReadInt32(), Size = reader.ReadInt64() };
					var symbols = new string[reader.ReadInt32()];
					for (int j = 0; j < symbols.Length; j++)
						symbols[j] = reader.ReadString();
					Add(new Entry { Container = container, Symbols = symbols });
				}
			}
		}

		/// <summary>Writes to a temporary file first, so a failed write leaves the old cache in place.</summary>
		void Save()
		{
			string directory = Path.GetDirectoryName(_FullPath);
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);
			string temp = _FullPath + ".tmp";
			using (var writer = new BinaryWriter(File.Create(temp)))
			{
				writer.Write(FormatVersion);
				writer.Write(_EntriesByPath.Count);
				foreach (var entry in _EntriesByPath.Values)
				{
					writer.Write(entry.Container.Path);
					writer.Write(entry.Container.Timestamp);
					writer.Write(entry.Container.Size);
					writer.Write(entry.Symbols.Length);
					foreach (var symbol in entry.Symbols)
						writer.Write(symbol);
				}
			}
			if (File.Exists(_FullPath))
				File.Delete(_FullPath);
			File.Move(temp, _FullPath);
		}

		/// <summary>Collects the entries of one search; only Complete puts them into the cache.</summary>
		sealed class UpdateScope : ISymbolCacheUpdateScope
		{
			readonly SymbolCacheFile _Owner;
			List<Entry> _Entries = new List<Entry>();

			public UpdateScope(SymbolCacheFile owner)
			{
				_Owner = owner;
			}

			public void AddSymbolEntry(SymbolContainerInfo container, string[] symbols)
			{
				if (_Entries == null)
					throw new ObjectDisposedException(nameof(UpdateScope));
				if (container.Path == null)
					return;
				_Entries.Add(new Entry { Container = container, Symbols = (symbols ?? new string[0]).Where(s => s != null).Distinct().ToArray() });
			}

			public void Complete()
			{
				if (_Entries == null || _Entries.Count == 0)
					return;
				var entries = _Entries;
				_Entries = new List<Entry>();
				_Owner.Apply(entries);
			}

			public void Dispose()
			{
				_Entries = null;
			}
		}
	}
}
