/*
 * Keeps per-project Code Explorer state: flag bits per symbol ID, boolean filter states per file
 * path, three sets of disabled filter IDs, and a history of suggested filter strings kept in
 * FilterHistory.txt. The constructor reads symbol flags and file states from NodeFlags.dat under
 * the project's .visualgdb\CodeExplorer folder, and Dispose writes them back, so these changes
 * reach disk only when Dispose runs. Symbol flags change through UpdateFlags, which raises
 * SymbolFlagsChanged, and ClearFlags and LoadFavorites both go through it. Favorites files import
 * and export only the Filtered bit, in a separate format.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using MeldeTia.Tools;
using VelmeNex.WPF.SmartTextEditors;
using VelmeNex.WPF;
using MeldeTia.Tools.Streams;
using MeldeTia;

class GlobalSymbolStore : IDisposable, IGlobalSymbolPersistenceManager
{
	/// <summary>
	/// Symbol ID to flag bits; GetFlags maps a null ID to the empty-string key before the lookup.
	/// </summary>
	Dictionary<string, GlobalSymbolFlags> _Flags = new Dictionary<string, GlobalSymbolFlags>();
	public GlobalSymbolFlags GetFlags(string id) => _Flags.GetOrDefault(id ?? "");

	string _SelectedNodeID;
	public string SelectedNodeID { get => _SelectedNodeID; set => _SelectedNodeID = value; }

	public readonly FilterPersistenceManager globalFilters = new FilterPersistenceManager();
	public readonly FilterPersistenceManager pathFilters = new FilterPersistenceManager();
	public readonly FilterPersistenceManager typeFilters = new FilterPersistenceManager();

	IFilterPersistenceManager IGlobalSymbolPersistenceManager.GlobalFilters => globalFilters;

	public class FilterPersistenceManager : IFilterPersistenceManager
	{
		/// <summary>
		/// Only disabled IDs are stored, so any ID never switched off counts as enabled.
		/// </summary>
		HashSet<string> _DisabledFilters = new HashSet<string>();

		public string[] DisabledFilters
		{
			get => _DisabledFilters.ToArray();
			// The setter replaces the whole set with a new one built from the given array.
			set => _DisabledFilters = value.EnsureNotNull().ToHashSet(null);
		}

		public bool IsFilterEnabled(string id) => !_DisabledFilters.Contains(id);

		/// <summary>
		/// Enabling removes the ID and disabling adds it, so repeating either call changes nothing.
		/// </summary>
		public void SetFilterEnabled(string id, bool enabled)
		{
			if (enabled)
				_DisabledFilters.Remove(id);
			else
				_DisabledFilters.Add(id);
		}
	}

	class FilterSuggestionManager : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IFilterSuggestionManager
	{
		readonly string _PersistenceFile;

		/// <summary>
		/// Restores earlier suggestions, one per line, when the history file already exists in the
		/// folder.
		/// </summary>
		public FilterSuggestionManager(string folder)
		{
			_PersistenceFile = Path.Combine(folder, "FilterHistory.txt");
			if (File.Exists(_PersistenceFile))
				SuggestedFilters = File.ReadAllLines(_PersistenceFile);
		}

		public int AutoAddTimeout => 10000;

		private string[] _SuggestedFilters = new string[0];

		public string[] SuggestedFilters
		{
			get => _SuggestedFilters;
			private set
			{
				_SuggestedFilters = value;
				OnPropertyChanged(nameof(SuggestedFilters));
			}
		}

		public void AddSuggestion(string text, SuggestionAddReason reason)
		{
			if (string.IsNullOrEmpty(text))
				return;

			// Distinct keeps the first copy of each string, so re-adding "a" to [a, b] still
			// yields [a, b].
			SuggestedFilters = SuggestedFilters.AppendSlow(text).Distinct().ToArray();
			SaveFilters();
		}

		public void RemoveSuggestion(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;

			SuggestedFilters = SuggestedFilters.Except(new string[] { text }).Distinct().ToArray();
			SaveFilters();
		}

		private void SaveFilters()
		{
			try
			{
				// Writes only when at least one suggestion exists, and any write error is
				// swallowed.
				if (SuggestedFilters.Length > 0)
					File.WriteAllLines(_PersistenceFile, SuggestedFilters);
			}
			catch
			{
			}
		}
	}

	public class FileFilterState
	{
		/// <summary>
		/// Holds only the values that differ from the default the caller passed in, so IsEmpty
		/// means every state is at its default.
		/// </summary>
		Dictionary<string, bool> _BoolValues = new Dictionary<string, bool>();
		public bool IsEmpty => _BoolValues.Count == 0;

		public bool GetState(string id, bool defaultValue)
		{
			if (_BoolValues.TryGetValue(id ?? "", out var result))
				return result;
			else
				return defaultValue;
		}

		/// <summary>
		/// SetState("x", true, false) stores true; a later SetState("x", false, false) removes the
		/// entry again.
		/// </summary>
		public void SetState(string id, bool value, bool defaultValue)
		{
			if (value != defaultValue)
				_BoolValues[id] = value;
			else
				_BoolValues.Remove(id);
		}

		/// <summary>
		/// Layout: an int count, then for each entry an int byte length, the UTF-8 key bytes and an
		/// int 1 or 0; Load reads the same layout.
		/// </summary>
		public void Save(BinaryWriter bw)
		{
			var arr = _BoolValues.ToArray();
			bw.Write(arr.Length);
			foreach (var kv in arr)
			{
				var data = Encoding.UTF8.GetBytes(kv.Key ?? "");
				bw.Write(data.Length);
				bw.Write(data);
				bw.Write(kv.Value ? 1 : 0);
			}
		}

		public static FileFilterState Load(BinaryReader br)
		{
			int count = br.ReadInt32();
			var result = new FileFilterState();
			for (int i = 0; i < count; i++)
			{
				int length = br.ReadInt32();
				var rawData = br.ReadBytes(length);
				int val = br.ReadInt32();
				result._BoolValues[Encoding.UTF8.GetString(rawData)] = (val != 0);
			}
			return result;
		}
	}

	/// <summary>
	/// Path to per-file state; GetFileState adds entries on first request.
	/// </summary>
	private Dictionary<string, FileFilterState> _NodeFlags = new Dictionary<string, FileFilterState>();
	readonly string _RootDir;
	string FlagFile => Path.Combine(_RootDir, "NodeFlags.dat");

	const int Version = 1;
	/// <summary>
	/// The header is these ASCII bytes followed by an int version, checked on load and written on
	/// Dispose.
	/// </summary>
	const string MagicString = "XXNODEFLAGS" + "\0";
	const string FavoriteListMagic = "XXFAVORITELIST";

	public readonly IFilterSuggestionManager SuggestionManager;

	public GlobalSymbolStore(string projectFile)
	{
		if (projectFile != null)
		{
			// With a null project file no folder is set, no suggestion manager is created and
			// Dispose saves nothing.
			_RootDir = Path.Combine(Path.GetDirectoryName(projectFile), ".visualgdb\\CodeExplorer");

			SuggestionManager = new FilterSuggestionManager(_RootDir);

			if (File.Exists(FlagFile))
			{
				try
				{
					var br = new BinaryReader(new MemoryStream(File.ReadAllBytes(FlagFile)));
					var magic = br.ReadBytes(MagicString.Length);
					var ver = br.ReadInt32();
					// A wrong header or version stops loading and leaves everything empty; a read
					// error later on is swallowed and keeps the entries read before it.
					if (!Enumerable.SequenceEqual(magic, Encoding.ASCII.GetBytes(MagicString)) || ver != Version)
						return;

					int count = br.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						int idlen = br.ReadInt32();
						var id = br.ReadBytes(idlen);
						int flags = br.ReadInt32();
						_Flags[Encoding.UTF8.GetString(id)] = (GlobalSymbolFlags)flags;
					}

					int nodecount = br.ReadInt32();
					Tracing.Info($"{FlagFile} => {count} flags, {nodecount} files");
					for (int i = 0; i < nodecount; i++)
					{
						// Paths use BinaryWriter's length-prefixed string format, while symbol IDs
						// use an int length followed by raw UTF-8 bytes.
						var id = br.ReadString();
						_NodeFlags[id] = FileFilterState.Load(br);
					}
				}
				catch
				{
				}
			}
		}
	}

	public void Dispose()
	{
		if (_RootDir != null)
		{
			try
			{
				// The whole file is built in memory first, so an error while serializing leaves
				// the existing file untouched.
				Directory.CreateDirectory(_RootDir);
				var ms = new MemoryStream();
				var bw = new BinaryWriter(ms);
				bw.Write(Encoding.ASCII.GetBytes(MagicString));
				bw.Write(Version);
				bw.Write(_Flags.Count);
				foreach (var kv in _Flags)
				{
					var data = Encoding.UTF8.GetBytes(kv.Key ?? "");
					bw.Write(data.Length);
					bw.Write(data);
					bw.Write((int)kv.Value);
				}
				// Files whose state is all defaults are left out.
				var tmp = _NodeFlags.Where(f => !f.Value.IsEmpty).ToArray();
				bw.Write(tmp.Length);
				Tracing.Info($"{FlagFile} <= {_Flags.Count} flags, {tmp.Length} files");
				foreach (var kv in tmp)
				{
					bw.Write(kv.Key);
					kv.Value.Save(bw);
				}

				bw.Flush();
				File.WriteAllBytes(FlagFile, ms.ToArray());
			}
			catch
			{
			}
		}
	}

	public event EventHandler<GlobalSymbolFlagChangedEventArgs> SymbolFlagsChanged;

	/// <summary>
	/// Clears only the Filtered bit on each known symbol, keeping its other bits; the ToArray
	/// snapshot keeps the loop from enumerating the dictionary while UpdateFlags writes to it.
	/// </summary>
	public void ClearFlags()
	{
		foreach (var kv in _Flags.ToArray())
			UpdateFlags(kv.Key, GlobalSymbolFlags.Filtered, false);
	}

	/// <summary>
	/// Reads the favorites layout and throws on a wrong header. Afterwards Filtered is set on
	/// exactly the listed IDs: known symbols not in the list lose it, and listed IDs not yet known
	/// gain it in the second loop.
	/// </summary>
	public void LoadFavorites(string path)
	{
		var br = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
		var magic = br.ReadBytes(FavoriteListMagic.Length);
		var ver = br.ReadInt32();
		if (!Enumerable.SequenceEqual(magic, Encoding.ASCII.GetBytes(FavoriteListMagic)) || ver != Version)
			throw new Exception("Invalid file format");

		var favorites = new HashSet<string>();

		int count = br.ReadInt32();
		for (int i = 0; i < count; i++)
		{
			int idlen = br.ReadInt32();
			var id = br.ReadBytes(idlen);
			favorites.Add(Encoding.UTF8.GetString(id));
		}

		foreach (var kv in _Flags.ToArray())
		{
			bool newFav = favorites.Contains(kv.Key);
			UpdateFlags(kv.Key, GlobalSymbolFlags.Filtered, newFav);
			if (newFav)
				favorites.Remove(kv.Key);
		}

		foreach (var f in favorites)
			UpdateFlags(f, GlobalSymbolFlags.Filtered, true);
	}


	public void SaveFavorites(string path)
	{
		// Exports the same selection GetFlaggedSymbols returns, in the layout LoadFavorites reads.
		var toExport = _Flags.Where(f => (f.Value & GlobalSymbolFlags.Filtered) != 0).Select(f => f.Key).ToArray();
		using (var st = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
		{
			var bw = new BinaryWriter(st);
			bw.Write(Encoding.ASCII.GetBytes(FavoriteListMagic));
			bw.Write(Version);
			bw.Write(toExport.Length);
			foreach (var e in toExport)
			{
				var data = Encoding.UTF8.GetBytes(e ?? "");
				bw.Write(data.Length);
				bw.Write(data);
			}
		}
	}

	/// <summary>
	/// Raises the event only when the bits really change: turning Filtered on for a symbol that
	/// already has it stores nothing and notifies no one. The event carries the requested flag and
	/// direction, not the resulting flag set.
	/// </summary>
	public void UpdateFlags(string symbolID, GlobalSymbolFlags flag, bool on, object source = null)
	{
		if (string.IsNullOrEmpty(symbolID))
			return;
		var oldFlags = GetFlags(symbolID);

		GlobalSymbolFlags newFlags;
		if (on)
			newFlags = oldFlags | flag;
		else
			newFlags = oldFlags & ~flag;

		if (newFlags != oldFlags)
		{
			_Flags[symbolID ?? ""] = newFlags;
			SymbolFlagsChanged?.Invoke(this, new GlobalSymbolFlagChangedEventArgs(symbolID, flag, on, source));
		}
	}

	public string[] GetFlaggedSymbols()
	{
		return _Flags.Where(f => (f.Value & GlobalSymbolFlags.Filtered) != 0).Select(f => f.Key).ToArray();
	}

	public FileFilterState GetFileState(string path)
	{
		// Inserts an empty state for a path not seen before, so the returned object is the stored
		// one, and edits to it are saved on Dispose unless it is empty.
		return _NodeFlags.GetOrInsertNew(path ?? "");
	}
}
