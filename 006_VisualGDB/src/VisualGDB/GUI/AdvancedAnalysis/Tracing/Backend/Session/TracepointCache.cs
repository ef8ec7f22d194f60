using System;
using System.Collections.Generic;
using System.IO;

using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using System.Linq;
using BSPEngine;
using VisualGDBExtensibility;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using MeldeTia.Tools;

public class TracepointCache
{
	public class CacheChangedEventArgs : System.EventArgs
	{
		public bool TracepointsChanged;
		public bool PreferencesChanged;
		public CacheChangedEventArgs (bool tracepointsChanged, bool preferencesChanged)
		{
			this.TracepointsChanged = tracepointsChanged;
			this.PreferencesChanged = preferencesChanged;
		}
	}
	public readonly TraceDataView FileTracker;
	public readonly string CacheKey;
	public readonly string BaseDirectory;
	public readonly string TracingDirectory;
	readonly string tracepointsFile, preferencesFile;
	bool isDirty;
	public CacheFlags Flags;
	private System.DateTime tracepointsTimestamp, preferencesTimestamp;
	public event System.EventHandler<TracepointCache.CacheChangedEventArgs> Changed;
	public readonly ValueProvider ViewerPreferences = new ValueProvider();
	public readonly ViewStateStore ViewStates = new ViewStateStore();
	readonly Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord>
		records = new Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord>();

	public void Refresh()
	{
		bool tracepointsChanged = false;
		bool preferencesChanged = false;
		// A file's write time is compared with the one recorded at its last load or save; a
		// mismatch, including the file being deleted, triggers a reload, so saves made by this
		// instance don't cause a reload.
		if (tracepointsTimestamp != FileHelper.GetLastWriteTimeOrDefault(this.tracepointsFile))
		{
			tracepointsChanged = true;
			lock (records)
			{
				// Records are cleared before loading, so tracepoints removed from the file
				// disappear; if the file is missing or unreadable the cache ends up empty.
				records.Clear();
				LoadTracepoints();
			}
		}
		if (preferencesTimestamp != FileHelper.GetLastWriteTimeOrDefault(this.preferencesFile))
		{
			preferencesChanged = true;
			LoadPreferences();
		}
		// The event is raised outside the lock, once, with flags saying which of the two files
		// reloaded.
		if (tracepointsChanged | preferencesChanged)
		{
			Changed?.Invoke(this, new TracepointCache.CacheChangedEventArgs(tracepointsChanged, preferencesChanged));
		}
	}
	public TracepointCache(string cacheKey, string baseDirectory)
	{
		CacheKey = cacheKey;
		BaseDirectory = baseDirectory;
		TracingDirectory = Path.Combine(baseDirectory, "tracing");
		FileTracker = new TraceDataView();
		ViewStates = new ViewStateStore();
		tracepointsFile = Path.Combine(TracingDirectory, "tracepoints.xml");
		preferencesFile = Path.Combine(TracingDirectory, "traceprefs.xml");
		LoadTracepoints();
		LoadPreferences();
	}
	private void LoadPreferences()
	{
		preferencesTimestamp = FileHelper.GetLastWriteTimeOrDefault(this.preferencesFile);
		if (File.Exists(preferencesFile))
		{
			try
			{
				// The timestamp is recorded before parsing, so a file that fails to parse is not
				// retried until it is written again.
				preferencesTimestamp = FileHelper.GetLastWriteTimeOrDefault(this.preferencesFile);
				FileTracker.LoadPreferences(preferencesFile);
			}
			catch
			{
			}
		}
	}
	private void LoadTracepoints()
	{
		tracepointsTimestamp = FileHelper.GetLastWriteTimeOrDefault(this.tracepointsFile);
		if (File.Exists(tracepointsFile))
		{
			try
			{
				tracepointsTimestamp = FileHelper.GetLastWriteTimeOrDefault(this.tracepointsFile);
				// A later record with the same location replaces an earlier one; a null tracepoint
				// array loads as empty.
				foreach (var record in XmlTools.LoadObject<PersistentTracepointCollection>(tracepointsFile).Tracepoints.EnsureNotNull())
				{
					records[record.Tracepoint.Location] = record;
				}
			}
			catch
			{
			}
		}
	}
	public bool HasTracepoints
	{
		get
		{
			// Only tracepoints whose state is non-zero count, so disabled records kept for their
			// configuration don't make this true.
			return Tracepoints.Any((PersistentTracepoint t) => t.State != 0);
		}
	}
	public PersistentTracepoint[] Tracepoints
	{
		get
		{
			lock (records)
			{
				return records.Values.ArraySelect<PersistentTracepointCollection.TracepointRecord, PersistentTracepoint>((PersistentTracepointCollection.TracepointRecord t) => t.Tracepoint);
			}
		}
	}
	public TracepointEntry[] Entries
	{
		get
		{
			lock (records)
			{
				return records.Values.ArraySelect((PersistentTracepointCollection.TracepointRecord t) =>
					new TracepointEntry(t.Tracepoint, t.Cache));
			}
		}
	}
	public PersistentTracepoint GetTracepoint(PersistentTracepointLocation location)
	{
		lock (records)
		{
			var r = records.GetOrDefault(location);
			// An unknown location yields a disabled tracepoint with no configuration instead of
			// null.
			return r?.Tracepoint ?? new PersistentTracepoint(location, TracepointState.Disabled, null);
		}
	}
	public bool ContainsLocation(PersistentTracepointLocation location)
	{
		lock (records)
		{
			return records.ContainsKey(location);
		}
	}
	public PersistentTracepoint[] UpdateTracepoints(bool apply, BreakpointSynchronizer synchronizer, params PersistentTracepoint[] tracepoints)
	{
		return ApplyEntries(apply, synchronizer, tracepoints.ArraySelect(p => new TracepointEntry(p, new CachedTracepointInfo())));
	}
	public struct TracepointEntry
	{
		public readonly PersistentTracepoint Tracepoint;
		public readonly CachedTracepointInfo Cache;
		public TracepointEntry(PersistentTracepoint tracepoint, CachedTracepointInfo cache)
		{
			this.Tracepoint = tracepoint;
			this.Cache = cache;
		}
	}

