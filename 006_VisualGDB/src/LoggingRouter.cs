/*
 * Routes log entries from loggers to one process-wide sink, holding records passed to Dispatch in
 * a buffer while no sink is set. Initialize swaps in a sink and flushes that buffer into it.
 * AddListener and SetBulkActiveVerboseDisplayRequest wrap the current sink in a SinkList that fans
 * each entry out to several receivers. The Log and LogException methods drop entries while no sink
 * is set.
 */
using System;
using System.Collections.Generic;

public static class LoggingRouter
{
	public class DebugLog : IDisposable
	{
		/// <summary>
		/// Captured once in the constructor, so a later Initialize call does not redirect this
		/// writer.
		/// </summary>
		private ILogSink sink;

		private Logger2 logger;

		public DebugLog(ILogSink sink, Logger2 logger)
		{
			this.sink = sink;
			this.logger = logger;
		}

		public void Dispose()
		{
		}

		public void Log(string message)
		{
			sink?.HandleLogEntry(new ErrorRecord
			{
				Message = message,
				Logger = logger,
				Time = DateTime.Now
			});
		}

		public void WriteLine(string message) => Log(message);

		public void LogException(Exception exception, string message)
		{
			sink?.HandleLogEntry(new ErrorRecord
			{
				Message = message,
				Exception = exception,
				Logger = logger,
				Time = DateTime.Now
			});
		}
	}

	public class PerformanceTimer : IDisposable
	{
		private readonly int thresholdMsec;

		private Logger2 logger;

		private string operation;

		private DateTime startTime;

		private string annotation;

		public PerformanceTimer(Logger2 logger, string operation, int thresholdMsec)
		{
			this.thresholdMsec = thresholdMsec;
			this.logger = logger;
			this.operation = operation;
			startTime = DateTime.Now;
		}

		public void Annotate(string text)
		{
			annotation = " => " + text;
		}

		public void Dispose()
		{
			// f0 rounds the elapsed time. With a threshold of 106 and 120.4 elapsed, this writes
			// "op: 120 msec => text". With 90 elapsed, nothing is written.
			TimeSpan timeSpan = DateTime.Now - startTime;
			double totalMilliseconds = timeSpan.TotalMilliseconds;
			if (totalMilliseconds >= (double)thresholdMsec)
			{
				logger.Log($"{operation}: {totalMilliseconds:f0} msec{annotation}");
			}
		}
	}

	private static ILogSink sink;

	private static List<ErrorRecord> pendingRecords = new List<ErrorRecord>();

	internal static int DefaultThreshold = 106;

	public static DebugLog CreateWriter(Logger2 logger)
	{
		ILogSink currentSink = sink;
		if (currentSink == null)
		{
			return null;
		}
		return new DebugLog(currentSink, logger);
	}

	public static void Log(Logger2 logger, string message)
	{
		sink?.HandleLogEntry(new ErrorRecord
		{
			Message = message,
			Logger = logger,
			Time = DateTime.Now
		});
	}

	/// <summary>
	/// Unlike Log, this method keeps the record when there is no sink, so Initialize can deliver it
	/// later.
	/// </summary>
	public static void Dispatch(ErrorRecord record)
	{
		ILogSink currentSink = sink;
		if (currentSink == null)
		{
			lock (pendingRecords)
			{
				pendingRecords.Add(record);
			}
		}
		else
		{
			currentSink.HandleLogEntry(record);
		}
	}

	public static void LogException(Logger2 logger, Exception exception, string message)
	{
		sink?.HandleLogEntry(new ErrorRecord
		{
			Message = message,
			Exception = exception,
			Logger = logger,
			Time = DateTime.Now
		});
	}

	public static bool IsEnabled => sink != null;

	public static void Initialize(ILogSink newSink)
	{
		sink = newSink;
		if (newSink == null)
		{
			return;
		}
		List<ErrorRecord> list;
		lock (pendingRecords)
		{
			// The buffer is copied and cleared under the lock, and the records are sent after the
			// lock is released. A sink's handler therefore never runs while the buffer lock is
			// held. A null sink leaves the buffer untouched.
			list = new List<ErrorRecord>(pendingRecords);
			pendingRecords.Clear();
		}
		foreach (ErrorRecord item in list)
		{
			newSink.HandleLogEntry(item);
		}
	}

	/// <summary>
	/// Sends each entry to every listener added so far and to the display that asked for verbose
	/// output, if any.
	/// </summary>
	private class SinkList : ILogSink
	{
		public readonly List<ILogSink> Sinks = new List<ILogSink>();
		public ILogSink Display;

		public SinkList(ILogSink first)
		{
			if (first != null)
				Sinks.Add(first);
		}

		public void HandleLogEntry(ErrorRecord entry)
		{
			ILogSink[] all;
			// Handlers run on a snapshot taken under the lock, so a listener added during delivery
			// does not change the list while it is being iterated.
			lock (Sinks)
				all = Sinks.ToArray();
			foreach (ILogSink s in all)
				s.HandleLogEntry(entry);
			Display?.HandleLogEntry(entry);
		}
	}

	/// <summary>Adds one more listener beside the current sink; buffered records go to it too.</summary>
	public static void AddListener(ILogSink listener)
	{
		ILogSink current = sink;
		// If the sink is already a SinkList, the listener joins it in place. Otherwise a new list
		// wraps the old sink, and Initialize installs that list and flushes any buffered records
		// to it.
		SinkList list = current as SinkList ?? new SinkList(current);
		lock (list.Sinks)
			list.Sinks.Add(listener);
		if (list != current)
			Initialize(list);
	}

	/// <summary>Makes <paramref name="display"/> receive every entry; null stops the display that had asked.</summary>
	public static void SetBulkActiveVerboseDisplayRequest(ILogSink display)
	{
		ILogSink current = sink;
		SinkList list = current as SinkList ?? new SinkList(current);
		list.Display = display;
		if (list != current)
			Initialize(list);
	}

	public static PerformanceTimer StartTimer(Logger2 logger, string operation, int thresholdMsec)
	{
		ILogSink currentSink = sink;
		// The caller gets null when no sink is set, unless the logger's ForceTiming is set.
		if (currentSink == null && !logger.ForceTiming)
		{
			return null;
		}
		return new PerformanceTimer(logger, operation, thresholdMsec);
	}
}
