/*
 * Runs a worker function on its own STA thread and exposes progress, cancellation and completion
 * to observers. The task object is also the worker's ITaskContext, so the worker reports progress
 * through it, polls AbortRequested and registers OnCancel callbacks. When the worker returns or
 * throws, ThreadBody stores the outcome and then closes the completion list, running each
 * subscribed callback. StartTask starts the thread at once, while CreateTask leaves that to
 * Execute.
 */
using System;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using MeldeTia.Tasks;

public static class TaskFactory
{
	public static IObservableTask<ResultType> StartTask<ResultType>(Func<ITaskContext, ResultType> worker, IMessageReporter reporter = null) => new ThreadedTask<ResultType>(worker, reporter, true);

	public static IProgressTask<ResultType> CreateTask<ResultType>(Func<ITaskContext, ResultType> worker, IMessageReporter reporter = null) => new ThreadedTask<ResultType>(worker, reporter, false);

	class ThreadedTask<ResultType> : IProgressTask<ResultType>, IObservableTask<ResultType>, MeldeTia.Tasks.ITaskWithProgress, INotifyPropertyChanged, ITaskContext, IProgressReporter2, IMessageReporter
	{
		public ThreadedTask(Func<ITaskContext, ResultType> worker, IMessageReporter reporter, bool startImmediately)
		{
			this._Worker = worker;
			this._Reporter = reporter;
			_Thread = new Thread(ThreadBody);
			_Thread.SetApartmentState(ApartmentState.STA);

			if (startImmediately)
				_Thread.Start();
		}

		private ClosableCallbackList<Action<TaskOutcome<ResultType>>> _CompletionCallbacks = new ClosableCallbackList<Action<TaskOutcome<ResultType>>>();
		private ClosableCallbackList<Action> _CancelCallbacks = new ClosableCallbackList<Action>();
		private int _AbortFlag;
		private readonly Func<ITaskContext, ResultType> _Worker;
		private readonly Thread _Thread;
		private IMessageReporter _Reporter;

		/// <summary>
		/// IsRunning is true from construction, so a task from CreateTask reports running before
		/// Execute starts it.
		/// </summary>
		bool _IsRunning = true;
		void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public Nullable<TaskOutcome<ResultType>> LatestResult
		{
			get { return _Result; }
			set
			{
				_Result = value;
				try
				{
					OnPropertyChanged("Result");
				}
				catch { }
			}
		}
		Nullable<TaskOutcome<ResultType>> _Result;

		public string StatusText { get { return _StatusText; } private set { _StatusText = value; OnPropertyChanged("StatusText"); } }
		string _StatusText;

		public MeldeTia.Tasks.TaskProgressMode ProgressMode { get { return _ProgressMode; } private set { _ProgressMode = value; OnPropertyChanged("ProgressMode"); } }
		MeldeTia.Tasks.TaskProgressMode _ProgressMode;

		public double Progress { get { return _Progress; } private set { _Progress = value; OnPropertyChanged("Progress"); } }
		double _Progress;

		public bool IsRunning { get { return _IsRunning; } private set { _IsRunning = value; OnPropertyChanged("IsRunning"); } }

		public event PropertyChangedEventHandler PropertyChanged;

		public void Cancel()
		{
			// Interlocked.Exchange lets only the first Cancel call, from any thread, run the
			// cancel callbacks.
			if (Interlocked.Exchange(ref _AbortFlag, 1) != 0)
				return;
			foreach (var callback in _CancelCallbacks.Close())
				callback?.Invoke();
		}

		public IDisposable Subscribe(Action<TaskOutcome<ResultType>> callback, System.Windows.Threading.Dispatcher dispatcher = null)
		{
			Action<TaskOutcome<ResultType>> handler = callback;
			// With a dispatcher, the callback is queued on that dispatcher's thread and its
			// exceptions are discarded.
			if (dispatcher != null)
				handler = result => 
				{
					dispatcher.BeginInvoke((Action)(() =>
					{
						try { callback(result); }
						catch { }
					}));
				};

			var subscription = _CompletionCallbacks.Add(handler);
			// When Add returns null, the handler was not kept, so it runs at once on the stored
			// result. ThreadBody sets that result before it closes the list.
			if (subscription == null)
				handler(this._Result.Value);
			return subscription;
		}

		private void ThreadBody()
		{
			TaskOutcome<ResultType> outcome;
			try
			{
				outcome = new TaskOutcome<ResultType>(_Worker((ITaskContext)this));
			}
			catch (Exception ex)
			{
				// A worker exception becomes a failed outcome instead of ending the thread, so
				// subscribers are still notified.
				outcome = new TaskOutcome<ResultType>(ex);
			}
			try
			{
				this.IsRunning = false;
			}
			catch { }
			try
			{
				this.LatestResult = outcome;
			}
			catch { }
			// Close hands back the registered callbacks. They run on the worker thread, after
			// IsRunning and LatestResult have been updated.
			foreach (var callback in _CompletionCallbacks.Close())
				callback?.Invoke(outcome);
		}

		public bool AbortRequested { get { return _AbortFlag != 0; } }

		public void ReportProgress(string status, Nullable<double> progress = new Nullable<double>())
		{
			this.StatusText = status;
			// These setters raise PropertyChanged on the calling thread, normally the worker.
			// Without a value, the mode becomes Indefinite and Progress keeps its old number:
			// ReportProgress("Load", 0.5) followed by ReportProgress("Wait") leaves Progress at
			// 0.5.
			if (!progress.HasValue)
				this.ProgressMode = TaskProgressMode.Indefinite;
			else
			{
				this.ProgressMode = TaskProgressMode.Definite;
				this.Progress = progress.Value;
			}
		}

		public void OnCancel(Action callback)
		{
			// As in Subscribe, a callback that the list does not keep runs immediately.
			if (this._CancelCallbacks.Add(callback) == null)
				callback.Invoke();
		}

		public void ReportMessage(string message, MessageDetails details = null)
		{
			this._Reporter?.ReportMessage(message, details);
		}

		void IMessageReporter.ReportMessage(string message, MessageDetails details) => ReportMessage(message, details);

		public void Execute()
		{
			// Thread.Start throws if the thread has already started, so this suits only tasks from
			// CreateTask, called once.
			_Thread.Start();
		}

		/// <summary>
		/// Adapts the typed outcome to an object outcome by copying Error and boxing Result.
		/// </summary>
		IDisposable MeldeTia.Tasks.ITaskWithProgress.WhenDone(Action<TaskOutcome<object>> callback, System.Windows.Threading.Dispatcher dispatcher) => this.Subscribe(result => callback(new TaskOutcome<object>() { Error = result.Error, Result = result.Result }), dispatcher);
	}
}
