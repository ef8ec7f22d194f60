/*
 * Presents a global symbol search as a bindable view model, backed by a remote symbol service. The
 * constructor gets the service, starts a status-polling timer and starts a background thread. That
 * thread feeds each project backend's changes into the service, builds the symbol list, then posts
 * the first query back to the UI dispatcher. A query returns only a count, so FilteredItems holds
 * that many SymbolItem placeholders whose properties call GetItem. GetItem serves rows from a
 * sliding ItemCache and fetches blocks from the service on a miss. Changing the text filter or any
 * type filter reruns the query and discards the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using System.Linq;
using System.Threading;

/// <summary>
/// Wraps the results of the global symbol search as a view model.
/// </summary>
internal class GlobalSymbolLookupView : IGlobalSymbolLookup, IDisposable, INotifyPropertyChanged
{
	/// <summary>
	/// Rows per fetched block; window extensions ask for one more than this because the first
	/// returned row repeats a row already cached and is skipped.
	/// </summary>
	const int CacheBlockSize = 50;
	private string m_FoundSymbolsLabel = "Loading...";

	/// <summary>
	/// Group 2 is either a one-letter kind suffix or empty, and GetDisplayText picks the
	/// replacement text from it.
	/// </summary>
	Regex ConvertTypeHashMarkRegex = new Regex(@"(<[0-9]+@[0-9]+>)(=[a-z]|)");	//Matches anonymous type markers such as "<1234@5678>=s"
	/// <summary>
	/// The order of these filters matters: "Other" is computed from the ones defined before it, and
	/// Filters exposes them in this order after the toggle-all entry.
	/// </summary>
	readonly List<TypeFilter> FilterViewModels = new List<TypeFilter>();

	private readonly CppLanguageEngine m_Engine;

	public GlobalSymbolLookupView(CppLanguageEngine engine)
	{
		m_Engine = engine;
		m_GlobalSymbolLookupSearch = engine.engineProxy.ExecuteWithRetry<RemoteSymbolService>(stats => stats.GetSymbolService(), CallOptions.Default2);
		m_OwnershipFilePaths = engine.projectManager.GetProjectFiles();

		m_CachingStatusUpdateTimer = new DispatcherTimer(DispatcherPriority.ContextIdle);
		m_CachingStatusUpdateTimer.Interval = TimeSpan.FromMilliseconds(100);
		m_CachingStatusUpdateTimer.Tick += UpdateCachingStatus;
		m_CachingStatusUpdateTimer.Start();

		DefineFilter("Templates", SymbolKind.ClassTemplate, SymbolKind.FunctionTemplate);
		DefineFilter("Classes", SymbolKind.Class);
		DefineFilter("Enum Values", SymbolKind.EnumValue);
		DefineFilter("Fields", SymbolKind.Field, SymbolKind.VbField);
		DefineFilter("Static Fields", SymbolKind.StaticField, SymbolKind.VbStaticField);
		DefineFilter("Global Variables", SymbolKind.GlobalVariable, SymbolKind.VbGlobalVariable);
		DefineFilter("Functions", SymbolKind.Function);
		DefineFilter("Methods", SymbolKind.Method);
		DefineFilter("Static Functions", SymbolKind.StaticFunction);
		DefineFilter("Static Methods", SymbolKind.StaticMethod);
		DefineFilter("Constructors/Destructors", SymbolKind.Constructor);
		DefineFilter("Virtual Methods", SymbolKind.VirtualMethod);
		DefineFilter("Virtual Destructors", SymbolKind.VirtualDestructor);
		DefineFilter("Implicit Methods", SymbolKind.ImplicitMethod);
		DefineFilter("Pure Virtual Methods", SymbolKind.PureVirtualMethod);
		// "Other" takes every SymbolKind not claimed by the filters above, so it must stay the
		// last DefineFilter call for every kind to belong to some filter.
		DefineFilter("Other", Enum.GetValues(typeof(SymbolKind)).OfType<SymbolKind>().Except(FilterViewModels.SelectMany(f => f.symbolKinds)).ToArray());

		// Captured on the constructing thread before the worker starts, so the worker can post
		// ApplyFilter back to it.
		m_Dispatcher = Dispatcher.CurrentDispatcher;
		new Thread(BackroundThread).Start();
	}

	/// <summary>
	/// Runs on the UI thread every 100 ms at ContextIdle priority. The service's own progress wins
	/// while it reports a nonzero total; otherwise the worker's message is shown with progress -1.
	/// With neither, Status becomes null, which makes IsReady true. Any exception from the service
	/// is shown as the status instead.
	/// </summary>
	void UpdateCachingStatus(object sender, EventArgs e)
	{
		try
		{
			var segStatus = m_GlobalSymbolLookupSearch.GetStatus();
			// Read once into a local because the background thread can set the field to null
			// between the check and the use.
			var cstatus = m_CachingStatusMessage;
			if (segStatus.Total > 0)
			{
				var progress = new GlobalSymbolSearch.SearchProgress(segStatus, null);
				Status = new BasicStatusMessage(progress.Text, progress.Progress);
			}
			else if (cstatus != null)
				Status = new BasicStatusMessage(cstatus, -1);
			else Status = null;
		}
		catch (Exception ex)
		{
			Status = new BasicStatusMessage(ex);
		}
	}

	/// <summary>
	/// Steps run in order: apply every backend's changes, build the symbol list, set the label,
	/// clear the message, then queue ApplyFilter. An exception anywhere ends up in Exception, and
	/// no query is queued.
	/// </summary>
	void BackroundThread()
	{
		try
		{
			// Paths with no backend, or whose backend is not a JalsaVioBackend, are dropped by
			// WhereNotNull.
			foreach (var fp in m_OwnershipFilePaths.Select(path => m_Engine.projectManager.FindBackend(path, true) as JalsaVioBackend).WhereNotNull())
			{
				m_CachingStatusMessage = "Caching " + PathUtilities.NormalizePath(fp.ProjectFilePath) + "...";
				fp.ApplyChanges(m_GlobalSymbolLookupSearch);
			}

			m_CachingStatusMessage = "Building symbol list...";
			BuildStatistics stats = m_GlobalSymbolLookupSearch.BuildSymbolList();
			if (stats.LoadedFromCache != 0)
				m_Engine.LogInfo(string.Format("Loaded a cached list of {0} solution symbols.", stats.TotalSymbols));
			else
				m_Engine.LogInfo(string.Format("Created a list of {0} solution symbols. Detailed timing:export={1}/sort={2}/build={3}/save={4}", stats.TotalSymbols,
					stats.ExportTime, stats.SortTime, stats.BuildTime, stats.SaveTime));

			// A zero total gets a label without a count.
			if (stats.TotalSymbols > 0)
				FoundSymbolsLabel = "Found " + NumberFormatter.FormatCount(stats.TotalSymbols, false) + " symbols:";
			else
				FoundSymbolsLabel = "Found the following symbols:";

			// Clearing the message lets the timer set Status to null once the service reports no
			// total.
			m_CachingStatusMessage = null;
			// Marshalled to the dispatcher because ApplyFilter updates bound properties; m_Filter
			// is still null unless the user already typed.
			m_Dispatcher.BeginInvoke(new Action(ApplyFilter));	//Run the query with the default settings
		}
		catch (Exception ex)
		{
			Exception = ex;
			m_CachingStatusMessage = null;
		}
	}

	/// <summary>
	/// The timer is stopped first so it does not poll the service after Shutdown.
	/// </summary>
	public void Dispose()
	{
		m_CachingStatusUpdateTimer.Stop();
		m_GlobalSymbolLookupSearch.Shutdown();
		((IDisposableService)m_GlobalSymbolLookupSearch)?.Dispose();
	}

	Exception m_Exception;
	public Exception Exception
	{
		get { return m_Exception; }
		private set
		{
			m_Exception = value;
			OnPropertyChanged("Exception");
		}
	}

	void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	BasicStatusMessage m_Status;
	public BasicStatusMessage Status
	{
		get { return m_Status; }
		private set
		{
			// Reference equality skips redundant notifications; IsReady is derived from Status, so
			// it is announced too.
			if (m_Status == value) return;
			m_Status = value;
			OnPropertyChanged("Status");
			OnPropertyChanged("IsReady");
		}
	}

	private readonly RemoteSymbolService m_GlobalSymbolLookupSearch;

	private readonly string[] m_OwnershipFilePaths;

	string m_Filter;
	/// <summary>
	/// Every assignment, even of the same text, reruns the query synchronously on the calling
	/// thread.
	/// </summary>
	public string Filter
	{
		set
		{
			m_Filter = value;
			OnPropertyChanged("Filter");
			ApplyFilter();
		}
		get
		{
			return m_Filter;
		}
	}

	public string FoundSymbolsLabel
	{
		get { return m_FoundSymbolsLabel; }
		private set { m_FoundSymbolsLabel = value; OnPropertyChanged("FoundSymbolsLabel"); }
	}

	/// <summary>
	/// Rewrites internal names for display. Example: "ns::&lt;12@34&gt;=s::x=f" first becomes
	/// "ns::&lt;anonymous struct&gt;::x=f", then the suffix pass yields "ns::&lt;anonymous
	/// struct&gt;::x".
	/// </summary>
	private string GetDisplayText(string s)
	{
		try
		{
			// Matches are replaced from last to first so that the indices of earlier matches stay
			// valid after text of a different length is spliced in.
			foreach (Match m in ConvertTypeHashMarkRegex.Matches(s).OfType<Match>().Reverse())
			{
				string replacement = "<anonymous>";
				switch (m.Groups[2].Value)
				{
					case "=e":
						replacement = "<anonymous enum>";
						break;
					case "=s":
						replacement = "<anonymous struct>";
						break;
				}
				s = s.Substring(0, m.Groups[0].Index) + replacement + s.Substring(m.Groups[0].Index + m.Groups[0].Length);
			}
			//Strip the type suffixes ("=x")
			if (s.Contains("="))
			{
				var chars = s.ToCharArray().ToList();
				// Scans backwards; after removing a pair, i++ cancels the loop's decrement so the
				// same position is rechecked. The guard keeps i + 1 in range after the list
				// shrinks. Example: "a=b=c" becomes "a=b", then "a".
				for (var i = chars.Count - 2; i >= 0; i--)
				{
					if (i <= chars.Count - 2 && chars[i] == '=' && chars[i + 1] >= 'a' && chars[i + 1] <= 'z')
					{
						chars.RemoveRange(i++, 2);
					}
				}
				s = new string(chars.ToArray());
			}
			return s;
		}
		catch
		{
			return s;
		}
	}

	/// <summary>
	/// Resolves the project files' backends in order and returns the first JalsaVioBackend, or null
	/// when there is none.
	/// </summary>
	JalsaVioBackend GetOwnerForSourceFile(int sourceFileIndex)
	{
		return m_OwnershipFilePaths.Select(path => m_Engine.projectManager.FindBackend(path, true) as JalsaVioBackend).WhereNotNull().FirstOrDefault();
	}

	void DebugTrace(string s)
	{
	}

	void DebugTraceCache(bool hit)
	{
	}

	private readonly Dispatcher m_Dispatcher;
	private DispatcherTimer m_CachingStatusUpdateTimer;
	string m_CachingStatusMessage = null;
	/// <summary>
	/// The current window of rows, replaced wholesale by GetItem and set to null by ApplyFilter or
	/// by a scroll-up request.
	/// </summary>
	ItemCache m_Cache;

	/// <summary>
	/// A cache hit, including a one-block extension, returns at once. Otherwise the cache is
	/// replaced by a fresh block: read from the start near the top, from the end near the bottom,
	/// or at the index. If the row is still missing, "&lt;INVALID&gt;" is returned. Example with
	/// 1000 results: index 30 loads rows 0..49, index 970 loads rows 950..999, and index 500 loads
	/// from row 500 onward.
	/// </summary>
	RemoteSymbolService.SymbolInfo GetItem(int index, SymbolItem requestor)
	{
		ItemCache cache = m_Cache;
		DebugTrace(string.Format("Fetching item #{0}...", index));
		RemoteSymbolService.SymbolInfo? info = TryGetCachedItem(cache, index, requestor);
		if (info.HasValue)
			return info.Value;

		int totalCount = FilteredItems?.Length ?? 0;
		if (index <= CacheBlockSize)
		{
			RemoteSymbolService.SymbolInfo[] items = QueryItems(FetchMode.FromStart, 0, CacheBlockSize);
			m_Cache = new ItemCache { items = items.ToList(), reachedStart = true };
		}
		else if (index >= totalCount - CacheBlockSize)
		{
			// The rows arrive in descending order and are reversed; the last row, at loadedOffset
			// = items.Length - 1, becomes the anchor for later relative fetches.
			RemoteSymbolService.SymbolInfo[] items = QueryItems(FetchMode.FromEnd, -1, -CacheBlockSize);
			m_Cache = new ItemCache { items = items.Reverse().ToList(), reachedEnd = true, startIndex = totalCount - items.Length, loadedOffset = items.Length - 1 };
		}
		else
		{
			RemoteSymbolService.SymbolInfo[] items = QueryItems(FetchMode.AtIndex, index, CacheBlockSize);
			m_Cache = new ItemCache { items = items.ToList(), startIndex = index };
		}

		// Only the replaced cache's subscribers are told about the change.
		cache?.NotifyChanged();
		info = TryGetCachedItem(m_Cache, index, requestor);
		if (info.HasValue)
			return info.Value;
		return new RemoteSymbolService.SymbolInfo { Name = "<INVALID>" };
	}

	/// <summary>
	/// If the index lies within one block above or below the window, and that side is not
	/// exhausted, the window is first extended by one relative fetch. Past an exhausted edge, the
	/// method returns "&lt;PADDING&gt;" and either drops the cache and requests a scroll up, or
	/// rebuilds FilteredItems to the real count. Otherwise it returns null.
	/// </summary>
	RemoteSymbolService.SymbolInfo? TryGetCachedItem(ItemCache cache, int index, SymbolItem requestor)
	{
		if (cache != null && cache.items.Count > 0)
		{
			if (index < cache.startIndex && index >= cache.startIndex - CacheBlockSize && !cache.reachedStart)
			{
				DebugTrace(string.Format("Extending the cache upwards [{0} .. {1}) => {2}...", cache.startIndex, cache.EndIndex, index));
				// -loadedOffset addresses items[0] relative to the anchor, and the negative count
				// reads it plus up to 50 rows above it in descending order. The repeated first row
				// is skipped, and the rest are reversed and prepended. The anchor moves to the old
				// first row, now at position newItems.Length, and a short read means the start was
				// reached.
				RemoteSymbolService.SymbolInfo[] items = QueryItems(FetchMode.Relative, -cache.loadedOffset, -(CacheBlockSize + 1));
				if (items.Length != 0)
				{
					DebugTraceCache(items[0].Equals(cache.items[0]));
					RemoteSymbolService.SymbolInfo[] newItems = items.Skip(1).Reverse().ToArray();
					cache.items.InsertRange(0, newItems);
					cache.loadedOffset = newItems.Length;
					cache.startIndex -= newItems.Length;
					if (newItems.Length != CacheBlockSize)
						cache.reachedStart = true;
				}
			}
			else if (index >= cache.EndIndex && index <= cache.EndIndex + CacheBlockSize && !cache.reachedEnd)
			{
				DebugTrace(string.Format("Extending the cache downwards [{0} .. {1}) => {2}...", cache.startIndex, cache.EndIndex, index));
				// The offset addresses the last cached row relative to the anchor. Example: with
				// 50 rows and loadedOffset 0, it fetches from offset 49, appends up to 50 rows and
				// sets loadedOffset to 49, the old last row.
				RemoteSymbolService.SymbolInfo[] items = QueryItems(FetchMode.Relative, cache.items.Count - 1 - cache.loadedOffset, CacheBlockSize + 1);
				if (items.Length != 0)
				{
					DebugTraceCache(items[0].Equals(cache.items[cache.items.Count - 1]));
					RemoteSymbolService.SymbolInfo[] newItems = items.Skip(1).ToArray();
					cache.items.AddRange(newItems);
					cache.loadedOffset = cache.items.Count - newItems.Length - 1;
					if (newItems.Length != CacheBlockSize)
						cache.reachedEnd = true;
				}
			}

			// The requestor is recorded in the cache that served the row.
			if (index >= cache.startIndex && index < cache.EndIndex)
			{
				DebugTrace(string.Format("Fetching cached data for #{0}: (cache position = {1})", index, index - cache.startIndex));
				cache.requestedItems.Add(requestor);
				return cache.items[index - cache.startIndex];
			}

			if (index < cache.startIndex && cache.reachedStart)
			{
				m_Cache = null;
				RequestScrollUp?.Invoke(this, EventArgs.Empty);
				return new RemoteSymbolService.SymbolInfo { Name = "<PADDING>" };
			}

			// Running past an exhausted end shows that the real result count is EndIndex, so the
			// placeholder list is rebuilt at that length.
			if (index >= cache.EndIndex && cache.reachedEnd)
			{
				PopulateFilteredItems(cache.EndIndex);
				return new RemoteSymbolService.SymbolInfo { Name = "<PADDING>" };
			}
		}

		DebugTrace(string.Format("No cached data found for #{0}", index));
		return null;
	}

	/// <summary>
	/// An empty payload gives an empty array; otherwise the bytes are deserialized as one
	/// SymbolPage.
	/// </summary>
	RemoteSymbolService.SymbolInfo[] QueryItems(FetchMode mode, int offset, int count)
	{
		DebugTrace(string.Format("Querying data from controller: ({0}, {1}, {2})...", mode, offset, count));
		byte[] data = m_GlobalSymbolLookupSearch.FetchItems(mode, offset, count);
		if (data.Length == 0)
		{
			DebugTrace("No items yielded");
			return new RemoteSymbolService.SymbolInfo[0];
		}
		RemoteSymbolService.SymbolInfo[] items = PageSerializer.Deserialize<RemoteSymbolService.SymbolPage>(data, 0).Items;
		DebugTrace(string.Format("Loaded ({0}) items.", items.Length));
		return items;
	}

	/// <summary>
	/// Cached rows belong to the old result set, so they are discarded before the query. The
	/// enabled filters' kinds are combined into one list, and RunQuery returns only the number of
	/// matches.
	/// </summary>
	private void ApplyFilter()
	{
		try
		{
			m_Cache = null;
			PopulateFilteredItems(m_GlobalSymbolLookupSearch.RunQuery(m_Filter, FilterViewModels.Where(f => f.IsEnabled == true).SelectMany(f => f.symbolKinds).ToArray()));
		}
		catch (Exception e)
		{
			Exception = e;
		}
	}

	/// <summary>
	/// Placeholders hold only an index and load their data lazily; zero results give an empty
	/// array, and a single result is selected automatically.
	/// </summary>
	void PopulateFilteredItems(int resultCount)
	{
		IGlobalSymbolItem[] items = new IGlobalSymbolItem[resultCount];
		for (int i = 0; i < resultCount; i++)
			items[i] = new SymbolItem(this, i);
		FilteredItems = items;
		if (resultCount == 1)
			SelectedItem = items[0];
	}

	private IGlobalSymbolItem m_SelectedItem;

	public IGlobalSymbolItem[] FilteredItems
	{
		get { return m_FilteredItems; }
		private set
		{
			m_FilteredItems = value;
			OnPropertyChanged("FilteredItems");
		}
	}

	public bool IsReady
	{
		get { return Status == null; }
	}

	public IGlobalSymbolItem SelectedItem
	{
		get { return m_SelectedItem; }
		set
		{
			m_SelectedItem = value;
			OnPropertyChanged("SelectedItem");
		}
	}

	IGlobalSymbolItem[] m_FilteredItems;
	bool m_DisableFilterUpdateNotifications;

	/// <summary>
	/// Suppressed while the toggle-all filter changes every filter, so that only one query runs.
	/// </summary>
	private void OnFilterUpdated()
	{
		if (m_DisableFilterUpdateNotifications)
			return;
		OnPropertyChanged("FilterSummary");
		ApplyFilter();
	}

	/// <summary>
	/// Example with 16 filters and 3 enabled: "3 out of 16 types".
	/// </summary>
	public string FilterSummary
	{
		get
		{
			int enabled = FilterViewModels.Count(f => f.IsEnabled == true);
			if (enabled == FilterViewModels.Count)
				return "Show all";
			return string.Format("{0} out of {1} types", enabled, FilterViewModels.Count);
		}
	}

	void DefineFilter(string name, params SymbolKind[] kinds)
	{
		FilterViewModels.Add(new TypeFilter(this, name, kinds));
	}

	public IGlobalSymbolTypeFilter[] Filters
	{
		get
		{
			// A new toggle-all entry is created and put first on each read.
			return FilterViewModels.Cast<IGlobalSymbolTypeFilter>().PrependSlow(new ToggleAllFilter(this)).ToArray();
		}
	}

	#region INotifyPropertyChanged members

	public event PropertyChangedEventHandler PropertyChanged;

	#endregion

	/// <summary>
	/// Raised when a row above an exhausted start is requested, after the cache has been dropped.
	/// </summary>
	public event EventHandler RequestScrollUp;

	class ItemCache
	{
		public int startIndex;
		/// <summary>
		/// Position in items of the anchor row that relative fetches and GetLocation offsets are
		/// measured from.
		/// </summary>
		public int loadedOffset;
		public bool reachedStart;
		public bool reachedEnd;

		/// <summary>
		/// Exclusive: items[k] holds row startIndex + k.
		/// </summary>
		public int EndIndex { get { return startIndex + items.Count; } }

		public event Action CacheChanged;

		public void NotifyChanged()
		{
			CacheChanged?.Invoke();
		}

		public List<RemoteSymbolService.SymbolInfo> items = new List<RemoteSymbolService.SymbolInfo>();
		public HashSet<SymbolItem> requestedItems = new HashSet<SymbolItem>();
	}

	/// <summary>
	/// Holds no data of its own, so every property read goes through GetItem and reflects whatever
	/// the owner's cache holds at that moment.
	/// </summary>
	class SymbolItem : IGlobalSymbolItem
	{
		private readonly GlobalSymbolLookupView m_Owner;
		private readonly int m_Index;

		public SymbolItem(GlobalSymbolLookupView owner, int index)
		{
			m_Owner = owner;
			m_Index = index;
		}

		RemoteSymbolService.SymbolInfo GetInfo()
		{
			return m_Owner.GetItem(m_Index, this);
		}

		/// <summary>
		/// A null name is shown as "???".
		/// </summary>
		public string Name => m_Owner.GetDisplayText(GetInfo().Name ?? "???");

		/// <summary>
		/// Enum values share the class icon, and kinds not listed here get None.
		/// </summary>
		public GlobalSymbolIcon Icon
		{
			get
			{
				RemoteSymbolService.SymbolInfo info = GetInfo();
				switch (info.GetKind())
				{
					case SymbolKind.ClassTemplate:
					case SymbolKind.FunctionTemplate:
						return GlobalSymbolIcon.Template;
					case SymbolKind.EnumValue:
					case SymbolKind.Class:
						return GlobalSymbolIcon.Class;
					case SymbolKind.Field:
					case SymbolKind.LocalVariable:
					case SymbolKind.Parameter:
					case SymbolKind.StaticField:
					case SymbolKind.GlobalVariable:
					case SymbolKind.VbGlobalVariable:
					case SymbolKind.VbField:
					case SymbolKind.VbStaticField:
					case SymbolKind.ThreadLocalVariable:
						return GlobalSymbolIcon.Variable;
					case SymbolKind.Function:
					case SymbolKind.Method:
					case SymbolKind.StaticMethod:
					case SymbolKind.StaticFunction:
					case SymbolKind.Constructor:
					case SymbolKind.VirtualMethod:
					case SymbolKind.VirtualDestructor:
					case SymbolKind.ImplicitMethod:
					case SymbolKind.PureVirtualMethod:
						return GlobalSymbolIcon.Function;
					default:
						return GlobalSymbolIcon.None;
				}
			}
		}

		public bool GetDefinitionLocation(out string file, out int line)
		{
			ItemCache cache = m_Owner.m_Cache;
			file = null;
			line = 0;
			if (cache == null)
				return false;

			int relativeIndex = m_Index - (cache.startIndex + cache.loadedOffset);
			GraphModel.FileLocation location = m_Owner.m_GlobalSymbolLookupSearch.GetLocation(relativeIndex);
			file = location.File;
			JalsaVioBackend backend = m_Owner.GetOwnerForSourceFile(m_Index);
			if (backend != null)
			{
				JalsaVioBackend.SourceRange[] ranges = backend.GetLineRanges(file, new int[] { location.Line });
				JalsaVioBackend.SourceRange? range = ranges?.FirstOrDefault();
				if (range.HasValue)
					line = range.Value.Line;
			}
			return true;
		}
	}

	class ToggleAllFilter : NotifyPropertyChangedImpl, IGlobalSymbolTypeFilter
	{
		readonly GlobalSymbolLookupView m_Owner;
		public ToggleAllFilter(GlobalSymbolLookupView owner)
		{
			m_Owner = owner;
		}

		public string Name => "(toggle all)";

		/// <summary>
		/// Returns null when the filters are mixed, true when all are on, and false when all are
		/// off.
		/// </summary>
		public bool? IsEnabled
		{
			get
			{
				int enabled = m_Owner.FilterViewModels.Count(f => f.IsEnabled == true);
				int disabled = m_Owner.FilterViewModels.Count(f => f.IsEnabled != true);
				return disabled != 0 && enabled != 0 ? null : (bool?) (enabled > 0);
			}
			set
			{
				bool? b = value;
				// Null counts as off; notifications are held back during the loop, and the finally
				// block runs exactly one update even if a filter throws.
				bool enabled = b.HasValue ? b.GetValueOrDefault() : false;
				try
				{
					m_Owner.m_DisableFilterUpdateNotifications = true;
					foreach (var f in m_Owner.FilterViewModels)
						f.IsEnabled = enabled;
				}
				finally
				{
					m_Owner.m_DisableFilterUpdateNotifications = false;
					m_Owner.OnFilterUpdated();
				}
			}
		}
	}

	class TypeFilter : NotifyPropertyChangedImpl, IGlobalSymbolTypeFilter
	{
		private readonly GlobalSymbolLookupView m_Owner;
		private readonly string m_Name;
		public readonly SymbolKind[] symbolKinds;

		public string Name => m_Name;

		/// <summary>
		/// Every type starts enabled, so the first query includes all kinds.
		/// </summary>
		bool m_IsEnabled = true;
		public TypeFilter(GlobalSymbolLookupView owner, string name, SymbolKind[] types)
		{
			m_Owner = owner;
			m_Name = name;
			symbolKinds = types;
		}

		public bool? IsEnabled
		{
			get { return m_IsEnabled; }
			set
			{
				// Null is stored as false, and every assignment reruns the query through the owner
				// unless notifications are suppressed.
				m_IsEnabled = value.GetValueOrDefault();
				OnPropertyChanged("IsEnabled");
				m_Owner.OnFilterUpdated();
			}
		}
	}
}
