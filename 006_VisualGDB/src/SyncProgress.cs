using BSPEngine;

/// <summary>
/// Holder of the records kept while a kernel build is synchronized and probed.
/// </summary>
public static class SyncProgress
{
	/// <summary>
	/// The built-in specs (include directories, macros) gcc reported for one set of compiler
	/// arguments; an empty set when probing failed.
	/// </summary>
	public class GccSpecsEntry
	{
		readonly RawGCCSpecs _Specs;

		public GccSpecsEntry(RawGCCSpecs specs)
		{
			_Specs = specs;
		}

		public RawGCCSpecs GetSpecs() => _Specs;
	}

	/// <summary>
	/// Shows the progress of a directory synchronization on the IntelliSense setup progress bar:
	/// the text and share done of each step go to the progress object; log lines go to the log.
	/// The synchronization runs on its worker thread, so GUI actions run at once there.
	/// </summary>
	public class ProgressAdapter : IBuildTask, IGuiDispatcher
	{
		readonly GalleRio.CppEngine.IntelliSenseSetupProgressObject _Progress;
		string _LastText;
		bool _ThrowIfCanceled;

		public ProgressAdapter(GalleRio.CppEngine.IntelliSenseSetupProgressObject progress)
		{
			_Progress = progress;
		}

		public int CurrentStage { get; set; }

		public void ReportTaskProgress(string text = null)
		{
			if (text != null)
				_LastText = text;
			_Progress?.UpdateProgress(_LastText ?? _Progress.Text, -1);
		}

		public void ReportTaskProgress(long done, long total, string text = null)
		{
			if (text != null)
				_LastText = text;
			double fraction = total > 0 ? (double)done / total : -1;
			_Progress?.UpdateProgress(_LastText ?? _Progress.Text, fraction);
		}

		public void SkipCurrentTask()
		{
		}

		public void ReportTaskCompletion(bool success)
		{
		}

		public void FlagTaskAsSkipped(int index)
		{
		}

		public void AppendLogLine(string line) => Logger.Default.Log(line);

		public bool IsAborted => false;

		public event System.Threading.ThreadStart Aborted { add { } remove { } }

		public bool ThrowIfCanceled
		{
			get => _ThrowIfCanceled;
			set => _ThrowIfCanceled = value;
		}

		public void QueueGUIAction(System.Action action) => action();

		public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> func) => func();
	}
}
