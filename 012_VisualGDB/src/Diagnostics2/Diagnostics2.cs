using System;
using System.Diagnostics;
using System.Threading;

// The add-in's diagnostic log. Each class here is one log channel (VsLog, DebugLog, Logger, the
// short-named ones and so on); a channel writes its name, the time and the thread before every
// line, and scopes (BeginScope, StartSection, Operation, k, i) log how long they took.
namespace Diagnostics2
{
	/// <summary>
	/// The calls every channel offers; TChannel is the channel class, whose name prefixes the lines.
	/// </summary>
	public abstract class LogChannel<TChannel>
	{
		private static readonly string ChannelName = typeof(TChannel).Name;

		/// <summary>Off by default; trace-level lines are written only while it is on.</summary>
		public static bool TraceEnabled;

		private static void Write(string level, string text)
		{
			string line = string.Format("{0:HH:mm:ss.fff} [{1}] [{2}] {3}{4}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, ChannelName, level == null ? "" : level + ": ", text);
			System.Diagnostics.Trace.WriteLine(line);
		}

		private static void WriteException(string level, Exception ex, string message)
		{
			if (ex == null)
			{
				Write(level, message ?? "");
				return;
			}
			Write(level, (message == null ? "" : message + ": ") + ex.GetType().Name + ": " + ex.Message);
			Write(null, ex.ToString());
		}

		public static void Log(string message) { Write(null, message); }
		public static void Log(Exception ex, string message) { WriteException("error", ex, message); }
		public static void b(string message) { Write(null, message); }
		public static void e(string message) { Write(null, message); }
		public static void h(string message) { Write(null, message); }
		public static void h(Exception ex, string message) { WriteException("error", ex, message); }
		public static void m(Exception ex, string message) { WriteException("error", ex, message); }
		public static void Debug(string message) { Write("debug", message); }
		public static void Error(Exception ex, string message) { WriteException("error", ex, message); }
		public static void LogLine(string message) { Write(null, message); }
		public static void WriteLine(string message) { Write(null, message); }
		public static void LogWarning(string message) { Write("warning", message); }
		public static void ReportWarning(string message) { Write("warning", message); }
		public static void LogError(string message) { Write("error", message); }
		public static void LogError(Exception ex, string message) { WriteException("error", ex, message); }
		public static void LogException(Exception ex, string message) { WriteException("error", ex, message); }
		public static void WriteException(Exception ex, string message) { WriteException("error", ex, message); }
		public static void ReportException(Exception ex, string message) { WriteException("error", ex, message); }
		public static void ReportError(Exception ex, string message) { WriteException("error", ex, message); }
		public static void LoudLogException(Exception ex, string message) { WriteException("ERROR", ex, message); }
		/// <summary>For exceptions that were handled and do not affect the caller.</summary>
		public static void Handle(Exception ex, string message) { WriteException("handled", ex, message); }
		public static void HandleException(Exception ex, string message) { WriteException("handled", ex, message); }
		public static void LogExceptionSuppressed(Exception ex, string message) { WriteException("suppressed", ex, message); }

		public static bool IsTraceActive() { return TraceEnabled; }
		public static void Trace(string message) { if (TraceEnabled) Write("trace", message); }
		public static void LogTrace(string message) { if (TraceEnabled) Write("trace", message); }

		/// <summary>
		/// Logs the start and, when disposed, the end of an operation with its duration. With a
		/// non-negative threshold (ms) the end is logged only if the operation took longer.
		/// </summary>
		public static IDisposable BeginScope(string name, int thresholdMs) { return new Scope(name, thresholdMs); }
		public static IDisposable Operation(string name, int thresholdMs) { return new Scope(name, thresholdMs); }
		public static Section StartSection(string name) { return new Section(name); }
		public static IDisposable k(string name, int thresholdMs) { return new Scope(name, thresholdMs); }
		public static IDisposable i(string name, int thresholdMs) { return new Scope(name, thresholdMs); }
		/// <summary>
		/// A step-by-step trace of a search, written to this channel; null while tracing is off, so
		/// callers write to it with ?. .
		/// </summary>
		public static ProgressNotifications.SearchTrace k() { return TraceEnabled ? new ProgressNotifications.SearchTrace(m => Write("trace", m)) : null; }
		/// <summary>Logs the time from its creation to its disposal.</summary>
		public static IDisposable CreatePerformanceMarker() { return new Scope(null, -1); }

		/// <summary>
		/// A logged section of work: its start, the stages reached in it (AddStage, each with the time
		/// since the section started) and, when disposed, its end with the total duration.
		/// </summary>
		public sealed class Section : IDisposable
		{
			private readonly Scope _Scope;
			private readonly string _Name;
			private readonly Stopwatch _Watch = Stopwatch.StartNew();

			internal Section(string name)
			{
				_Name = name;
				_Scope = new Scope(name, -1);
			}

			public void AddStage(string stage)
			{
				Write(null, string.Format("{0}: {1} (after {2} ms)", _Name ?? "section", stage, _Watch.ElapsedMilliseconds));
			}

			public void Dispose()
			{
				_Scope.Dispose();
			}
		}

		private sealed class Scope : IDisposable
		{
			private readonly string _Name;
			private readonly int _ThresholdMs;
			private readonly Stopwatch _Watch = Stopwatch.StartNew();
			private int _Disposed;

			public Scope(string name, int thresholdMs)
			{
				_Name = name;
				_ThresholdMs = thresholdMs;
				if (name != null && thresholdMs < 0)
					Write(null, name);
			}

			public void Dispose()
			{
				if (Interlocked.Exchange(ref _Disposed, 1) != 0)
					return;
				_Watch.Stop();
				long ms = _Watch.ElapsedMilliseconds;
				if (_ThresholdMs >= 0 && ms <= _ThresholdMs)
					return;
				Write(null, string.Format("{0} took {1} ms", _Name ?? "operation", ms));
			}
		}
	}

	public sealed class Default : LogChannel<Default> { }
	public sealed class Instance : LogChannel<Instance> { }
	public sealed class Log : LogChannel<Log> { }
	public sealed class Logger : LogChannel<Logger> { }
	public sealed class Logger2 : LogChannel<Logger2> { }
	public sealed class DebugLog : LogChannel<DebugLog> { }
	public sealed class VsLog : LogChannel<VsLog> { }
	public sealed class Trace : LogChannel<Trace> { }
	public sealed class TraceLog : LogChannel<TraceLog> { }
	public sealed class Verbose : LogChannel<Verbose> { }
	public sealed class References : LogChannel<References> { }
	public sealed class Reporter : LogChannel<Reporter> { }
	public sealed class Root : LogChannel<Root> { }
	public sealed class MethodLog : LogChannel<MethodLog> { }
	public sealed class Diagnostics2 : LogChannel<Diagnostics2> { }
	public sealed class h1 : LogChannel<h1> { }
	public sealed class EditorExtensionLog : LogChannel<EditorExtensionLog> { }
	public sealed class DocumentTableLog : LogChannel<DocumentTableLog> { }
	public sealed class ProfilerLog : LogChannel<ProfilerLog> { }
	public sealed class TaskListLog : LogChannel<TaskListLog> { }
	public sealed class v : LogChannel<v> { }
	public sealed class StopEventLog : LogChannel<StopEventLog> { }
	public sealed class CMakeLog : LogChannel<CMakeLog> { }
}
