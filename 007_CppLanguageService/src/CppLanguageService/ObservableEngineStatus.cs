/*
 * Collects engine log entries into a colorized log and exposes engine status (state, memory text,
 * active translation unit, projects) as bindable properties that raise PropertyChanged.
 * LogLineFromArbitraryThread turns each entry, and any exception chain, into LogLine records,
 * appends them to Log with a brush chosen by entry type, and returns them. State is computed on
 * each read from the time of the last error and a counter of active parses kept by ParseTracker
 * instances. RefreshStatus registers the project-state handler once the project manager exists,
 * recomputes the memory text and state, and notifies only for values that changed. Project
 * snapshots are cached until the manager reports a project state change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Common_GUI.WPF;

namespace CppLanguageService
{
	public class ObservableEngineStatus : GalleRio.CppEngine.IObservableLanguageServiceStatus, System.ComponentModel.INotifyPropertyChanged
	{
		private DateTime _StartTime;
		private CppLanguageEngine _Service;

		/// <summary>
		/// Target of every LogLine appended by LogLineFromArbitraryThread; the interface's
		/// object-typed Log returns this same instance.
		/// </summary>
		public FastColorizedLog Log { get; set; } = new FastColorizedLog();

		internal ObservableEngineStatus(CppLanguageEngine service)
		{
			_Service = service;
			// This subscription turns any change of the shared flag into a PropertyChanged for
			// ClangEngineIsDefault.
			_Service.observedFlag.ValueChanged += EnabledByDefault_ValueChanged;
		}

		private void EnabledByDefault_ValueChanged(bool obj)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ClangEngineIsDefault)));
		}

		System.Windows.Media.SolidColorBrush _ErrorBrush = System.Windows.Media.Brushes.Red, _WarningBrush = System.Windows.Media.Brushes.DarkGoldenrod, _TimeBrush = System.Windows.Media.Brushes.DarkCyan, _CodeDBBrush = System.Windows.Media.Brushes.DarkViolet;

		/// <summary>
		/// One display line of log output; Timestamp is relative to the first entry ever logged by
		/// the owning status object.
		/// </summary>
		internal struct LogLine
		{
			public readonly EngineLogger.EntryType EntryType;
			public readonly EngineLogger.Component Component;
			public readonly string FormattedText;
			public readonly TimeSpan Timestamp;
			public readonly TimeSpan? Duration;

			public LogLine(EngineLogger.EntryType entryType, EngineLogger.Component component, string formattedText, TimeSpan timestamp, TimeSpan? duration)
			{
				EntryType = entryType;
				Component = component;
				FormattedText = formattedText;
				Timestamp = timestamp;
				Duration = duration;
			}

			public string ToString(bool showComponent, bool showType)
			{
				// Hours come from TotalHours cast to int, so they can exceed 23; for example 1 h 2
				// min 3.045 s gives "[+1:02:03.045]".
				string res = string.Format("[+{0}:{1:d2}:{2:d2}.{3:d3}]", (int)Timestamp.TotalHours, Timestamp.Minutes, Timestamp.Seconds, Timestamp.Milliseconds);
				if (showComponent)
					res += string.Format(" [{0}]", Component);
				if (showType)
					res += string.Format(" [{0}]", EntryType);
				res += " " + FormattedText;
				if (Duration != null)
					res += string.Format(" [{0} msec]", (int)Duration.Value.TotalMilliseconds);
				return res;
			}

			/// <summary>
			/// Info lines from components other than CodeDatabase, and any unlisted entry type, get
			/// a null brush.
			/// </summary>
			private System.Windows.Media.SolidColorBrush GetBrush(ObservableEngineStatus statusObject)
			{
				switch (EntryType)
				{
					case EngineLogger.EntryType.Exception:
					case EngineLogger.EntryType.Error:
						return statusObject._ErrorBrush;
					case EngineLogger.EntryType.Lifecycle:
					case EngineLogger.EntryType.TimeTracking:
						return statusObject._TimeBrush;
					case EngineLogger.EntryType.Warning:
						return statusObject._WarningBrush;
					case EngineLogger.EntryType.Info:
						if (Component == EngineLogger.Component.CodeDatabase)
							return statusObject._CodeDBBrush;
						break;
				}
				return null;
			}

			public void ApendToLog(FastColorizedLog log, ObservableEngineStatus statusObject)
			{
				// Component and type tags are left out of log text; the brush from GetBrush is
				// what distinguishes entry types.
				log.AppendLine(ToString(false, false), GetBrush(statusObject));
			}
		}

		/// <summary>
		/// Set on Exception and Error entries; State reports Error for 500 ms after it.
		/// </summary>
		DateTime _LastErrorTime;
		/// <summary>
		/// Number of live ParseTracker instances, changed only through Interlocked.
		/// </summary>
		int _ActiveParseOps;

		internal System.Collections.Generic.List<LogLine> LogLineFromArbitraryThread(EngineLogger.EntryType entryType, EngineLogger.Component component, string formattedText, DateTime timestamp, TimeSpan? duration, Exception relatedException)
		{
			// Uses DateTime.Now rather than the entry's timestamp because State measures the error
			// age against DateTime.Now.
			if (entryType == EngineLogger.EntryType.Exception || entryType == EngineLogger.EntryType.Error)
				_LastErrorTime = DateTime.Now;

			TimeSpan delta = TimeSpan.Zero;
			// The first entry fixes the zero point: its delta is zero, and later entries show the
			// time elapsed since it.
			if (_StartTime == DateTime.MinValue)
				_StartTime = timestamp;
			else
				delta = timestamp - _StartTime;

			List<LogLine> lines = new List<LogLine>();

			// Multiline text becomes one LogLine per line with trailing '\r' removed, so "a\r\nb"
			// yields "a" and "b".
			if (formattedText.Contains("\n"))
			{
				foreach (var s in formattedText.Split('\n'))
					lines.Add(new LogLine(entryType, component, s.TrimEnd('\r'), delta, duration));
			}
			else
				lines.Add(new LogLine(entryType, component, formattedText, delta, duration));


			if (relatedException != null)
			{
				// Walks the InnerException chain: the outermost exception gets a "Stack trace:"
				// header, each inner one a "Related exception:" line with the entry's type, and
				// every stack frame a tab-indented Exception line.
				for (var ex = relatedException; ex != null; ex = ex.InnerException)
				{
					if (ex != relatedException)
						lines.Add(new LogLine(entryType, component, "Related exception: " + ex.Message, delta, duration));
					else
						lines.Add(new LogLine(EngineLogger.EntryType.Exception, component, "Stack trace:", delta, duration));

					if (ex.StackTrace != null)
						foreach (var s in ex.StackTrace.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
							lines.Add(new LogLine(EngineLogger.EntryType.Exception, component, "\t" + s, delta, duration));
				}
			}

			// Lines are written to Log here and also returned to the caller.
			foreach (var l in lines)
				l.ApendToLog(Log, this);

			return lines;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public string ActiveTULabel { get; private set; }

		public string MemoryUsage { get; private set; }
		object GalleRio.CppEngine.IObservableLanguageServiceStatus.Log => Log;

		GalleRio.CppEngine.EngineState _LastReportedState;
		public GalleRio.CppEngine.EngineState State
		{
			get
			{
				// If no error was ever logged, _LastErrorTime is DateTime.MinValue, so the age is
				// huge and Error is not reported.
				var age = DateTime.Now - _LastErrorTime;
				GalleRio.CppEngine.EngineState state;
				if (age.TotalMilliseconds < 500)
					state = GalleRio.CppEngine.EngineState.Error;
				else if (_ActiveParseOps == 0)
					state = GalleRio.CppEngine.EngineState.Idle;
				else
					state = GalleRio.CppEngine.EngineState.Parsing;
				_LastReportedState = state;
				return state;
			}
		}

		public bool ClangEngineIsDefault
		{
			get => _Service.observedFlag.Value;
			set
			{
				// Only an actual change writes the flag and refreshes all projects; assigning the
				// current value does nothing.
				if (_Service.observedFlag.Value != value)
				{
					_Service.observedFlag.Value = value;
					_Service.projectManager.RefreshAllProjects(null);
				}
			}
		}

		GalleRio.CppEngine.ProjectSnapshot[] _CachedProjects;

		bool _ProjectCallbacksRegistered;

		public GalleRio.CppEngine.ProjectSnapshot[] Projects
		{
			get
			{
				// Built lazily: for each supported project name, the manager's snapshot is used,
				// or a new ProjectSnapshot when it returns null.
				if (_CachedProjects == null)
					_CachedProjects = _Service.projectManager.GetSupportedProjectNames().Select(p => _Service.projectManager.GetObservableSnapshot(p, this) ?? new GalleRio.CppEngine.ProjectSnapshot(this, _Service)).ToArray();
				return _CachedProjects;
			}
		}

		public GalleRio.CppEngine.IRemoteFSServerStatisticsObject[] RemoteFSProjects
		{
			get
			{
				// Not cached; servers whose Statistics is null are skipped.
				return _Service.projectManager.GetAllOpenedRemoteFSServers().Select(b => b.Statistics).Where(s => s != null).ToArray();
			}
		}

		string _Filter;

		public string Filter
		{
			get => _Filter;
			set
			{
				_Filter = value;
				// Each project snapshot raises its files-changed event so listeners pick up the
				// new filter value.
				foreach (var p in Projects)
					p.RaiseFilesChangedEvent();
			}
		}

		internal void UpdateLastKnownTU(FileIdentity tu)
		{
			// Any exception while building the label, including a null tu, falls back to the
			// placeholder text.
			try
			{
				// The label is the file name of tu, followed in parentheses by the file name of
				// the alternative file it was resolved from.
				if (tu.ResolvedFromAlternativeFile != null)
					ActiveTULabel = System.IO.Path.GetFileName(tu.ToString()) + " (" + System.IO.Path.GetFileName(tu.ResolvedFromAlternativeFile) + ")";
				else
					ActiveTULabel = System.IO.Path.GetFileName(tu.ToString());
			}
			catch
			{
				ActiveTULabel = "No source file active";
			}
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ActiveTULabel)));
		}

		public void RefreshStatus()
		{
			// Subscription waits until projectManager exists; the flag keeps it to a single
			// registration.
			if (!_ProjectCallbacksRegistered && (_Service.projectManager != null))
			{
				_Service.projectManager.ProjectStateChanged += this.ProjectManager_ProjectStateChanged;
				_ProjectCallbacksRegistered = true;
			}

			var mem = _Service.GetEngineInfo();

			string memUsage;
			// Zero allocated bytes is reported as the engine being unloaded.
			if (mem.TotalAllocated == 0)
				memUsage = "Clang IntelliSense unloaded";
			else
			{
				// Integer division truncates: 157,286,400 bytes gives 150 MB.
				int mb = (int)(mem.TotalAllocated / (1024 * 1024));
				string platform = "";
				if (mem.x64)
					platform = " (64-bit)";
				memUsage = string.Format("Memory usage{0}: {1} MB ({2} loaded RDBs)", platform, mb, mem.RDBStats.RDBCount);
			}

			if (memUsage != MemoryUsage)
			{
				MemoryUsage = memUsage;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MemoryUsage)));
			}

			// Reading State overwrites _LastReportedState, so the previous value must be captured
			// before the comparison.
			var oldState = _LastReportedState;
			if (State != oldState)   //Will update _LastReportedState
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(State)));
		}

		private void ProjectManager_ProjectStateChanged(object sender, EventArgs e)
		{
			// Clearing the cache makes the next Projects read rebuild every snapshot.
			_CachedProjects = null;
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Projects"));
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("RemoteFSProjects"));
		}


		void RaiseStatusChangeEvent()
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(State)));
		}

		/// <summary>
		/// The caller must dispose the returned tracker when its parse ends, or State stays at
		/// Parsing.
		/// </summary>
		internal IDisposable CreateParseTracker() => new ParseTracker(this);


		private class ParseTracker : IDisposable
		{
			private readonly ObservableEngineStatus _Status;

			public ParseTracker(ObservableEngineStatus st)
			{
				_Status = st;
				// Only the transitions from 0 to 1 and from 1 to 0 raise notifications, so
				// overlapping parses produce one pair of events.
				if (System.Threading.Interlocked.Increment(ref st._ActiveParseOps) == 1)
					st.RaiseStatusChangeEvent();
			}

			public void Dispose()
			{
				if (System.Threading.Interlocked.Decrement(ref _Status._ActiveParseOps) == 0)
					_Status.RaiseStatusChangeEvent();
			}
		}
	}
}
