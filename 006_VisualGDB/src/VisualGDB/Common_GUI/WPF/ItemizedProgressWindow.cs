using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Runs a long operation made of named stages on a worker thread. When it takes longer than a
	/// given time, a window lists the stages with the state of each (done, running, skipped or
	/// failed), the progress of the running one and the lines the operation logs, and lets the
	/// user cancel it.
	/// </summary>
	public class ItemizedProgressWindow : Window
	{
		enum StageState { Pending, Running, Done, Skipped, Failed }

		readonly Task _Task;
		readonly ItemsControl _StageList = new ItemsControl { Margin = new Thickness(0, 8, 0, 0) };
		readonly ProgressBar _Progress = new ProgressBar { Height = 16, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 0) };
		readonly TextBlock _ProgressText = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
		readonly TextBox _Log = new TextBox { IsReadOnly = true, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
		readonly Button _Cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
		bool _Finished;

		ItemizedProgressWindow(Task task, string title, string caption)
		{
			_Task = task;
			Title = title;
			Width = 480;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			var panel = new StackPanel { Margin = new Thickness(12) };
			panel.Children.Add(new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold });
			panel.Children.Add(_StageList);
			panel.Children.Add(_Progress);
			panel.Children.Add(_ProgressText);
			panel.Children.Add(_Log);
			panel.Children.Add(_Cancel);
			Content = panel;

			_Cancel.Click += (s, e) => _Task.Abort();
			Closing += (s, e) =>
			{
				// The window stays until the operation has stopped; closing it asks to cancel.
				if (!_Finished)
				{
					e.Cancel = true;
					_Task.Abort();
				}
			};
			Refresh();
		}

		/// <summary>
		/// Runs the action, showing the window when it has not finished after noFormTimeout
		/// milliseconds. An exception of the action goes to the exception handler first; one it
		/// does not handle is thrown here. A handled exception or a cancel gives the default
		/// value.
		/// </summary>
		public static ResultType RunAction<ResultType>(IOperationCallback<ResultType> action, string title, string caption, ErrorHandler2 exceptionHandler, int noFormTimeout, params string[] stages)
		{
			var task = new Task(stages ?? new string[0]);
			ResultType result = default(ResultType);
			Exception failure = null;
			var done = new ManualResetEvent(false);
			ItemizedProgressWindow window = null;

			var worker = new Thread(() =>
			{
				try
				{
					result = action(task);
					task.CompleteRemaining(true);
				}
				catch (Exception ex)
				{
					failure = ex;
					task.CompleteRemaining(false);
				}
				finally
				{
					done.Set();
					var wnd = window;
					wnd?.Dispatcher.BeginInvoke((Action)(() => { wnd._Finished = true; wnd.Close(); }));
				}
			}) { IsBackground = true, Name = title };
			worker.SetApartmentState(ApartmentState.STA);
			worker.Start();

			if (!done.WaitOne(Math.Max(0, noFormTimeout)))
			{
				window = new ItemizedProgressWindow(task, title, caption);
				task.Window = window;
				// The worker may have finished between the wait and the window being made.
				if (!done.WaitOne(0))
					HostHelpers.ShowWindowDialog(window);
				done.WaitOne();
			}

			if (failure != null)
			{
				if (failure is OperationCanceledException && task.IsAborted)
					return default(ResultType);
				bool handled = false;
				exceptionHandler?.Invoke(failure, ref handled);
				if (!handled)
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
				return default(ResultType);
			}
			return result;
		}

		void Refresh()
		{
			_StageList.Items.Clear();
			var states = _Task.GetStates();
			for (int i = 0; i < _Task.Stages.Length; i++)
			{
				string marker;
				switch (states[i])
				{
					case StageState.Done: marker = "\u2714 "; break;
					case StageState.Running: marker = "\u25BA "; break;
					case StageState.Skipped: marker = "\u2013 "; break;
					case StageState.Failed: marker = "\u2716 "; break;
					default: marker = "   "; break;
				}
				_StageList.Items.Add(new TextBlock { Text = marker + _Task.Stages[i], FontWeight = states[i] == StageState.Running ? FontWeights.Bold : FontWeights.Normal });
			}
			double fraction = _Task.Fraction;
			_Progress.IsIndeterminate = fraction < 0;
			if (fraction >= 0)
				_Progress.Value = fraction;
			_ProgressText.Text = _Task.ProgressText ?? "";
			string log = _Task.LogText;
			if (!string.IsNullOrEmpty(log))
			{
				_Log.Visibility = Visibility.Visible;
				_Log.Text = log;
				_Log.ScrollToEnd();
			}
			_Cancel.IsEnabled = !_Task.IsAborted;
		}

		/// <summary>
		/// What the operation reports its progress to; the window shows it.
		/// </summary>
		class Task : IBuildTask
		{
			public readonly string[] Stages;
			readonly StageState[] _States;
			readonly System.Text.StringBuilder _Log = new System.Text.StringBuilder();
			readonly object _Lock = new object();
			int _CurrentStage = -1;
			double _Fraction = -1;
			string _ProgressText;
			volatile bool _Aborted;
			public volatile ItemizedProgressWindow Window;

			public Task(string[] stages)
			{
				Stages = stages;
				_States = new StageState[stages.Length];
			}

			public StageState[] GetStates()
			{
				lock (_Lock)
					return (StageState[])_States.Clone();
			}

			public double Fraction => _Fraction;
			public string ProgressText => _ProgressText;

			public string LogText
			{
				get { lock (_Lock) return _Log.ToString(); }
			}

			void Changed()
			{
				var wnd = Window;
				wnd?.Dispatcher.BeginInvoke((Action)wnd.Refresh, DispatcherPriority.Background);
			}

			void CheckCanceled()
			{
				if (_Aborted && ThrowIfCanceled)
					throw new OperationCanceledException();
			}

			public int CurrentStage
			{
				get { return _CurrentStage; }
				set
				{
					lock (_Lock)
					{
						// Moving on finishes the stage that was running.
						if (_CurrentStage >= 0 && _CurrentStage < _States.Length && _States[_CurrentStage] == StageState.Running)
							_States[_CurrentStage] = StageState.Done;
						_CurrentStage = value;
						if (value >= 0 && value < _States.Length)
							_States[value] = StageState.Running;
						_Fraction = -1;
						_ProgressText = null;
					}
					Changed();
					CheckCanceled();
				}
			}

			public void ReportTaskProgress(string text = null)
			{
				_ProgressText = text;
				_Fraction = -1;
				Changed();
				CheckCanceled();
			}

			public void ReportTaskProgress(long done, long total, string text = null)
			{
				_ProgressText = text;
				_Fraction = total > 0 ? Math.Min(1.0, (double)done / total) : -1;
				Changed();
				CheckCanceled();
			}

			public void SkipCurrentTask()
			{
				lock (_Lock)
					if (_CurrentStage >= 0 && _CurrentStage < _States.Length)
						_States[_CurrentStage] = StageState.Skipped;
				Changed();
			}

			public void ReportTaskCompletion(bool success)
			{
				lock (_Lock)
					if (_CurrentStage >= 0 && _CurrentStage < _States.Length)
						_States[_CurrentStage] = success ? StageState.Done : StageState.Failed;
				Changed();
			}

			public void FlagTaskAsSkipped(int index)
			{
				lock (_Lock)
					if (index >= 0 && index < _States.Length)
						_States[index] = StageState.Skipped;
				Changed();
			}

			/// <summary>
			/// At the end of the operation the running stage is done (or failed); stages never
			/// reached stay pending.
			/// </summary>
			public void CompleteRemaining(bool success)
			{
				lock (_Lock)
					if (_CurrentStage >= 0 && _CurrentStage < _States.Length && _States[_CurrentStage] == StageState.Running)
						_States[_CurrentStage] = success ? StageState.Done : StageState.Failed;
				Changed();
			}

			public void AppendLogLine(string line)
			{
				lock (_Lock)
					_Log.AppendLine(line);
				Changed();
			}

			public bool IsAborted => _Aborted;

			public event ThreadStart Aborted;

			public bool ThrowIfCanceled { get; set; }

			public void Abort()
			{
				if (_Aborted)
					return;
				_Aborted = true;
				Aborted?.Invoke();
				Changed();
			}

			public void QueueGUIAction(Action action)
			{
				var wnd = Window;
				if (wnd != null)
					wnd.Dispatcher.BeginInvoke(action);
				else
					HostHelpers.TryBeginInvoke(() => action(), false);
			}

			public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> func)
			{
				var wnd = Window;
				if (wnd != null && !wnd.Dispatcher.CheckAccess())
					return (_Result)wnd.Dispatcher.Invoke(func);
				return func();
			}
		}
	}
}
