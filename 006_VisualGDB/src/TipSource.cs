using System;

/// <summary>
/// Tips about the running debug session (e.g. how to make a slow start faster) for the GDB
/// session window. The session watchers report them; the window shows the last one.
/// </summary>
public class TipSource
{
	/// <summary>
	/// Raised with the text of each new tip.
	/// </summary>
	public event Action<string> OnDebugTipReceived;

	public void ReportTip(string tip)
	{
		if (!string.IsNullOrEmpty(tip))
			OnDebugTipReceived?.Invoke(tip);
	}

	/// <summary>
	/// Watches how long gdb spends on its console output while the program starts (mostly loading
	/// the symbols of shared libraries) and reports a tip once that takes longer than
	/// SlowStartThreshold. Stop ends the watching.
	/// </summary>
	public class SharedLibraryWatcher
	{
		public static readonly TimeSpan SlowStartThreshold = TimeSpan.FromSeconds(10);

		readonly TipSource _Tips;
		readonly string _ProjectName;
		readonly bool _SymbolsFiltered;
		readonly object _Lock = new object();
		TimeSpan _Spent;
		bool _Reported, _Stopped;
		int _ProcessId;

		/// <param name="symbolsFiltered">Whether the project loads symbols only for chosen
		/// libraries already; the tip then suggests the index cache instead.</param>
		public SharedLibraryWatcher(TipSource tips, string projectFile, bool symbolsFiltered)
		{
			_Tips = tips;
			_ProjectName = string.IsNullOrEmpty(projectFile) ? null : System.IO.Path.GetFileNameWithoutExtension(projectFile);
			_SymbolsFiltered = symbolsFiltered;
		}

		/// <summary>
		/// The ID of the program gdb launched last; 0 before it was launched.
		/// </summary>
		public int ProcessId => _ProcessId;

		/// <summary>
		/// A new program was launched: the time spent is counted from here.
		/// </summary>
		public void OnLaunchedTargetProcess(GdbSession session, int processId)
		{
			lock (_Lock)
			{
				_ProcessId = processId;
				_Spent = TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Handler of the gdb session's ConsoleTimingReported: adds up the time of gdb's console
		/// output and reports the tip once the total passes the threshold.
		/// </summary>
		public void OnOutputProcessed(object sender, ConsoleTimingEventArgs e)
		{
			if (e?.Duration == null)
				return;
			string tip;
			lock (_Lock)
			{
				if (_Stopped || _Reported)
					return;
				_Spent += e.Duration.Value;
				if (_Spent < SlowStartThreshold)
					return;
				_Reported = true;
				tip = BuildTip(_Spent);
			}
			_Tips?.ReportTip(tip);
		}

		string BuildTip(TimeSpan spent)
		{
			string where = _ProjectName == null ? "" : " for " + _ProjectName;
			string head = string.Format("gdb spent {0:f0} seconds loading shared library symbols{1}.", spent.TotalSeconds, where);
			if (_SymbolsFiltered)
				return head + " Turning on the symbol index cache in the debug symbol settings can make the next start faster.";
			return head + " Loading symbols only for the libraries you debug (debug symbol settings) can make starting faster.";
		}

		public void Stop()
		{
			lock (_Lock)
				_Stopped = true;
		}
	}
}
