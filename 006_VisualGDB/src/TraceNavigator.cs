/*
 * Opens stored trace events and steps through them forward or backward, either over every event in
 * serial order or only over the events of chosen tracepoints. NavigateTo picks the cursor from the
 * kind of target and starts it at the given event. Each cursor locks on the session's sync object,
 * reads records through ITraceSession and wraps each hit in a StoredTraceEvent. That event fetches
 * its data, tracepoint and user notes from the session on each access. SourceFileSnapshot writes
 * and reads a file id with its contents, and StoredTracepoint holds a schema and a source
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDBExtensibility;

static class TraceNavigator
{
	/// <summary>
	/// Ceiling division with a floor of 1: count 10 with shares of 4 gives (10+3)/4 = 3, and count
	/// 0 gives 0, which is raised to 1. lengthOfOneShare must be positive.
	/// </summary>
	public static int DivideRoundUp(int count, int lengthOfOneShare)
	{
		count = (count + lengthOfOneShare - 1) / lengthOfOneShare;
		if (count == 0)
			count = 1;
		return count;
	}

	public static ITraceEvent CreateEvent(ITraceSession session, int index)
	{
		// ReadRecord returns the record and reports its data size separately; the size is narrowed
		// to int for the event.
		var record = session.ReadRecord(index, out long dataSize);
		return new StoredTraceEvent(session, index, record, (int)dataSize);
	}

	internal static IIndexedSource NavigateTo(ITraceSession session, TraceTargetBase navigationTarget, ITraceEvent navigationSource)
	{
		// A non-null source that is not a StoredTraceEvent belonging to this same session is
		// rejected.
		if (navigationSource != null && (navigationSource as StoredTraceEvent)?.Source != session)
			throw new Exception("Cannot navigate to event from a different source");
		switch (navigationTarget)
		{
			case TraceTargetBase.TimeNavigationTarget time:
				// A start serial of -1 means no current event, so the first step goes to the first
				// or last event, depending on direction.
				return new SequentialTraceCursor(session, navigationSource?.SerialNumber ?? -1);
			case TraceTargetBase.TracepointNavigationTarget selectedTracepoints:
				{
					// Only tracepoints that implement ITracepointRange are kept. If none remain,
					// navigation throws instead of building an empty filter.
					var mapped = selectedTracepoints.Tracepoints.EnsureNotNull().OfType<ITracepointRange>().ToArray();
					if (mapped.IsNullOrEmpty())
						throw new Exception("No tracepoints selected");
					return new FilteredTraceCursor(session, mapped, navigationSource?.SerialNumber ?? -1);
				}
			default:
				throw new Exception("Invalid trace step request");
		}
	}

	public class SourceFileSnapshot
	{
		public readonly string FileId;
		public readonly byte[] Contents;
		public readonly int Revision;

		public SourceFileSnapshot(string fileId, byte[] contents, int revision)
		{
			Revision = revision;
			FileId = fileId;
			Contents = contents;
		}

		public SourceFileSnapshot(string label, BinaryPayload payload, int revision)
		{
			Revision = revision;
			// The payload's own name takes precedence, and the label is used only when the name is
			// null.
			FileId = payload.Name ?? label;
			Contents = payload.Data;
		}

		/// <summary>
		/// Fields are read in the same order that Write emits them: id string, int length, then
		/// that many bytes.
		/// </summary>
		internal static SourceFileSnapshot Read(ref ArchiveSource r, int revision)
		{
			var fileId = r.GetString();
			int len = r.ReadInt();
			var data = r.Read(len).NullIfEmpty();
			return new SourceFileSnapshot(fileId, data, revision);
		}

		internal void Write(BinaryDataWriter writer)
		{
			writer.WriteString(FileId);
			// Null contents are written as length 0 with no bytes, so Read still finds a
			// well-formed length prefix.
			writer.WriteInt(Contents?.Length ?? 0);
			if (Contents != null)
				writer.Write(Contents);
		}
	}

	public abstract class StoredTracepoint : IStoredPhysicalTracepoint
	{
		public abstract ITracepointInfo2 LogicalTracepoint { get; }

		public TraceItemNode[] Schema => schema;

		/// <summary>
		/// Without a snapshot, the location has a null file id but still carries the line.
		/// </summary>
		public FileAndLine SourceLocation => new FileAndLine(sourceFile?.FileId, sourceLine);

		public byte[] OriginalFileContents => sourceFile?.Contents;
		readonly TraceItemNode[] schema;
		protected readonly SourceFileSnapshot sourceFile;
		protected readonly int sourceLine;
		protected readonly int tracepointIndex;
		public int EventCount { get; protected set; }
		public long DataCollected { get; protected set; }

		public StoredTracepoint(int tracepointIndex, TraceItemNode[] schema, SourceFileSnapshot sourceFile, int sourceLine)
		{
			this.tracepointIndex = tracepointIndex;
			this.schema = schema;
			this.sourceFile = sourceFile;
			this.sourceLine = sourceLine;
		}
	}

	/// <summary>
	/// Keeps only the record, its serial and its size. Tracepoint, data and notes are looked up
	/// from the session on every access.
	/// </summary>
	class StoredTraceEvent : NotifyPropertyChangedImpl, ITraceEvent
	{
		public readonly ITraceSession Source;
		TraceEventRecord record;
		readonly int dataSize;
		readonly int index;

		public StoredTraceEvent(ITraceSession session, int index, TraceEventRecord record, int dataSize)
		{
			this.Source = session;
			this.record = record;
			this.dataSize = dataSize;
			this.index = index;
		}

		public IStoredPhysicalTracepoint Tracepoint => Source.GetTracepoint(record.TraceIndex);
		public byte[] Data => Source.ReadData(record.DataOffset, dataSize);
		public int SerialNumber => index;
		public int LocalSerialNumber => record.Index;
		public int DataSize => dataSize;
		public TimeSpan ProcessingTimestamp => TimeSpan.FromMilliseconds(record.ProcessingTimestamp);

		public bool IsFavorite
		{
			// The getter passes create=false so that reading never adds a description entry. The
			// setter passes true so that one is created on the first write.
			get => Source.GetEventDescription(SerialNumber, false)?.IsFavorite == true;
			set
			{
				Source.GetEventDescription(SerialNumber, true).IsFavorite = value;
				OnPropertyChanged(nameof(IsFavorite));
			}
		}

		public string UserFriendlyName
		{
			// Name precedence is the user's description, then the renamer's override, then the
			// tracepoint's label.
			get => Source.GetEventDescription(SerialNumber, false)?.Description ?? Source?.Renamer?.GetTracepointNameOverride(Tracepoint.LogicalTracepoint) ?? Tracepoint.LogicalTracepoint?.Label;
			set
			{
				Source.GetEventDescription(SerialNumber, true).Description = value.NullIfEmpty();
				OnPropertyChanged(nameof(UserFriendlyName));
			}
		}

		public override string ToString() => $"#{SerialNumber}";

		public override bool Equals(object obj) => obj is StoredTraceEvent o && SerialNumber == o.SerialNumber && Source == o.Source && record.Equals(o.record) && dataSize == o.dataSize && ProcessingTimestamp.Equals(o.ProcessingTimestamp);

		/// <summary>
		/// Combines the same fields that Equals compares, so equal events hash alike.
		/// </summary>
		public override int GetHashCode() => unchecked(((((912928627 * -1521134295 + EqualityComparer<ITraceSession>.Default.GetHashCode(Source)) * -1521134295 + record.GetHashCode()) * -1521134295 + dataSize.GetHashCode()) * -1521134295 + SerialNumber.GetHashCode()) * -1521134295 + ProcessingTimestamp.GetHashCode());
	}

	class SequentialTraceCursor : IIndexedSource, IEventSource
	{
		readonly ITraceSession session;
		readonly object sync;
		int curIndex;

		public ITraceEvent CurrentEvent { get; private set; }

		public SequentialTraceCursor(ITraceSession session, int curIndex)
		{
			this.session = session;
			sync = session.SyncRoot ?? new object();
			this.curIndex = curIndex;
		}

		/// <summary>
		/// Returns the session's total event count, not the cursor's position.
		/// </summary>
		public int Index
		{
			get
			{
				lock (sync)
					return session.TotalEvents;
			}
		}

		public ITraceEvent FindEvent(ToggleState2 direction)
		{
			lock (sync)
			{
				int ind;
				// With no position, Off starts at serial 0 and On starts at the last event.
				// Otherwise Off steps +1 and On steps -1; for example, curIndex 5 with Off reads
				// 6.
				ind = (curIndex < 0 ? direction == ToggleState2.Off ? 0 : session.TotalEvents - 1 : curIndex + (direction == ToggleState2.Off ? 1 : -1));
				var e = session.ReadRecord(ind, out long dataSize);
				// Running past either end clears CurrentEvent but keeps curIndex, so a later step
				// in the opposite direction resumes from the last valid event.
				if (!e.IsValid)
				{
					CurrentEvent = null;
					return null;
				}
				curIndex = ind;
				return CurrentEvent = new StoredTraceEvent(session, curIndex, e, (int)dataSize);
			}
		}
	}

	/// <summary>
	/// Holds one TracepointCursor per selected tracepoint. Each step asks every cursor for its
	/// nearest serial beyond the current one and takes the closest across all of them.
	/// </summary>
	class FilteredTraceCursor : IIndexedSource, IEventSource
	{
		readonly ITraceSession session;
		object sync;
		TracepointCursor[] searchers;

		public ITraceEvent CurrentEvent { get; private set; }

		int initialSearchIndex = -1;

		public FilteredTraceCursor(ITraceSession session, ITracepointRange[] tracepoints, int initialSearchIndex)
		{
			this.session = session;
			this.sync = session.SyncRoot ?? new object();
			this.searchers = tracepoints.ArraySelect(x => new TracepointCursor(x));
			// Each searcher is positioned near the start serial. A searcher that lands exactly on
			// it supplies the initial CurrentEvent.
			if (initialSearchIndex >= 0)
			{
				for (int i = 0; i < searchers.Length; i++)
				{
					int ind = searchers[i].ResolveSerial(session, initialSearchIndex);
					if (ind == initialSearchIndex)
					{
						long size;
						var entry = searchers[i].LoadRecord(session, MatchKind.Exact, ind, out size);
						if (entry.IsValid)
							CurrentEvent = new StoredTraceEvent(session, initialSearchIndex, entry, (int)size);
					}
				}
				this.initialSearchIndex = initialSearchIndex;
			}
		}

		public int Index
		{
			get
			{
				lock (sync)
				{
					if (searchers.IsNullOrEmpty())
						return session.TotalEvents;
					// Counts only events of the selected tracepoints; the session total is used
					// when there are none.
					return searchers.Sum(x => x.Tracepoint2.EventCount);
				}
			}
		}

		public ITraceEvent FindEvent(ToggleState2 direction)
		{
			lock (sync)
			{
				int i = initialSearchIndex;
				// Without a start, backward search targets TotalEvents so every serial qualifies,
				// and forward search uses -1 so that serial 0 qualifies.
				if (i < 0 && direction == ToggleState2.On)
					i = session.TotalEvents;
				int selectedIndex = -1;
				var bestDirection = MatchKind.Exact;
				// minSize is the best serial found so far, with -1 meaning none. It is shared
				// across searchers, so a later searcher wins only if it is strictly closer.
				int minSize = -1;
				for (int j = 0; j < searchers.Length; j++)
				{
					if (searchers[j].TryAdvance(session, i, direction, ref bestDirection, ref minSize))
						selectedIndex = j;
				}
				if (selectedIndex < 0)
					return CurrentEvent = null;
				var entry = searchers[selectedIndex].LoadRecord(session, bestDirection, minSize, out long fileSize);
				if (!entry.IsValid)
					return CurrentEvent = null;

				// The serial that was found becomes the reference for the next step.
				initialSearchIndex = minSize;
				return CurrentEvent = new StoredTraceEvent(session, minSize, entry, (int)fileSize);
			}
		}

		/// <summary>
		/// A mutable struct kept in an array. Calls through searchers[i] update the array element
		/// in place, which preserves ind and the cached entry between steps.
		/// </summary>
		struct TracepointCursor
		{
			public readonly ITracepointRange Tracepoint2;
			int ind;
			TraceEventRecord entry;
			long lastFileSize;

			public TracepointCursor(ITracepointRange tracepoint)
			{
				Tracepoint2 = tracepoint;
				ind = -1;
				// NextSerial -1 marks that no record is loaded yet; TryAdvance checks for this.
				entry = new TraceEventRecord { NextSerial = -1 };
				lastFileSize = 0;
			}

			public int ResolveSerial(ITraceSession session, int initialSearchIndex)
			{
				// A tracepoint with no events leaves ind at -1.
				if (Tracepoint2.EventCount != 0)
				{
					if (initialSearchIndex >= Tracepoint2.LastSerial)
						ind = Tracepoint2.LastSerial;
					else if (initialSearchIndex <= Tracepoint2.FirstSerial)
						ind = Tracepoint2.FirstSerial;
					else
					{
						var cnt = session.TracepointCount;
						int curTraverse;
						if (cnt == 0)
							curTraverse = Tracepoint2.FirstSerial;
						else
							curTraverse = Tracepoint2.LocateIndex(initialSearchIndex / cnt);
						for (; ; )
						{
							var it = session.ReadRecord(curTraverse, out lastFileSize);
							if (!it.IsValid)
								break;
							if (curTraverse == initialSearchIndex || it.NextSerial > initialSearchIndex)
							{
								entry = it;
								ind = curTraverse;
								break;
							}
							else
								curTraverse = it.NextSerial;
						}
					}
				}

				return ind;
			}

			public override string ToString()
			{
				return $"{entry.PreviousSerial} <= {ind} => {entry.NextSerial}";
			}

			public bool TryAdvance(ITraceSession session, int targetInd, ToggleState2 direction, ref MatchKind bestDirection, ref int minSize)
			{
				bool FoundSomething = false;
				// If the cursor was never positioned, it uses a synthetic entry whose previous
				// serial is LastSerial and whose next is FirstSerial. Backward search can then
				// pick the last event and forward search the first.
				if (entry.NextSerial < 0)
				{
					if (ind < 0)
					{
						entry = new TraceEventRecord(){PreviousSerial = Tracepoint2.LastSerial, NextSerial = Tracepoint2.FirstSerial};
					}
					else
					{
						var updated = session.ReadRecord(ind, out lastFileSize);
						if (!updated.IsValid)
							return false;
						entry = updated;
					}
				}

				// The previous, current and next serials each compete. The MatchKind of the winner
				// tells LoadRecord whether the cached entry can be reused.
				FoundSomething |= SelectDirection(entry.PreviousSerial, targetInd, direction, MatchKind.Start2, ref bestDirection, ref minSize);
				FoundSomething |= SelectDirection(this.ind, targetInd, direction, MatchKind.Exact, ref bestDirection, ref minSize);
				FoundSomething |= SelectDirection(entry.NextSerial, targetInd, direction, MatchKind.End, ref bestDirection, ref minSize);
				return FoundSomething;
			}

			private bool SelectDirection(int index, int targetInd, ToggleState2 direction, MatchKind testedDirection, ref MatchKind bestDirection, ref int minSize)
			{
				// Off keeps the smallest serial above the target and On keeps the largest below
				// it; negative serials are ignored. With target 10 and candidates 8, 10 and 12,
				// forward picks 12 (End) and backward picks 8 (Start2).
				if (direction == ToggleState2.Off)
				{
					if (index >= 0 && index > targetInd && (index < minSize || minSize < 0))
					{
						minSize = index;
						bestDirection = testedDirection;
						return true;
					}
				}
				else
				{
					if (index >= 0 && index < targetInd)
					{
						if ((index > minSize || minSize < 0))
						{
							minSize = index;
							bestDirection = testedDirection;
							return true;
						}
					}
				}
				return false;
			}

			public TraceEventRecord LoadRecord(ITraceSession session, MatchKind direction, int changedIndex, out long fileSize)
			{
				// An Exact match with a valid cached entry reuses it and its size. Otherwise the
				// record is read and the cursor moves to it. A failed read leaves the state
				// unchanged and returns default.
				if (direction != MatchKind.Exact || !entry.IsValid)
				{
					var res = session.ReadRecord(changedIndex, out fileSize);
					if (!res.IsValid)
						return default;
					entry = res;
					lastFileSize = fileSize;
					ind = changedIndex;
				}
				else
					fileSize = lastFileSize;
				return entry;
			}
		}

		enum MatchKind
		{
			Start2,
			Exact,
			End,
		};
	}

	/// <summary>
	/// Serial bounds and event count of one tracepoint's events. LocateIndex supplies the starting
	/// serial for the forward walk in ResolveSerial.
	/// </summary>
	public interface ITracepointRange
	{
		int FirstSerial { get; }
		int LastSerial { get; }
		int EventCount { get; }
		int LocateIndex(int index);
	}

	public interface ITraceSession
	{
		int TotalEvents { get; }
		TraceEventRecord ReadRecord(int index, out long dataSize);
		IStoredPhysicalTracepoint GetTracepoint(int tpIndex);
		byte[] ReadData(long offset, int size);
		int TracepointCount { get; }
		/// <summary>
		/// May be null, in which case each cursor locks on its own object.
		/// </summary>
		object SyncRoot { get; }
		TraceEventDescription GetEventDescription(int eventIndex, bool create);
		ITracepointRenamer Renamer { get; }
	}
}
