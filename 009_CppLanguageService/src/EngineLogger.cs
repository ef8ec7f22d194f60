/*
 * Writes log entries for engine components to an optional StreamWriter. LogContext scopes tag each
 * entry with a component and can log entry and exit messages.
 * CppLanguageServiceObject.LastKnownStatusObject turns each entry into lines, and when that object
 * is null nothing reaches the file. Scopes returned by BeginOperation log a start entry and, on
 * Dispose, a completion entry with the elapsed time, holding a parse tracker in between. Format
 * errors and file write errors are caught so logging does not disturb the caller.
 */
using System;
using System.IO;
using CppLanguageService;

class EngineLogger
{
	public enum EntryType
	{
		Exception,  //Exceptions should never be occurring during normal operation. Calls to LogException automatically stream these.
		Error,      //Some value could be lost; however the app is able to continue normally.
		Warning,	//A potential, but not a certainty, problem.
		Info,		//General informational messages when there is no issue that needs to be addressed.
		Lifecycle,	//Messages to track object lifecycle. Such as entering or exiting a function or a notification came from the client.
		/// <summary>
		/// Used by operation scopes for their start and completion entries.
		/// </summary>
		TimeTracking
	}

	public enum Component
	{
		Unknown,
		ProjectLifetimeTracker,
		CppFileServiceHook,
		ProjectBackend,
		CppEngine,
		RemotingEngine,
		CodeDatabase,
		CppParser,
		CodeCompletion,
		FileOperations,
		Preprocessor,
		Formatting,
		SmartTags,
		CodeGeneration,
		CodeMap,
		External,
		HeaderDiscovery,
		CodeJumps,
		CodeExplorer
	}

	public interface ILogScope : IDisposable
	{
		void Info2 (string message);
		void WriteSeparator ();
		void Log (string format, params object[] arguments);

		void LogException (Exception ex, string message = null);
		void LogWarning (string format, params object[] arguments);

		IDisposable BeginOperation (string format, params object[] arguments);

		bool IsEnabled { get; }
	}

	/// <summary>
	/// Binds one component to the shared logger; disposing it logs the exit message, with the
	/// elapsed time when the entry time was recorded.
	/// </summary>
	class LogContext : ILogScope
	{
		readonly EngineLogger mStream;
		readonly Component mComponent;
		readonly string mEnterMessage;
		readonly DateTime mStartTime;

		public LogContext (Component component, EngineLogger stream, string enterMessage, bool recordEntryTime)
		{
			mComponent = component;
			mStream = stream;
			mEnterMessage = enterMessage;
			// Without recordEntryTime, mStartTime keeps DateTime.MinValue, which Dispose reads as
			// no timing.
			if (recordEntryTime)
				mStartTime = DateTime.Now;

			if(enterMessage != null)
				mStream.Write (EntryType.Lifecycle, mComponent, "Entering context: " + enterMessage);
		}

		public bool IsEnabled { get { return mStream.IsEnabled; } }

		public void Info2 (string message)
		{
			try
			{
				mStream.Write (EntryType.Info, mComponent, message);
			}
			catch {
			}
		}

		public void WriteSeparator ()
		{
			Info2("=====================================================");
		}

		public void Log (string format, params object[] arguments)
		{
			LogFormatInternal(EngineLogger.EntryType.Info, format, arguments);
		}

		/// <summary>
		/// Null arguments are replaced by "(null)" in the caller's array before formatting. If
		/// String.Format rejects the format, the raw format is written with the FormatException,
		/// followed by one entry per argument, so the data is still kept.
		/// </summary>
		void LogFormatInternal (EntryType severity, string format, object[] arguments, TimeSpan? executionTime = null)
		{
			try
			{
				if(arguments != null) {
					for (int i = 0; i < arguments.Length; i++) {
						if(arguments[i] == null)
							arguments[i] = "(null)";
					}
				}

				mStream.Write(severity, mComponent, String.Format(format, arguments), null, executionTime);
			}
			catch(FormatException ex)
			{
				try {
					mStream.Write(severity, mComponent, format, ex, executionTime);
					if(arguments != null) { 
						foreach(var arg in arguments) {
							if(arg != null) {
								mStream.Write(severity, mComponent, "arg: " + arg.ToString());
							}
						}
					}
				} catch {
				}
			}
			catch {
			}
		}

