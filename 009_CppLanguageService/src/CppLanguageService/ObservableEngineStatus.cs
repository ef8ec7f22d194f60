/*
 * Collects IntelliSense engine log entries and status into observable properties for a WPF status
 * window. Log calls may arrive on any thread. Each becomes one or more LogLine entries, timed
 * relative to the first entry, and unless logging is suspended they are appended to a colorized
 * log. State combines a counter of active parse operations, kept by disposable trackers, with a
 * 500 ms window after the latest error. RefreshStatus can be called repeatedly: it subscribes once
 * to project changes, and it raises change events only when the memory text or the state differs
 * from what was last reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using VisualGDB.Common_GUI.WPF;
using GalleRio.CppEngine;
using CppLanguageService;
using VisualGDB;
using MeldeTia.Tools;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;

namespace CppLanguageService
{
	public class ObservableEngineStatus : INotifyPropertyChanged, IObservableLanguageServiceStatus
	{
		public event PropertyChangedEventHandler PropertyChanged;

		internal ObservableEngineStatus(CppLanguageServiceObject service)
		{
			_Service = service;
			// Raises a ClangEngineIsDefault change whenever the host setting changes, including
			// changes made through the setter below.
			_Service.Host.EnabledByDefault.ValueChanged += EnabledByDefault_ValueChanged;
		}

		private void EnabledByDefault_ValueChanged(bool obj)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClangEngineIsDefault)));
		}

		DateTime _StartTime;
		CppLanguageServiceObject _Service;

		/// <summary>
		/// Returns the lines built for the entry even when logging is suspended. Errors and
		/// exceptions also stamp _LastErrorTime, which makes State report Error for the next 500
		/// ms.
		/// </summary>
		internal List<LogLine> LogLineFromArbitraryThread(EngineLogger.EntryType entryType, EngineLogger.Component component, string formattedText, DateTime timestamp, TimeSpan? duration, Exception relatedException)
		{
			if (entryType == EngineLogger.EntryType.Exception || entryType == EngineLogger.EntryType.Error)
				_LastErrorTime = DateTime.Now;

			TimeSpan start = TimeSpan.Zero;
			// The first entry ever logged defines time zero, and later ones store the offset from
			// it; for example, an entry 2.5 s after the first shows as +0:00:02.500.
			if (_StartTime == DateTime.MinValue)
				_StartTime = timestamp;
			else
				start = timestamp - _StartTime;
			List<LogLine> msgs = new List<LogLine>();
			// Multi-line text becomes one LogLine per line, with any trailing CR removed so CRLF
			// text splits cleanly.
			if (formattedText.Contains('\n'))
			{
				foreach (var s in formattedText.Split('\n'))
					msgs.Add(new LogLine(entryType, component, s.TrimEnd('\r'), start, duration));
			}
			else
				msgs.Add(new LogLine(entryType, component, formattedText, start, duration));
			if (relatedException != null)
			{
				// Walks the exception and its inner exceptions. The outer one adds a Stack trace:
				// header and each inner one adds a Related exception line with its message. Every
				// non-null stack trace is added one indented line per frame, skipping empty lines.
				for (var b = relatedException; b != null; b = b.InnerException)
				{
					if (b != relatedException)
						msgs.Add(new LogLine(entryType, component, "Related exception: " + b.Message, start, duration));
					else
						msgs.Add(new LogLine(EngineLogger.EntryType.Exception, component, "Stack trace:", start, duration));
					if (b.StackTrace != null)
					{
						foreach (var s in b.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
							msgs.Add(new LogLine(EngineLogger.EntryType.Exception, component, "\t" + s, start, duration));
					}
				}
			}
			if (!_SuspendLog)
				foreach (var msg in msgs)
					msg.ApendToLog(Log, this);
			return msgs;
		}

		public string ActiveTULabel { get; private set; }
		public string MemoryUsage { get; private set; }
		public FastColorizedLog Log { get; set; } = new FastColorizedLog();

		#region Querying state for WPF

		object IObservableLanguageServiceStatus.Log { get { return Log; } }

		/// <summary>If set to true, the service will stop logging information for this object</summary>
		bool _SuspendLog = true;

		public bool SuspendLog
		{
			get { return _SuspendLog; }
			set { _SuspendLog = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuspendLog))); }
		}
		/// <summary>
		/// Brushes chosen by LogLine.GetBrush per entry type; entries of other types get no brush.
		/// </summary>
		SolidColorBrush
			_ErrorBrush = Brushes.Red,
			_WarningBrush = Brushes.DarkGoldenrod,
			_TimeBrush = Brushes.DarkCyan,
			_CodeDBBrush = Brushes.DarkViolet;

		public EngineState State
		{
			get
			{
				EngineState res;
				// An error within the last 500 ms wins over the parse counter. While no error has
				// been logged, _LastErrorTime is DateTime.MinValue and this test fails.
				if((DateTime.Now - _LastErrorTime).TotalMilliseconds < 500)
					res = EngineState.Error;
				else if (_ActiveParseOps == 0)
					res =  EngineState.Inactive;
				else
					res = EngineState.Active;

				// Remembers the value handed out so RefreshStatus can detect a change; every read
				// of State has this side effect, including reads from bindings.
				_LastReportedState = res;

				return res;
			}
		}

		private EngineState _LastReportedState;

		public bool ClangEngineIsDefault
		{
			get { return _Service.Host.EnabledByDefault.Value; }
			set
			{
				// Only an actual change writes the host setting and calls the project manager's
				// recheck.
				if (_Service.Host.EnabledByDefault.Value != value)
				{
					_Service.Host.EnabledByDefault.Value = value;
					_Service.ProjectManager.MarkProjectsForRecheck(null);
				}
			}
		}

		ProjectSnapshot[] _CachedProjects;

		public ProjectSnapshot[] Projects
		{

			get
			{
				// Built on first read and reused until ProjectsChanged clears the cache; a project
				// without a snapshot is shown as a new ProjectSnapshot.
				if (_CachedProjects == null)
					_CachedProjects = _Service.ProjectManager
					.GetProjectPaths().Select(p => _Service.ProjectManager.GetProjectSnapshot(p, this) ?? new ProjectSnapshot(this, _Service))
					.ToArray();
				return _CachedProjects;
			}
		}

		public IRemoteFSServerStatisticsObject[] RemoteFSProjects
		{
			// Not cached: each read queries the project manager and drops projects without a
			// statistics object.
			get { return _Service.ProjectManager.GetEngineProjects().Select(b => b.statisticsObject).Where(s => s != null).ToArray(); }
		}

		string _Filter;
		public string Filter
		{
			get { return _Filter; }
			set
			{
				_Filter = value;
				// Each project snapshot is asked to raise its files-changed event after the filter
				// text changes.
				foreach (var p in Projects)
					p.RaiseFilesChangedEvent();
			}
		}

		internal void UpdateLastKnownTU(DocumentHandle tu)
		{
			try
			{
				// The label reads "name (source)" when the document has a source file. Any
				// exception while building it falls back to a fixed text.
				if (tu.SourceFile != null)
					ActiveTULabel = Path.GetFileName(tu.ToString()) + " (" + Path.GetFileName(tu.SourceFile) + ")";
				else
					ActiveTULabel = Path.GetFileName(tu.ToString());
			}
			catch { ActiveTULabel = "No source file active"; }

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTULabel)));
		}

		public void RefreshStatus()
		{
			// Subscription is deferred until ProjectManager is non-null, and the flag keeps it to
			// a single subscription.
			if(!_ProjectCallbacksRegistered && _Service.ProjectManager != null)
			{
				_Service.ProjectManager.ProjectsChanged += ProjectManager_ProjectStateChanged;
				_ProjectCallbacksRegistered = true;
			}


			#region Memory usage
			var stats = _Service.GetPerformanceStatistics();
			string txt;
			if (stats.MemoryBytes == 0)
				txt = "Clang IntelliSense unloaded";
			else
			{
				// Integer division by 1048576 yields whole megabytes; for example, 3,221,225,472
				// bytes shows as 3072 MB. Zero bytes is reported as unloaded instead.
				int Kb = (int) (stats.MemoryBytes / 1048576);
				var corrXX = "";
				if (stats.Is64Bit)
					corrXX = " (64-bit)";
				txt = string.Format("Memory usage" + corrXX + ": {0} MB ({1} loaded RDBs)", Kb, stats.Rdbs.LoadedCount);
			}
			if (txt != MemoryUsage)
			{
				MemoryUsage = txt;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoryUsage)));
			}
			#endregion
			
			// Read before State, because reading State overwrites _LastReportedState. The event
			// fires only on a difference, such as when the 500 ms error window has expired.
			var oldState = _LastReportedState;
			var newState = State;
			if(newState != oldState)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
			}
			
		}

		private void ProjectManager_ProjectStateChanged(object sender, EventArgs e)
		{
			// Clearing the cache makes the next Projects read rebuild the snapshot list.
			_CachedProjects = null;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFSProjects)));
		}

		#endregion

		/// <summary>
		/// One immutable log row; Timestamp is the offset from the first logged entry, not
		/// wall-clock time.
		/// </summary>
		internal struct LogLine
		{
			public readonly EngineLogger.EntryType EntryType;
			public readonly EngineLogger.Component Component;
			public readonly string FormattedText;
			public readonly TimeSpan Timestamp;
			public readonly TimeSpan? Duration;

			public LogLine(EngineLogger.EntryType type, EngineLogger.Component component, string formattedText, TimeSpan start, TimeSpan? duration)
			{
				EntryType = type;
				Component = component;
				FormattedText = formattedText;
				Timestamp = start;
				Duration = duration;
			}

			public string ToString(bool showComponent, bool showType)
			{
				// Hours are total hours, so offsets past a day keep counting; for example, 90061.5
				// s formats as [+25:01:01.500].
				string res = string.Format(@"[+{0}:{1:d2}:{2:d2}.{3:d3}]", (int)Timestamp.TotalHours, Timestamp.Minutes, Timestamp.Seconds, Timestamp.Milliseconds);
				if (showComponent)
					res += string.Format(@" [{0}]", Component);
				if (showType)
					res += string.Format(@" [{0}]", EntryType);
				res += " " + FormattedText;
				if (Duration.HasValue)
					res += string.Format(@" [{0} msec]", (int)Duration.Value.TotalMilliseconds);
				return res;
			}

			private SolidColorBrush GetBrush(ObservableEngineStatus statusObject)
			{
				switch (EntryType)
				{
					case EngineLogger.EntryType.Exception:
					case EngineLogger.EntryType.Error:
						return statusObject._ErrorBrush;
					case EngineLogger.EntryType.TimeTracking:
					case EngineLogger.EntryType.Lifecycle:
						return statusObject._TimeBrush;
					case EngineLogger.EntryType.Warning:
						return statusObject._WarningBrush;
					case EngineLogger.EntryType.Info:
						// Info lines get a color only from the code database component; other Info
						// lines fall through to null.
						if (Component == EngineLogger.Component.CodeDatabase)
							return statusObject._CodeDBBrush;
						break;
				}
				return null;
			}

			public void ApendToLog(FastColorizedLog log, ObservableEngineStatus statusObject)
			{
				// Log rows are rendered without component or type tags.
				log.AppendLine(ToString(false, false), GetBrush(statusObject));
			}
		}

		private int _ActiveParseOps;
		DateTime _LastErrorTime;

		/// <summary>
		/// Counts concurrent parse operations, and only the 0-to-1 and 1-to-0 transitions raise a
		/// State change, so overlapping trackers raise two events in total. Interlocked keeps the
		/// count right across threads. Each Dispose call decrements, so a tracker must be disposed
		/// exactly once.
		/// </summary>
		class ParseTracker : IDisposable
		{
			private readonly ObservableEngineStatus _Status;

			public ParseTracker(ObservableEngineStatus st)
			{
				_Status = st;
				if (Interlocked.Increment(ref st._ActiveParseOps) == 1)
					st.RaiseStatusChangeEvent();
			}

			public void Dispose()
			{
				if (Interlocked.Decrement(ref _Status._ActiveParseOps) == 0)
					_Status.RaiseStatusChangeEvent();
			}
		}

		private void RaiseStatusChangeEvent()
		{
			PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(State)));
		}

		bool _ProjectCallbacksRegistered;

		/// <summary>
		/// Wrapping a parse in a using block over the returned tracker makes State read Active
		/// while it runs.
		/// </summary>
		internal IDisposable CreateParseTracker()
		{
			return new ParseTracker(this);
		}
	}
}
