/*
 * Tracks a set of debug-symbol units, each backed by a download source, and loads their symbols
 * and DWARF readers on demand. BeginUnit creates a TrackedUnit and runs Transition. Transition
 * swaps in a fresh LoadState, asks the registered message channels what load level they want, and
 * takes a handle through AcquireHandle. It then updates the shared units list and EventSequence
 * and hands the handle to every channel. A LoadState is reference-counted: the unit holds one
 * reference and each lease from AcquireHandle holds another, so a reader stays open while any
 * lease lives, even after the unit swaps states. Symbols come from an on-disk cache file when that
 * loads, otherwise from parsing the source and saving the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows.Interop;
using MeldeTia;
using MeldeTia.Tools;

public class BuildCache : ReportingBase, IUnitContainer, IDisposable
{
	const int MaxDefferedDALinks = 1000;
	public readonly DiagnosticSink sink;

	private int eventSequence;
	public int EventSequence { get { return eventSequence; } private set { eventSequence = value; } }

	/// <summary>
	/// Shared across threads. Transition, ApplyActivation, UnitsSnapshot and FindByTag lock the
	/// list itself before reading or changing it.
	/// </summary>
	private List<TrackedUnit> units = new List<TrackedUnit>();
	public OperationStatusReporter StatusReporter { get => statusReporter; }
	private readonly OperationStatusReporter statusReporter = new OperationStatusReporter();
	/// <summary>
	/// Transition copies these under this lock before calling out, so channels can be added while a
	/// notification is running.
	/// </summary>
	private List<IMessageChannel> handlers = new List<IMessageChannel>();
	public IUnitSnapshot[] UnitsSnapshot
	{
		get
		{
			// Returns a copy so callers can enumerate it without holding the lock.
			lock(units)
				return units.ToArray();
		}
	}

	public BuildCache(DiagnosticSink sink)
	{
		this.sink = sink;
		StatusReporter.DebugLineHandler += sink.ReportMessage;
	}


	public void AddHandler(IMessageChannel handler)
	{
		lock (handlers)
			handlers.Add(handler);
	}

	/// <summary>
	/// The unit only enters units through the Attach branch inside Transition. With a non-null
	/// config, channels are told Loaded, not Added.
	/// </summary>
	public ICommandSink BeginUnit(IDownloadSource source, CommandRequest config, UnitOptions options, object tag = null)
	{
		var coreHandler = new TrackedUnit(this, source, options, tag);
		coreHandler.Transition(config, TrackedUnit.UnitTransition.Attach);

		return coreHandler;
	}

	public void Dispose()
	{
		foreach (var unit in units)
			unit?.Dispose();
		StatusReporter.Dispose();
	}

	/// <summary>
	/// Acquiring a handle and disposing it at once forces a load. Write requests full symbols and
	/// None a basic load, so enabling upgrades every unit to full debug information.
	/// </summary>
	public void ApplyActivation(bool enable)
	{
		TrackedUnit[] snapshot;
		// Taking a snapshot lets the loads, which can be slow, run without holding the units lock.
		lock (units)
			snapshot = units.ToArray();

		foreach (var unit in snapshot)
		{
			using (unit.AcquireHandle(enable ? ConnectionFlags2.Write : ConnectionFlags2.None))
			{
			}
		}
	}

	public class TrackedUnit : IDisposable, ICommandSink, IUnitSnapshot
	{
		private class LoadState
		{
			private readonly TrackedUnit unit;
			private readonly CommandRequest config;

			private bool requested;
			private DwarfReader reader;
			private SymbolCache2 symbols;
			private bool fullyLoaded;
			private DateTime timestamp;
			private DateTime lastCheck;

			/// <summary>
			/// Starts at 1 for the owning TrackedUnit's reference. Each CreateLease adds one and
			/// each Release removes one, and the reader is disposed when the count reaches zero.
			/// </summary>
			int refCnt = 1;

			public LoadState(TrackedUnit unit, CommandRequest config)
			{
				this.unit = unit;
				this.config = config;
				requested = config != null;
			}

			public void Release()
			{
				if (Interlocked.Decrement(ref refCnt) == 0)
					ActionDisposable.DisposeAndClear(ref reader);
			}

			public void EnsureLoaded(ConnectionFlags2 flags)
			{
				// A Read flag means the caller wants no loading, so nothing is loaded and any
				// existing reader is kept as it is.
				if ((flags & ConnectionFlags2.Read) != 0)
				{
					return;
				}
				bool fullRequested = (flags & ConnectionFlags2.Write) != 0;
				// Locking on the state serializes concurrent loads for the same config, so one
				// caller does the work and later callers find IsUpToDate true.
				lock (this)
				{
					if (IsUpToDate(fullRequested))
					{
						return;
					}
					using (var progress = unit.cache.StatusReporter.BeginTrackingProgress($"Loading {unit.source.Url}...", null, 0))
					{
						symbols = unit.LoadSymbols(progress, fullRequested, config?.SectionAddresses);
						NamedAddress[] addresses = config?.SectionAddresses;
						// When the loaded symbols carry records, their names and addresses replace
						// the config's section addresses as the list given to the reader.
						if (symbols.TryGetSymbols(out SymbolRecord[] records))
						{
							addresses = records.ArraySelect(r => new NamedAddress(r.Name, r.Address));
						}
						ObjectFile.LoadOptions loadOptions = ObjectFile.LoadOptions.Streamed;
						if ((unit.Options & UnitOptions.TrackChanges) != 0)
						{
							loadOptions = ObjectFile.LoadOptions.InMemory;
						}
						timestamp = unit.source.GetTimestamp();
						lastCheck = DateTime.Now;
						// The reader survives an upgrade from basic to full symbols. IsUpToDate
						// clears it only when the source timestamp changes, so it is rebuilt only
						// then.
						if (reader == null)
						{
							reader = new DwarfReader(unit.source.OpenStream(progress), loadOptions, true, addresses);
						}
						fullyLoaded = fullRequested;
					}
				}
			}

			private bool IsUpToDate(bool fullRequested)
			{
				// Example: basic symbols are loaded and a Write request arrives; fullRequested is
				// true and fullyLoaded false, so a full reload runs.
				if (symbols == null || (fullRequested && !fullyLoaded))
				{
					return false;
				}
				// Sources without TrackChanges are never rechecked. Otherwise the timestamp is looked at
				// no more often than every MaxDefferedDALinks interval since the last check.
				if ((unit.Options & UnitOptions.TrackChanges) == 0 || !DateTimeExtensions.HasElapsed(lastCheck, MaxDefferedDALinks))
				{
					return true;
				}
				if (unit.source.GetTimestamp() == timestamp)
				{
					lastCheck = DateTime.Now;
					return true;
				}
				// The timestamp changed, so the reader is dropped and EnsureLoaded builds a new
				// one from the changed source.
				ActionDisposable.DisposeAndClear(ref reader);
				return false;
			}

			public void MarkUnrequested()
			{
				requested = false;
			}

			public Lease CreateLease()
			{
				Interlocked.Increment(ref refCnt);
				return new Lease(this);
			}

			public class Lease : ISessionContext, IDisposable
			{
				LoadState state;

				public LoadState State => state;

				public Lease(LoadState owner) => state = owner;
				public IUnitSnapshot Config => state.unit;

				public SymbolCache2 Output => state.symbols;

				public DwarfReader Context { get; private set; }

				public DateTime StartTime => state.timestamp;
				int locked = 0;

				public void Dispose()
				{
					// Exchanging locked to zero and state to null makes a second Dispose do
					// nothing, so the monitor is exited and the reference released at most once.
					if (Interlocked.Exchange(ref locked, 0) != 0)
						if (Context != null)
							Monitor.Exit(Context);
					(Interlocked.Exchange(ref state, null))?.Release();
				}

				internal void Lock()
				{
					// Holds the reader's monitor until Dispose, giving the lease holder exclusive
					// use of Context. If the state has no reader, nothing is locked and Context
					// stays null.
					Context = state.reader;
					if (Context != null)
					{
						locked = 1;
						Monitor.Enter(Context);
					}
				}
			}
		}

		public readonly IDownloadSource source;
		private readonly UnitOptions options;
		private readonly object tag;
		private LoadState state;
		private readonly BuildCache cache;

		public UnitOptions Options => options;
		public object Tag => tag;
		public string Name => source.Url;
		public string Path => source.FileName;

		object dbgInvokeSync = new object();

		public TrackedUnit(BuildCache cache, IDownloadSource source, UnitOptions options, object tag = null)
		{
			this.cache = cache;
			// Starts with an unrequested empty state, so handles can be taken before the first
			// config arrives.
			state = new LoadState(this, null);
			this.source = source;
			this.options = options;
			this.tag = tag;
		}

		public void Dispose()
		{
			LoadState previous;
			// Swapping the state out under dbgInvokeSync stops AcquireHandle from leasing it
			// afterwards. Leases already handed out keep the reader alive until they are disposed.
			lock (dbgInvokeSync)
				previous = Interlocked.Exchange(ref state, null);
			previous?.Release();
		}
		void ICommandSink.Reset()
		{
			Transition(null, UnitTransition.Detach);
		}

		public override string ToString()
		{
			return Name;
		}

		public ISessionContext AcquireHandle(ConnectionFlags2 flags = ConnectionFlags2.None)
		{
			LoadState.Lease lease;
			lock (dbgInvokeSync)
			{
				// State is null once the unit is disposed; the caller then gets a null handle,
				// which a using statement accepts.
				lease = state?.CreateLease();
			}
			if (lease == null)
			{
				return lease;
			}
			try
			{
				lease.State.EnsureLoaded(flags);
				if ((flags & ConnectionFlags2.Execute) != 0)
				{
					lease.Lock();
				}
				return lease;
			}
			catch
			{
				// If loading or locking fails, the lease is disposed so the reference count is not
				// left raised.
				lease.Dispose();
				throw;
			}
		}


		private SymbolCache2 LoadSymbols(IProgressReporter2 progress, bool full, NamedAddress[] knownAddresses)
		{
			Options2 readOptions = Options2.Flag2;
			CacheFlags cacheFlags = CacheFlags.Basic;
			if (full)
			{
				readOptions |= Options2.Flag1 | Options2.Flag4;
				cacheFlags |= CacheFlags.DebugInfo;
				cacheFlags |= CacheFlags.FrameIndex;
			}
			var age = source.GetTimestamp();
			var cacheTimestamp = age.ToFileTimeUtc();
			// Checksum is used as the cache file path. When it is null, caching is skipped and
			// symbols are always parsed from the source.
			string cachePath = source.Checksum;
			if (cachePath != null)
			{
				try
				{
					using (var cacheStream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						progress?.ReportProgress("Loading cache...");
						// The source timestamp and flags go to Load. A load that throws is
						// reported and falls through to a fresh parse.
						return SymbolCache2.Load(cacheStream, cacheTimestamp, readOptions, cacheFlags, knownAddresses);
					}
				}
				catch (Exception ex)
				{
					cache?.sink.ReportException(ex, "failed to load " + cachePath);
				}
			}
			using (var reader = new DwarfReader(source.OpenStream(progress), null, true, knownAddresses))
			{
				progress?.ReportProgress("Loading " + Name + "...");
				var symbols = reader.BuildCombinedSymbols(readOptions, cacheFlags, ReadOptions.Default, cache.sink, new DwarfReportHandler(Name, progress, cache.sink));
				if (cachePath != null)
				{
					// An aborted parse is not saved, so a partial result never becomes the cache
					// file.
					if (!(progress?.AbortRequested ?? false))
					{
						try
						{
							using (var cacheStream = new FileStream(cachePath, FileMode.Create, FileAccess.ReadWrite))
							{
								symbols.Save(cacheStream, cacheFlags, cacheTimestamp);
							}
						}
						catch (Exception ex)
						{
							// A failed save is only reported; the parsed symbols are still
							// returned.
							cache?.sink.ReportException(ex, "failed to build " + cachePath);
						}
					}
				}

				return symbols;
			}
		}

		public void Handle(CommandRequest config)
		{
			Transition(config, UnitTransition.Reopen);
		}

		public enum UnitTransition
		{
			Reopen,
			Attach,
			Detach,
		}
		public void Transition(CommandRequest config, UnitTransition transition)
		{
			LoadState previous = null;
			lock (dbgInvokeSync)
			{
				// A null config keeps the current state but marks it unrequested, while a non-null
				// config replaces it. The old state is released outside the lock, so its reader
				// can be disposed without holding dbgInvokeSync.
				if (config == null)
				{
					if (state != null)
						state.MarkUnrequested();
				}
				else
					previous = Interlocked.Exchange(ref state, new LoadState(this, config));
			}
			previous?.Release();
			ConnectionFlags2 pl = ConnectionFlags2.Read;
			ChannelContext ff;
			// Example: Attach with a config reports Loaded, Attach with null reports Added, Detach
			// with null reports Removed, and Reopen with null reports Unloaded.
			if (config != null)
				ff = ChannelContext.Loaded;
			else if (transition == UnitTransition.Attach)
				ff = ChannelContext.Added;
			else if (transition == UnitTransition.Detach)
				ff = ChannelContext.Removed;
			else
				ff = ChannelContext.Unloaded;
			IMessageChannel[] array;
			lock (cache.handlers)
				array = cache.handlers.ToArray();
			// Only a reopen with a config asks the channels for flags. Each answer with full
			// Write adds Write, and any answer lacking Read clears Read so the session loads
			// symbols.
			if (ff == ChannelContext.Loaded || ff == ChannelContext.Reloaded)
				foreach (var item in array)
				{
					ConnectionFlags2 onCreating = item.Send(this, ff);
					if ((onCreating & ConnectionFlags2.Write) == ConnectionFlags2.Write)
					{
						pl |= ConnectionFlags2.Write;
					}
					if ((onCreating & ConnectionFlags2.Read) == 0)
					{
						pl &= ~ConnectionFlags2.Read;
					}
				}
			try
			{
				// The handle stays open while channels receive it, so they see the loaded reader.
				// Units and EventSequence change before any channel is notified.
				using (var session = AcquireHandle(pl))
				{
					if (transition == UnitTransition.Attach)
						lock (cache.units)
							cache.units.Add(this);
					if (transition == UnitTransition.Detach)
						lock (cache.units)
							cache.units.Remove(this);

					cache.EventSequence++;
					foreach (var item in array)
						item.Receive(session, ff);
				}
			}
			catch (Exception)
			{
			}
			// Exceptions from loading or from a channel are swallowed above, so a Detach always
			// reaches Dispose.
			if (transition == UnitTransition.Detach)
				Dispose();
		}
	}

	private class DwarfReportHandler : IDwarfReporter
	{
		private IProgressReporter2 reporter;
		private string unitName;
		private string shortName;
		private DiagnosticSink sink;

		public DwarfReportHandler(string unitName, IProgressReporter2 reporter, DiagnosticSink sink)
		{
			this.reporter = reporter;
			this.sink = sink;
			this.unitName = unitName;
			shortName = PathUtils.GetFileName(unitName);
		}

		public IProjectNotifier OnUnitProgress(DebugEntry entry, int index, int count, ref bool abort)
		{
			// Example: index 3 of count 12 reports 0.25. A count of 0 reports null instead of
			// dividing.
			abort = reporter?.AbortRequested ?? false;
			if (reporter != null)
				reporter.ReportProgress($"Analyzing {shortName}...", count == 0 ? (double?)null : (double)index / count);
			(reporter as IDebugLogSink)?.ReportDebugLine($"Processing compilation unit #{index}/{count} @0x{entry.Offset:x8}...");
			return null;
		}

		public bool OnParseError(DebugEntry entry, Exception ex)
		{
			sink.ReportException(ex, "failed to parse DWARF TU symbols in " + unitName);
			// Returns true for every parse error once it has been reported.
			return true;
		}

		public void Report(string line)
		{
			(reporter as IDebugLogSink)?.ReportDebugLine(line);
		}
	}

	public class UnitEventArgs : EventArgs
	{
		public readonly TrackedUnit Unit;
		public bool Flag;
		public UnitEventArgs(TrackedUnit unit, bool flag)
		{
			Unit = unit;
			Flag = flag;
		}
	}

	/// <summary>
	/// Returns the first unit whose tag is an instance of Tag, or null when none matches.
	/// </summary>
	public TrackedUnit FindByTag<Tag>()
	{
		lock (units)
			return units.FirstOrDefault(unit => unit.Tag is Tag);
	}
}