		public void Dispose ()
		{
			try
			{
				TimeSpan? loggingTime = null;
				if(mStartTime != DateTime.MinValue)
					loggingTime = DateTime.Now - mStartTime;

				if(mEnterMessage != null)
					mStream.Write(EngineLogger.EntryType.Lifecycle, mComponent, "Exiting context: " + mEnterMessage, null, loggingTime);
			}
			catch { }
		}

		public void LogException (Exception ex, string message = null)
		{
			// Cancellation is treated as normal flow and not logged, and a null message adds
			// nothing after the trailing space.
			if(ex == null || ex is OperationCanceledException)
				return;
			mStream.Write(EngineLogger.EntryType.Exception, mComponent, ex.Message + " " + message, ex);
		}

		public void LogWarning (string format, params object[] arguments)
		{
			LogFormatInternal(EngineLogger.EntryType.Warning, format, arguments);
		}

		public IDisposable BeginOperation (string format, params object[] arguments)
		{
			return new OperationScope(this, format, arguments);
		}

		class OperationScope : IDisposable
		{
			LogContext mParent;
			string mMessage;
			DateTime mStartTime;
			IDisposable mEngineStatusTimeTracking;
			object[] mArguments;

			public OperationScope (LogContext parent, string message, params object[] arguments)
			{
				// The parse tracker is taken before the start entry and released after the
				// completion entry, so it spans the whole operation; it is null when there is no
				// status object.
				mEngineStatusTimeTracking = CppLanguageServiceObject.LastKnownStatusObject?.CreateParseTracker();
				mParent = parent;
				mMessage = message;
				mArguments = arguments;
				mParent.LogFormatInternal(EntryType.TimeTracking, "Starting operation: " + message, arguments);
				mStartTime = DateTime.Now;
			}

			public void Dispose ()
			{
				mParent.LogFormatInternal(EntryType.TimeTracking, "Operation completed: " + mMessage, mArguments, DateTime.Now - mStartTime);
				mEngineStatusTimeTracking?.Dispose();
				// Clearing the field keeps a second Dispose from disposing the tracker again.
				mEngineStatusTimeTracking = null;
			}
		}
	}

	readonly StreamWriter mWriter;

	public void Write (EntryType entryType, Component component, string message, Exception ex = null, TimeSpan? executionTime = null)
	{
		// The status object formats the entry and may return several lines. They are written under
		// a lock on the writer so lines from different threads do not interleave.
		var logLine = CppLanguageServiceObject.LastKnownStatusObject?.LogLineFromArbitraryThread(entryType, component, message, DateTime.Now, executionTime, ex);
		if (mWriter != null && logLine != null)
		{
			lock (mWriter)
			{
				try
				{
					foreach(var line in logLine)
						mWriter.WriteLine(line.ToString(true, true));
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Same as Write, but with a timestamp supplied by the caller and no timing or exception.
	/// </summary>
	public void WriteAt(EntryType entryType, Component component, string message, DateTime dateTime)
	{
		var logLine = CppLanguageServiceObject.LastKnownStatusObject?.LogLineFromArbitraryThread(entryType, component, message, dateTime, null, null);
		if (mWriter != null && logLine != null)
		{
			lock (mWriter)
			{
				try
				{
					foreach(var line in logLine)
						mWriter.WriteLine(line.ToString(true, true));
				}
				catch
				{
				}
			}
		}
	}

	public bool IsEnabled 
	{ 
		get { 
			// The null-conditional yields null when there is no status object, and null == false
			// is false. So without a writer, logging is enabled only when a status object exists
			// and its SuspendLog is false.
			return mWriter != null || CppLanguageServiceObject.LastKnownStatusObject?.SuspendLog == false; 
		} 
	}

	public EngineLogger(StreamWriter writer)
	{
		mWriter = writer;
	}

	/// <summary>
	/// The context only keeps a reference to this logger, and creating one writes an entry only
	/// when enterMessage is given.
	/// </summary>
	public ILogScope CreateContext(Component component, string enterMessage = null, bool recordEntryTime = false)
	{
		return new LogContext(component, this, enterMessage, recordEntryTime);
	}
}