	public struct CacheFlags
	{
		public bool IsEnabled;
	}

	public PersistentTracepoint[] ApplyEntries(bool apply, BreakpointSynchronizer synchronizer, params TracepointEntry[] entries)
	{
		List<PersistentTracepoint> changed = new List<PersistentTracepoint>();
		lock (records)
		{
			foreach (var t in entries)
			{
				var tracepoint = t.Tracepoint;
				PersistentTracepointCollection.TracepointRecord record;
				// An existing record is skipped when state and configuration are unchanged; a new
				// location is skipped when it is disabled with no configuration, so opening and
				// closing an editor on an empty line adds nothing.
				if (records.TryGetValue(tracepoint.Location, out record) && record != null)
				{
					if (PersistentTracepoint.AreSettingsEquivalent(tracepoint, record.Tracepoint))
					{
						continue;
					}
				}
				else if (tracepoint.State == 0 && tracepoint.Configuration.IsNullOrEmpty())
				{
					continue;
				}
				// Tracepoints are reported as changed even when apply is false, so callers can
				// preview which edits would take effect without touching the records.
				changed.Add(tracepoint);
				if (!apply)
				{
					continue;
				}
				// The synchronizer is notified only on a transition into an enabled state, either
				// a new record or one that was previously disabled.
				if (record == null || record.Tracepoint.State == 0)
				{
					if (tracepoint.State != 0)
					{
						synchronizer?.ClaimLocation(false, tracepoint.Location);
					}
				}
				if (record == null)
				{
					records[tracepoint.Location] = record = new PersistentTracepointCollection.TracepointRecord();
				}
				record.Tracepoint = tracepoint;
				// An entry whose cache has no name keeps the record's existing cache, so updates
				// coming from UpdateTracepoints, which pass an empty cache, don't wipe the stored
				// name, file and line.
				if (t.Cache.UserFriendlyName != null)
				{
					record.Cache = t.Cache;
				}
				isDirty = true;
			}
		}
		return changed.ToArray();
	}

	public void Save()
	{
		if (isDirty)
		{
			Directory.CreateDirectory(TracingDirectory);
			PersistentTracepointCollection.TracepointRecord[] snapshot;
			lock (records)
			{
				// The records are copied under the lock and written outside it, so a slow disk
				// write doesn't block other callers.
				snapshot = records.Values.ToArray();
			}
			XmlTools.SaveObject
				(new PersistentTracepointCollection()
				{
					Tracepoints = snapshot
				}, tracepointsFile);
			// The new write time is stored so the next Refresh doesn't treat this save as an
			// external change.
			tracepointsTimestamp = FileHelper.GetLastWriteTimeOrDefault(this.tracepointsFile);
		}
		// Preferences are written on every save, regardless of isDirty.
		FileTracker.SavePreferences(preferencesFile);
	}

