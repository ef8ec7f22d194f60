/*
 * Gathers the entities of the open files on a thread-pool worker, then moves the result back
 * through the dispatcher of the creating thread. There it replaces allItems and ApplyFilter
 * rebuilds DisplayedItems, the list the view binds to. A generation counter ties each worker to
 * the UpdateState call that started it. A reload, an Escape cancel or Dispose makes a running
 * worker stop at its next file and makes its result be dropped. The constructor starts the first
 * load. Filter, ViewSettings and SetGlobalFilters refilter only once IsReady is set; before that,
 * the load's callback applies them. SymbolItem reads and writes favorite flags, keyed by FQN,
 * through the owner's persistence manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using GalleRio.IntelliSense;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.Annotations.Public;
using VisualGDBExtensibility;

namespace CppLanguageService
{
	/// <summary>
	/// The global symbol search of the code explorer. It collects the entities that the files open in
	/// the solution's projects declare and refer to (each file's semantic data block from the code
	/// database), keeps those whose name contains the filter, and goes to their definitions.
	/// </summary>
	internal class GlobalSymbolLookup : NotifyPropertyChangedImpl, IGlobalSymbolLookup
	{
		/// <summary>One entity found: its name, kind and the place of its first occurrence seen.</summary>
		internal class SymbolItem : IGlobalSymbolItem
		{
			readonly GlobalSymbolLookup owner;
			public readonly uint ID;
			public readonly string File;
			public readonly int Line;
			public readonly SymbolKind Kind;

			public SymbolItem(GlobalSymbolLookup owner, uint id, string name, string fqn, SymbolKind kind, string file, int line)
			{
				this.owner = owner;
				ID = id;
				Name = name;
				FQN = fqn;
				Kind = kind;
				File = file;
				Line = line;
				ColoredBlocks = ColoredTextBlockCollection.MakeSimple(name);
				// The first argument counts the "::" separators: "a::b::c" splits into three
				// parts, giving 2.
				Hierarchy = new HierarchicalNodeInfo(fqn.Split(new[] { "::" }, StringSplitOptions.None).Length - 1, false, false);
			}

			public string Name { get; }
			public ColoredTextBlockCollection ColoredBlocks { get; }
			public string FQN { get; }
			/// <summary>
			/// Passes the numeric value of Kind over unchanged as the token type.
			/// </summary>
			public LanguageTokenType TokenType => (LanguageTokenType)(int)Kind;
			public uint GetInternalID() => ID;
			public GlobalSymbolIcon Icon => GlobalSymbolIcon.None;
			public HierarchicalNodeInfo Hierarchy { get; }

			public void ToggleExpanded()
			{
				if (Hierarchy.HasChildren)
					Hierarchy.IsExpanded = !Hierarchy.IsExpanded;
			}

			/// <summary>
			/// Without a persistence manager nothing can be a favorite, and IsFavorite always reads
			/// false.
			/// </summary>
			public bool CanFavorite => owner.persistence != null;

			public bool IsFavorite
			{
				get => owner.persistence != null && (owner.persistence.GetFlags(FQN) & GlobalSymbolFlags.IsFavorite) != 0;
				// The lookup itself is passed as the requestor of the change.
				set => owner.persistence?.UpdateFlags(FQN, GlobalSymbolFlags.IsFavorite, value, owner);
			}

			public override string ToString() => FQN;
		}

		readonly CppLanguageServiceObject languageService;
		readonly IGlobalSymbolPersistenceManager persistence;
		/// <summary>
		/// Captured at construction, so load results are applied on the thread that created the
		/// lookup.
		/// </summary>
		readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
		List<SymbolItem> allItems = new List<SymbolItem>();
		string filter = "";
		bool isReady, canceled, disposed, hierarchicalView;
		Exception exception;
		IGlobalSymbolItem selectedItem;
		CodeExplorerStatusMessage status;
		double scrollBarPosition, scrollBarViewport;
		/// <summary>
		/// Bumped by every UpdateState and by an Escape cancel; a load whose number no longer
		/// matches is stale.
		/// </summary>
		int generation;

		public GlobalSymbolLookup(CppLanguageServiceObject languageService, IGlobalSymbolPersistenceManager persistenceManager)
		{
			this.languageService = languageService;
			persistence = persistenceManager;
			UpdateState();
		}

		/// <summary>Reads the symbols of every open file of every project again, in the background.</summary>
		public ServiceResult UpdateState()
		{
			if (disposed)
				return new ServiceResult(ConnectionMode.Disconnected, "The symbol lookup was closed");
			int thisGeneration = Interlocked.Increment(ref generation);
			canceled = false;
			IsReady = false;
			Status = new CodeExplorerStatusMessage("Loading symbols...");
			// With no project manager the array is empty, and the load ends with an empty list.
			var backends = languageService.ProjectManager?.GetEngineProjects() ?? new ProjectJalsaVioBackend[0];
			ThreadPool.QueueUserWorkItem(_ =>
			{
				List<SymbolItem> found = null;
				Exception error = null;
				try
				{
					found = Collect(backends, thisGeneration);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				dispatcher.BeginInvoke(new Action(() =>
				{
					// A stale or disposed load is dropped, so an older, slower worker cannot
					// overwrite a newer result.
					if (disposed || thisGeneration != generation)
						return;
					Exception = error;
					// When Collect threw, found is null, so the previous items stay and
					// ApplyFilter reports the exception in Status.
					if (found != null)
						allItems = found;
					IsReady = true;
					ApplyFilter();
				}));
			});
			// Returns at once; the symbols arrive later through the dispatcher callback.
			return new ServiceResult(ConnectionMode.Direct);
		}

		List<SymbolItem> Collect(ProjectJalsaVioBackend[] backends, int thisGeneration)
		{
			var result = new List<SymbolItem>();
			// Maps a symbol's key to its index in result, so a symbol met in several files is
			// listed once.
			var seen = new Dictionary<string, int>();
			// IDs follow the order symbols are first met, and the final sort keeps them, so an ID
			// is not a list position.
			uint nextID = 0;
			foreach (var backend in backends)
			{
				foreach (var path in backend.GetOpenFilePaths() ?? new string[0])
				{
					// Checked per file; the partial list returned here is dropped by the
					// callback's generation or disposed check.
					if (canceled || disposed || thisGeneration != generation)
						return result;
					var document = backend.GetTranslationUnit(path);
					if (!document.IsValid())
						continue;
					DebugData data;
					try
					{
						data = backend.GetRdbDataBlock(document, path, ParseFlags.Symbols, false);
					}
					catch
					{
						continue;
					}
					// The first token that names a symbol in this file gives the place to go to.
					var firstOffsets = new Dictionary<uint, int>();
					// A block without a parse tree gives no offsets, so none of its symbols gets a
					// line.
					foreach (var node in data.ParseTree?.Nodes ?? new List<DebugData.ParseTreeNodes.ParseNode>())
					{
						if (node.IsResolved() && !firstOffsets.ContainsKey(node.SymbolId))
							firstOffsets[node.SymbolId] = node.Offset;
					}
					foreach (var kv in data.Symbols)
					{
						var symbol = kv.Value;
						var fqn = symbol.GetQualifiedName();
						if (string.IsNullOrEmpty(fqn))
							continue;
						// The database id merges occurrences across files; a symbol without one is
						// merged by qualified name.
						string key = symbol.Id ?? fqn;
						string file = symbol.Location.FilePath ?? path;
						// TryGetValue leaves known at 0 for a new key, so isNew is computed
						// separately.
						seen.TryGetValue(key, out int known);
						bool isNew = !seen.ContainsKey(key);
						// The line is known only in the file the symbol is placed in; a symbol first
						// seen through a reference from another file gets it when that file is read.
						if (!isNew && (result[known].Line > 0 || !DirectoryMatcher.PathsEqual(result[known].File, path)))
							continue;
						int line = 0;
						if (DirectoryMatcher.PathsEqual(file, path) && firstOffsets.TryGetValue(kv.Key, out var offset))
						{
							// A file whose text cannot be read now still lists its symbols, without a line.
							try
							{
								line = (backend.GetLineColumn(path, offset)?.StartLine ?? -1) + 1;
							}
							catch (Exception)
							{
							}
						}
						if (isNew)
						{
							seen[key] = result.Count;
							// The shown name falls back to the qualified name.
							result.Add(new SymbolItem(this, nextID++, symbol.GetName() ?? fqn, fqn, symbol.Kind, file, line));
						}
						else if (line > 0)
							result[known] = new SymbolItem(this, result[known].ID, result[known].Name, fqn, result[known].Kind, file, line);
					}
				}
			}
			// Ordinal sort by qualified name, so uppercase names come before lowercase ones.
			return result.OrderBy(i => i.FQN, StringComparer.Ordinal).ToList();
		}

		void ApplyFilter()
		{
			bool favoritesOnly = persistence?.GlobalFilters?.IsFilterEnabled("FavoritesOnly") ?? false;
			// With the FavoritesOnly filter on, a symbol must also be a favorite in the
			// persistence manager.
			var shown = allItems.Where(i => Matches(i) && (!favoritesOnly || i.IsFavorite)).ToList();
			DisplayedItems.Clear();
			foreach (var item in shown)
				DisplayedItems.Add(item);
			// ScrollBarMaximum has no notifying setter, hence the explicit notification below.
			ScrollBarMaximum = shown.Count;
			// Keeps the position inside the new list: with 5 items, a position of 7 becomes 4.
			ScrollBarPosition = Math.Min(ScrollBarPosition, Math.Max(0, shown.Count - 1));
			FoundSymbolsLabel = shown.Count == 1 ? "1 symbol found" : shown.Count + " symbols found";
			// An error message wins. Otherwise an empty list tells apart open files with no
			// symbols from a filter that hides them all. Otherwise no status is shown.
			Status = Exception != null ? new CodeExplorerStatusMessage(Exception.Message, true) : shown.Count == 0 ? new CodeExplorerStatusMessage(allItems.Count == 0 ? "No symbols in the open files" : "No symbols match the filter") : null;
			OnPropertyChanged(nameof(FoundSymbolsLabel));
			OnPropertyChanged(nameof(ScrollBarMaximum));
		}

		bool Matches(SymbolItem item)
		{
			if (string.IsNullOrEmpty(filter))
				return true;
			// With FilterIgnoresArgs, "ns::f(int)" is matched as "ns::f", so the filter "int" no
			// longer finds it.
			string name = ViewSettings?.FilterIgnoresArgs == true ? StripArguments(item.FQN) : item.FQN;
			if (name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
				return true;
			// Global patterns widen the match; all comparisons are case-insensitive substring
			// tests.
			return globalFilters.Length > 0 && globalFilters.Any(f => name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		static string StripArguments(string name)
		{
			int i = name.IndexOf('(');
			return i < 0 ? name : name.Substring(0, i);
		}

		public Exception Exception
		{
			get => exception;
			private set
			{
				exception = value;
				OnPropertyChanged();
			}
		}

		public string Filter
		{
			get => filter;
			set
			{
				// Null is kept as "", which Matches treats as no filter.
				filter = value ?? "";
				OnPropertyChanged();
				if (isReady)
					ApplyFilter();
			}
		}

		public bool IsReady
		{
			get => isReady;
			private set
			{
				isReady = value;
				OnPropertyChanged();
			}
		}

		public ObservableCollection<IGlobalSymbolItem> DisplayedItems { get; } = new ObservableCollection<IGlobalSymbolItem>();

		public double ScrollBarPosition
		{
			get => scrollBarPosition;
			set
			{
				// Clamped to the range from 0 to ScrollBarMaximum.
				scrollBarPosition = Math.Max(0, Math.Min(value, ScrollBarMaximum));
				OnPropertyChanged();
			}
		}

		public double ScrollBarMaximum { get; private set; }

		public double ScrollBarViewport
		{
			get => scrollBarViewport;
			set
			{
				scrollBarViewport = value;
				OnPropertyChanged();
			}
		}

		public IGlobalSymbolItem SelectedItem
		{
			get => selectedItem;
			set
			{
				selectedItem = value;
				// The selection is recorded by qualified name.
				if (persistence != null)
					persistence.SelectedNodeID = value?.FQN;
				OnPropertyChanged();
			}
		}

		public string FoundSymbolsLabel { get; private set; } = "Loading...";

		/// <summary>The lookup has no token type filters of its own.</summary>
		public ICodeExplorerFilterCollection Filters => null;

		public CodeExplorerStatusMessage Status
		{
			get => status;
			private set
			{
				status = value;
				OnPropertyChanged();
			}
		}

		string[] globalFilters = new string[0];

		/// <summary>Extra name patterns: a symbol that contains any of them is shown too.</summary>
		public void SetGlobalFilters(string[] filters)
		{
			// Empty patterns are removed because IndexOf with an empty string returns 0 and would
			// match every symbol.
			globalFilters = (filters ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).ToArray();
			if (isReady)
				ApplyFilter();
		}

		/// <summary>The code database answers no semantic queries; the search reports that.</summary>
		public BrowserSession.SymbolEntry[] PerformSemanticSearch(PixelSize parameters, params DiagnosticEntry[] requests)
		{
			throw new NotSupportedException("The code database does not support semantic searches");
		}

		public void CancelSemanticSearch()
		{
		}

		public bool HierarchicalView
		{
			get => hierarchicalView;
			set
			{
				hierarchicalView = value;
				OnPropertyChanged();
			}
		}

		IGlobalSymbolViewSettings viewSettings;

		public IGlobalSymbolViewSettings ViewSettings
		{
			get => viewSettings;
			set
			{
				viewSettings = value;
				OnPropertyChanged();
				if (isReady)
					ApplyFilter();
			}
		}

		/// <summary>
		/// Searches all collected items, including those the filter hides.
		/// </summary>
		SymbolItem ItemByID(uint itemID) => allItems.FirstOrDefault(i => i.ID == itemID);

		/// <summary>The id of the symbol with that qualified name, or uint.MaxValue when none has it.</summary>
		public uint LookupEntryByName(string name)
		{
			// Exact, case-sensitive comparison of the qualified name.
			return allItems.FirstOrDefault(i => i.FQN == name)?.ID ?? uint.MaxValue;
		}

		public FileAndLine GetItemDefinitionLocation(uint itemID)
		{
			var item = ItemByID(itemID) ?? throw new ArgumentException("Unknown symbol id " + itemID);
			return new FileAndLine(item.File, Math.Max(1, item.Line));
		}

		public void GoToItem(uint itemID)
		{
			var location = GetItemDefinitionLocation(itemID);
			// The document is opened through the first engine project, whichever project the
			// symbol came from.
			var backend = languageService.ProjectManager?.GetEngineProjects()?.FirstOrDefault();
			if (backend == null)
				throw new InvalidOperationException("No project is loaded");
			// The stored line is one-based; StartLine takes it zero-based.
			backend.ShowDocument(location.File, new LineColumnRange { StartLine = location.Line - 1, StartColumn = location.Line - 1 });
		}

		public void ExpandPathToFilterMatches()
		{
			foreach (var item in DisplayedItems.OfType<SymbolItem>())
			{
				if (item.Hierarchy.HasChildren)
					item.Hierarchy.IsExpanded = true;
			}
		}

		public bool SelectItemByFQN(string value)
		{
			// Only shown items can be selected; a symbol hidden by the filter gives false.
			var item = DisplayedItems.FirstOrDefault(i => i.FQN == value);
			if (item == null)
				return false;
			SelectedItem = item;
			// The position is the item's index in the shown list.
			ScrollBarPosition = DisplayedItems.IndexOf(item);
			return true;
		}

		public bool Canceled => canceled;

		public void Scroll(ScrollType type, int argument)
		{
			// Relative moves add to the current position, others set it; the setter clamps both.
			ScrollBarPosition = type == ScrollType.Relative ? ScrollBarPosition + argument : argument;
		}

		public void PreviewKeyDown(KeyEventArgs e)
		{
			// Escape acts only while loading. Bumping the generation makes the running worker stop
			// and its result be dropped. DisplayedItems keeps what the last finished load showed,
			// and later filter changes apply to those older items.
			if (e.Key == Key.Escape && !isReady)
			{
				canceled = true;
				Interlocked.Increment(ref generation);
				IsReady = true;
				Status = new CodeExplorerStatusMessage("Canceled");
				e.Handled = true;
			}
		}

		public void Dispose()
		{
			// Only sets flags: a running worker stops at its next file and its callback discards
			// the result.
			disposed = true;
			canceled = true;
		}
	}
}