	internal static TracepointCache CreateFromContext(ProjectContext4 context, string fallbackDirectory)
	{

		HostHelpers.AppServices.ProjectRegistry?.RaiseDebuggerReady();
		// The project's cache folder is preferred, then the fallback; the report folder is
		// resolved separately and gets a TraceReports subfolder.
		String cacheDirectory = ((ProjectInfo2) context).BuildDirectory ?? fallbackDirectory ?? throw new Exception("Failed to determine cache directory");
		return new TracepointCache(Path.Combine(context.ProjectFolder ?? fallbackDirectory ?? throw new Exception("Failed to determine report directory"), "TraceReports"), cacheDirectory);
	}
	internal static TracepointCache CreateFromSettings(VisualGDB.VisualGDBProjectSettings2 settings, IDELevelProjectInfoForBuilding projectInfo, string fallbackDirectory)
	{

		HostHelpers.AppServices.ProjectRegistry?.RaiseDebuggerReady();
		String cacheDirectory = ProjectInfo2.GetBuildDirectory(settings, projectInfo, true) ?? fallbackDirectory ?? throw new Exception("Failed to determine cache directory");
		return new TracepointCache(Path.Combine(PathUtils.GetDirectoryName(settings.SavedFileName) ?? fallbackDirectory ?? throw new Exception("Failed to determine report directory"), "TraceReports"),
			cacheDirectory);
	}
	public void UpdateCache(PersistentTracepointLocation location, CachedTracepointInfo cache)
	{
		lock (records)
		{
			PersistentTracepointCollection.TracepointRecord record;
			// Only existing records are updated; an unknown location is ignored, and an equal
			// cache leaves isDirty unchanged.
			if (records.TryGetValue(location, out record) && !record.Cache.Equals(cache))
			{
				record.Cache = cache;
				isDirty = true;
			}
		}
	}
	public CachedTracepointInfo GetCache(PersistentTracepointLocation location)
	{
		lock (records)
		{
			var r = records.GetOrDefault(location);
			return r?.Cache ?? default(CachedTracepointInfo);
		}
	}
	static bool PathsEqual(string first, string second)
	{
		return HostHelpers.NormalizePath(first, true) == HostHelpers.NormalizePath(second, true);
	}
	public bool ShiftLines(string fileName, LineChange[] adjusters)
	{
		// No file name or no adjusters means nothing can move, and false is returned.
		if (fileName == null || adjusters.IsNullOrEmpty())
		{
			return false;
		}
		var changed = false;
		lock (records)
		{
			var moved = new Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord>();
			foreach (var pair in records)
			{
				if (PathsEqual(pair.Value.Cache.FileName, fileName))
				{
					foreach (var adjuster in adjusters)
					{
						// Cache.Line is a field of the record class and pair.Value is a reference,
						// so the adjusters update the stored record in place while the dictionary
						// is being enumerated; only values change, not keys, so the enumeration
						// stays valid.
						adjuster.AdjustLine(ref pair.Value.Cache.Line);
					}
				}
				string line;
				SourceLocation2 location;
				if (TracepointLocationResolver.TryParseSourceLine(pair.Value.Tracepoint.Location, out location, out line))
				{
					if (PathsEqual(location.FilePath, fileName))
					{
						// Source lines are 1-based but the adjusters work on 0-based numbers, so
						// one is taken off here and added back when the new location is built; a
						// tracepoint on line 10 becomes 9, an adjuster for two inserted lines
						// above makes it 11, and the new location is written for line 12.
						var newLine = location.Line - 1;
						foreach (var adjuster in adjusters)
						{
							adjuster.AdjustLine(ref newLine);
						}
						// A negative line means the lines holding the tracepoint were removed; a
						// null entry marks the record for removal with no re-insert.
						if (newLine < 0)
						{
							moved[pair.Key] = null;
						}
						else if (newLine != location.Line - 1)
						{
							// The location is rebuilt from the new line and the resolved line
							// text, and assigned to the shared record, so the record found under
							// the old key already carries its new location.
							var loc = TracepointLocationResolver.FromSourceLine(new SourceLocation2(location.FilePath, newLine + 1), line);
							pair.Value.Tracepoint.Location = loc;
							moved[pair.Key] = pair.Value;
						}
					}
				}
			}

			// Keys can't change while records is enumerated, so every moved entry is removed first
			// and re-added in a second pass; doing both in one pass could drop a record whose new
			// key equals another moved record's old key.
			if (moved.Count > 0)
			{
				foreach (var entry in moved)
				{
					records.Remove(entry.Key);
				}
				foreach (var entry in moved)
				{
					if (entry.Value != null)
					{
						records[entry.Value.Tracepoint.Location] = entry.Value;
					}
				}
				changed = true;
				// Folder and view data are told of each move; a removed tracepoint maps to the
				// default location, which the folder code treats as invalid and filters out.
				FileTracker.ApplyTracepointMoves(moved.ToOverridingDictionary((p) => p.Key, p => p.Value?.Tracepoint.Location ?? default(PersistentTracepointLocation)));
			}

		}
		if (changed)
		{
			isDirty = true;
		}
		return changed;
	}

}
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session {
    /// <summary>
    /// Represents a tracepoint object that can be stored between session.
    /// </summary>
    public struct PersistentTracepoint
    {
        /// <summary>
        /// Location of the tracepoint.
        /// </summary>
        public PersistentTracepointLocation Location;

        /// <summary>
        /// Determines if the tracepoint is enabled or disabled.
        /// </summary>
        public TracepointState State;

        /// <summary>
        /// List of settings for this tracepoint.
        /// </summary>
        public TraceSettings[] Configuration;

        /// <summary>
        /// Constructs a new PersistentTracepoint object.
        /// </summary>
        /// <param name="location">Location of the tracepoint.</param>
        /// <param name="state">Determines if the tracepoint is enabled or disabled.</param>
        /// <param name="configuration">List of settings for this tracepoint.</param>
        public PersistentTracepoint(PersistentTracepointLocation location, TracepointState state, TraceSettings[] configuration)
        {
            Location = location;
            State = state;
            Configuration = configuration;
        }

        /// <summary>
        /// Determines if the settings of two tracepoints are equivalent.
        /// </summary>
        /// <param name="left">First object to compare.</param>
        /// <param name="right">Second object to compare.</param>
        /// <returns>True if the states are the same and the configurations are stuctrally equal.</returns>
        public static bool AreSettingsEquivalent(PersistentTracepoint left, PersistentTracepoint right)
        {
            if (left.State != right.State)
                return false;

            return TraceSettings.AreEqual(left.Configuration, right.Configuration);
        }

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Location, State);
        }

        /// <summary>
        /// Produces a copy of the current object with a different state.
        /// </summary>
        /// <param name="state">New state.</param>
        /// <returns>Instance of PersistentTracepoint with the new state.</returns>
        public PersistentTracepoint WithState(TracepointState state)
        {
            var r = this;
            r.State = state;
            return r;
        }

        /// <summary>
        /// Produces a copy of the current object with a different location.
        /// </summary>
        /// <param name="loc">New tracepoint location.</param>
        /// <returns>Instance of PersistentTracepoint with the new location.</returns>
        public PersistentTracepoint WithNewLocation(PersistentTracepointLocation loc)
        {
            var ret = this;
            ret.Location = loc;
            return ret;
        }
    }

    /// <summary>
    /// Contains a list of persistent data stored for tracepoints.
    /// </summary>
    public class PersistentTracepointCollection
    {
        /// <summary>
        /// Tracepoint surrogates including the configuration and the persistent cache for each tracepoint.
        /// </summary>
        public PersistentTracepointCollection.TracepointRecord[] Tracepoints;

        /// <summary>
        /// Represents a tracepoint surrogate.
        /// </summary>
        public class TracepointRecord
        {
            /// <summary>
            /// Tracepoint configuration.
            /// </summary>
            public PersistentTracepoint Tracepoint;
                        
            /// <summary>
            /// Persistent information about tracepoint location and line text.
            /// </summary>
            public CachedTracepointInfo Cache;
        }
    }

    /// <summary>
    /// Represents a set of tracepoints exported to an XML file.
    /// </summary>
    public class ExportedTracepointSet : PersistentTracepointCollection
    {
        /// <summary>
        /// Tracepoint organization at the time of the export.
        /// </summary>
        public TraceViewingPreferences.VirtualTracepointFolder RootFolder;

        /// <summary>
        /// List of customized tracepoint names at the time of the export.
        /// </summary>
        public TraceViewingPreferences.TracepointCustomizationRecord[] Customization;
    }

    /// <summary>
    /// Represents cached information about a tracepoint.
    /// </summary>
    public struct CachedTracepointInfo
    {
        /// <summary>
        /// User-edited name of the tracepoint.
        /// </summary>
        public string UserFriendlyName;

        /// <summary>
        /// Icon ID.
        /// </summary>
        public int Icon;

        /// <summary>
        /// Full path to the file where the tracepoint was defined.
        /// </summary>
        public string FileName;

        /// <summary>
        /// Line where the tracepoint was set.
        /// </summary>
        public int Line;

        /// <summary>
        /// Creates a new cached tracepoint object from individual components.
        /// </summary>
        /// <param name="userFriendlyName">User-edited tracepoint name.</param>
        /// <param name="icon">Icon ID.</param>
        /// <param name="location">Location in the source code.</param>
        public CachedTracepointInfo(string userFriendlyName, int icon, FileAndLine location)
        {
            UserFriendlyName = userFriendlyName;
            Icon = icon;
            FileName = location.File;
            Line = location.Line;
        }
    }

    /// <summary>
    /// Represents user preferences regarding the viewing of the logged traces.
    /// </summary>
    public class TraceViewingPreferences
    {
        /// <summary>
        /// Unsorted array of favorite data items.
        /// </summary>
        public TraceViewingPreferences.FavoriteDataItem[] FavoriteDataItems;
        /// <summary>
        /// Unsorted array of remembered data viewer node states.
        /// </summary>
        public TraceViewingPreferences.DataViewerNodeRecord[] ViewerNodes;
        /// <summary>
        /// Unsorted array of remembered data viewer types.
        /// </summary>
        public TraceViewingPreferences.DataViewerTypeRecord[] ViewerTypes;
        /// <summary>
        /// Virtual folder list.
        /// </summary>
        public TraceViewingPreferences.VirtualTracepointFolder[] VirtualFolders;
        public TraceViewingPreferences.TracepointCustomizationRecord[] Tracepoints;
        /// <summary>
        /// Represents a virtual folder containing tracepoints.
        /// </summary>
        public struct VirtualTracepointFolder
        {
            /// <summary>
            /// Name of the folder.
            /// </summary>
            public string Name;

            /// <summary>
            /// Tracepoints stored in the folder.
            /// </summary>
            public PersistentTracepointLocation[] Tracepoints;
            public TraceViewingPreferences.VirtualTracepointFolder[] Subfolders;
            public bool IsCollapsed;

            /// <summary>
            /// Rewrites each stored location through the move map and recurses into subfolders;
            /// entries that map to an invalid location are dropped, and the array is rebuilt only
            /// when at least one was invalidated.
            /// </summary>
            public void ApplyTracepointMoveRecords(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> dict)
            {
                if (Tracepoints != null)
                {
	                bool r = false;
                    for (int i = 0; i < Tracepoints.Length; i++)
                    {
	                    if (dict.TryGetValue(Tracepoints[i], out var ae))
	                    {
		                    Tracepoints[i] = ae;
		                    if (!ae.IsValid)
		                    {
			                    r = true;
		                    }
	                    }
                    }
                    if (r)
                    {
	                    Tracepoints = Tracepoints.ArrayWhere((t) => t.IsValid);
                    }
                }

                if (Subfolders != null)
                {
                    for (int i = 0; i < Subfolders.Length; i++)
                    {
                        Subfolders[i].ApplyTracepointMoveRecords(dict);
                    }
                }
            }
        }
        public struct DataViewerNodeRecord
        {
            public string QualifiedID;
            public bool? IsExpanded;
            public string ViewID;
            public bool IsFavorite;
        }
        public struct DataViewerTypeRecord
        {
            public string Name;
            public string ViewID;
        }
        public struct FavoriteDataItem
        {
            public string QualifiedID;
        }

        public struct TracepointCustomizationRecord
        {
            public PersistentTracepointLocation Location;
            public string NameOverride;
        }
    }

}
