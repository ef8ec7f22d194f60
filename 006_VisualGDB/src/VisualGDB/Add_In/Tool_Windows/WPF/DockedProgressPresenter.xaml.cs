/*
 * Hosts progress displays in a docked panel: timeout prompts, indefinite waits, itemized
 * multi-stage operations and scoped progress reporters, each added as a control to grid. The Run
 * and Handle methods run off the UI thread. They return false when docked progress is disabled or
 * IsActive is false. Otherwise they build their control through the Dispatcher and block until the
 * work or wait ends. They then remove the control, and the panel collapses once grid is empty.
 * Scoped reporters register in _ActiveProgressReporters, which makes HandleGDBTimeout wait on them
 * instead of prompting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using BSPEngine;
using System.Collections.Generic;
using MeldeTia.Tools;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class DockedProgressPresenter : UserControl, IProgressPresenter
	{
		public bool IsActive;
		public DockedProgressPresenter()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Queues action on the UI thread and waits up to timeout ms for it to finish or for
		/// extraEvent. Returns false only when the action had not started; cancel is then set under
		/// sync, so the queued callback later returns without running or touching the disposed done
		/// event. An action that has already started is waited for to its end.
		/// </summary>
		bool TryInvokeWithTimeout(ThreadStart action, WaitHandle extraEvent, int timeout)
		{
			using (var done = new ManualResetEvent(false))
			{
				bool started = false;
				bool cancel = false;
				object sync = new object();
				Dispatcher.BeginInvoke(new ThreadStart(() => {
					lock (sync)
						if (cancel)
							return;
						else
							started = true;
					try
					{ action(); }
					finally
					{
						done.Set();
					}
				}));

				// done is always at index 0, so a result of 0 means the action finished;
				// extraEvent, if present, is index 1, and a timeout returns
				// WaitHandle.WaitTimeout.
				WaitHandle[] handles = new WaitHandle[] { done, extraEvent }.Where(e => e != null).ToArray();
				int handle = WaitHandle.WaitAny(handles, timeout);
				if (handle == 0)
					return true;	//Activation succeeded

				lock (sync)
					if (!started)
					{
						cancel = true;
						return false;
					}

				done.WaitOne();	//If the dispatcher is already busy, this may take infinite time
				return true;
			}
		}

		/// <summary>
		/// Reporters currently shown; every access locks the set itself.
		/// </summary>
		HashSet<LoadProgressReporter> _ActiveProgressReporters = new HashSet<LoadProgressReporter>();

		/// <summary>
		/// Declines with false when docked progress is off or inactive, or when the UI thread
		/// cannot start the prompt within 500 ms. Otherwise returns true once the prompt is
		/// answered or ctx.CompletedEvent is set.
		/// </summary>
		public bool HandleGDBTimeout(GDBTimeoutContext ctx)
		{
			if (HostHelpers.AppServices.DisableDockedProgress || !IsActive)
				return false;

			GDBTimeoutControl ctl = null;
			var decisionMade = new ManualResetEvent(false);

			LoadProgressReporter activeReporter = null;
			lock (_ActiveProgressReporters)
				activeReporter = _ActiveProgressReporters.FirstOrDefault();

			// While a scoped reporter is shown, no prompt is added: the call polls every 100 ms
			// until that reporter is aborted or disposed, or ctx.CompletedEvent fires, and reports
			// the timeout as handled.
			if(activeReporter != null)
			{
				while (!activeReporter.IsAborted && !activeReporter.IsDisposed)
				{
					if (ctx.CompletedEvent == null)
						Thread.Sleep(100);
					else if (ctx.CompletedEvent.WaitOne(100))
						break;
				}
				return true;
			}


			if (!TryInvokeWithTimeout(() =>
			{
				HostHelpers.AppServices.ProjectRegistry?.ShowGDBSession(GDBSessionActivationReason.ProgressDisplayed);

				ctl = new GDBTimeoutControl
				{
					Context = ctx,
				};
				ctl.DecisionMade += (s, e) => decisionMade.Set();

				grid.Children.Add(ctl);
				Visibility = Visibility.Visible;
			}, ctx.CompletedEvent, 500) || ctl == null)
			{
				decisionMade.Close();
				return false;	//Busy or already finished
			}

			// A missing CompletedEvent is replaced by a new, never-set event, so only the user's
			// decision ends the wait.
			WaitHandle.WaitAny(new WaitHandle[] { decisionMade, ctx.CompletedEvent ?? new ManualResetEvent(false) });

			// Removal is queued without waiting; decisionMade is closed there once the control is
			// gone, and the panel stays visible only while other controls remain.
			Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				grid.Children.Remove(ctl);
				ctl.Dispose();
				Visibility = grid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
				decisionMade.Close();
			}));
			return true;
		}

		/// <summary>
		/// ctx is started before its control is shown; the thread then blocks until either wait
		/// event of ctx is set, and removes and disposes the control synchronously before returning
		/// true.
		/// </summary>
		public bool RunIndefiniteProgressOp(SimpleWaitContext ctx)
		{
			if (HostHelpers.AppServices.DisableDockedProgress || !IsActive)
				return false;

			ctx.Start();

			SimpleWaitControl ctl = null;
			Dispatcher.Invoke(new ThreadStart(() =>
			{
				HostHelpers.AppServices.ProjectRegistry?.ShowGDBSession(GDBSessionActivationReason.ProgressDisplayed);

				ctl = new SimpleWaitControl { Context = ctx };

				grid.Children.Add(ctl);
				Visibility = Visibility.Visible;
			}));

			if (ctl == null)
				return false;

			WaitHandle.WaitAny(new[] { ctx.WaitConditionMet, ctx.AlternateWaitConditionEvent }.WhereNotNullArray());

			Dispatcher.Invoke(new ThreadStart(() =>
			{
				grid.Children.Remove(ctl);
				ctl.Dispose();
				Visibility = grid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			}));
			return true;
		}

		/// <summary>
		/// Afterwards the Run and Handle methods return false at once; controls are removed from
		/// grid without being disposed.
		/// </summary>
		public void Deactivate()
		{
			IsActive = false;
			grid.Children.Clear();
			Visibility = Visibility.Collapsed;
		}

		public bool RunItemizedOperation(Action<IBuildTask> operation, string caption, ErrorHandler2 exceptionHandler, string[] stages)
		{
			if (HostHelpers.AppServices.DisableDockedProgress || !IsActive)
				return false;

			// Disposing ctx on every exit stops its pending status-bar updates and clears the
			// status text.
			using (var ctx = new DynamicItemizedProgressContext(Dispatcher, caption, stages))
			{
				ItemizedProgressControl ctl = null;
				Dispatcher.Invoke(new ThreadStart(() =>
				{
					HostHelpers.AppServices.ProjectRegistry?.ShowGDBSession(GDBSessionActivationReason.ProgressDisplayed);

					ctl = new ItemizedProgressControl { Context = ctx, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
					ctl.ExpandedOrCollapsed += (s, e) =>
					  {
						  var item = (ItemizedProgressControl)s;
						  if (e.Expanded)
							  item.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
						  else
							  item.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
					  };

					grid.Children.Add(ctl);
					Visibility = Visibility.Visible;
				}));

				if (ctl == null)
					return false;	//Handle application shutdown

				try
				{
					if (exceptionHandler != null)
					{
						try
						{
							operation(ctx);
						}
						catch (Exception ex)
						{
							// The handler runs on the UI thread; if it sets logReviewed, the
							// operation log is shown. An exception from the handler is carried
							// back and rethrown here; otherwise OperationCanceledException is
							// thrown after the handler has seen the error.
							Exception rethrownException = null;
							Dispatcher.Invoke(new ThreadStart(() =>
							{
								try
								{
									bool logReviewed = false;
									exceptionHandler(ex, ref logReviewed);
									if (logReviewed)
										SimpleErrorDetailWindow.Run(ctx.Log);
								}
								catch (Exception ex2)
								{
									rethrownException = ex2;
								}
							}));

							if (rethrownException != null)
								throw rethrownException;

							throw new OperationCanceledException();
						}
					}
					else
						operation(ctx);
				}
				finally
				{
					Dispatcher.Invoke(new ThreadStart(() =>
					{
						grid.Children.Remove(ctl);
						Visibility = grid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
					}));
				}
				return true;
			}
		}



		/// <summary>
		/// Progress model for one itemized operation: a TrackableTask per stage, a current-stage
		/// pointer that moves the Running mark, an abort flag, a log and status-bar text.
		/// </summary>
		public class DynamicItemizedProgressContext : ItemizedProgressContext, IBuildTask, IGuiDispatcher, IDisposable
		{
			private readonly System.Windows.Threading.Dispatcher _Dispatcher;

			public DynamicItemizedProgressContext(System.Windows.Threading.Dispatcher dispatcher, string caption, string[] stages)
			{
				_Dispatcher = dispatcher;
				Title = caption;
				foreach (string stage in stages)
					Tasks.Add(new TrackableTask { Text = stage });
				Log = new FastColorizedLog();
				// Starting from -1, this marks the first stage Running. With no stages the value
				// clamps to -1, equals the old value, and nothing changes.
				CurrentStage = 0;
			}

			public override void Cancel()
			{
				base.Cancel();
				IsAborted = true;
				Aborted?.Invoke();
			}

			bool ValidateStageIndex(int index)
			{
				if (index < 0 || index >= Tasks.Count)
					return false;
				return true;
			}

			int _CurrentStage = -1;
			public int CurrentStage
			{
				get
				{ return _CurrentStage; }
				// Clamps to the valid range, marks a previous stage still Running as Failed, and
				// marks the new one Running. With 3 stages, after the last succeeds,
				// ReportTaskCompletion sets 2 + 1 = 3, which clamps back to 2, equals the old
				// value and returns, keeping Succeeded.
				set
				{
					DoThrowIfAborted();
					if (value < 0)
						value = 0;
					if (value >= Tasks.Count)
						value = Tasks.Count - 1;

					int oldValue = _CurrentStage;
					if (oldValue == value)
						return;
					if (oldValue >= 0 && oldValue < Tasks.Count)
					{
						if (Tasks[oldValue].Status == TrackableTaskStatus.Running)
							Tasks[oldValue].Status = TrackableTaskStatus.Failed;
					}
					if (value >= 0)
						Tasks[value].Status = TrackableTaskStatus.Running;

					_CurrentStage = value;
					UpdateStatusBar();
				}
			}

			bool _Disposed;

			private void UpdateStatusBar()
			{
				if (_Disposed)
					return;

				// _Disposed is checked again inside because Dispose can run before the queued
				// callback. Progress is scaled to 1000 steps, so 0.25 gives 250 of 1000; NaN shows
				// only the stage caption. Any exception in the update is discarded.
				_Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
				{
					try
					{
						if (_Disposed)
							return;

						var tasks = Tasks;
						int current = _CurrentStage;
						string currentCaption = null;
						if (current >= 0 && current < tasks.Count)
							currentCaption = tasks[current].Text;

						double progress = Progress;
						if (currentCaption != null)
						{
							if (double.IsNaN(progress))
								HostHelpers.AppServices.ProjectRegistry.SetStatusText(currentCaption);
							else
								HostHelpers.AppServices.ProjectRegistry.SetStatusText(currentCaption, (int)(progress * 1000), 1000);
						}
					}
					catch
					{
					}
				}));
			}

			public bool IsAborted { get; private set; }
			public bool ThrowIfCanceled { get; set; }

			void DoThrowIfAborted()
			{
				if (ThrowIfCanceled && IsAborted)
					throw new OperationCanceledException();
			}

			public event System.Threading.ThreadStart Aborted;

			public void AppendLogLine(string text)
			{
				DoThrowIfAborted();
				Logger.Instance.LogInformation(text);
				Log.AppendLine(text);
			}

			public void FlagTaskAsSkipped(int stage)
			{
				if (ValidateStageIndex(stage))
					Tasks[stage].Status = TrackableTaskStatus.Skipped;
			}

			/// <summary>
			/// Runs action synchronously on the UI thread; its exception is rethrown on the calling
			/// thread wrapped in TargetInvocationException.
			/// </summary>
			public TResult InvokeGUIAction<TResult>(ValueFactory<TResult> action)
			{
				TResult result = default(TResult);
				Exception caughtEx = null;
				_Dispatcher.Invoke(new ThreadStart(() =>
				  {
					  try
					  { result = action(); }
					  catch (Exception ex)
					  {
						  caughtEx = ex;
					  }
				  }));

				if (caughtEx != null)
					throw new System.Reflection.TargetInvocationException(caughtEx);

				return result;
			}

			public void QueueGUIAction(Action action)
			{
				DispatcherExtensions.InvokeSafely(_Dispatcher, action, null);
			}

			public void ReportTaskCompletion(bool successful)
			{
				int current = CurrentStage;
				if (ValidateStageIndex(current))
					Tasks[current].Status = successful ? TrackableTaskStatus.Succeeded : TrackableTaskStatus.Failed;
				CurrentStage++;
			}

			public void ReportTaskProgress(string additionalInfo = null)
			{
				ProgressLine = additionalInfo;
				Progress = double.NaN;
				DoThrowIfAborted();
				UpdateStatusBar();
			}

			public void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null)
			{
				// A non-positive maximum means indeterminate progress; otherwise 30 of 120 gives
				// 0.25.
				if (maxProgress <= 0)
					Progress = double.NaN;
				else
					Progress = (double)progress / maxProgress;
				DoThrowIfAborted();
				ProgressLine = additionalInfo;
				UpdateStatusBar();
			}

			/// <summary>
			/// Unlike ReportTaskCompletion, this throws on abort before changing any status.
			/// </summary>
			public void SkipCurrentTask()
			{
				DoThrowIfAborted();
				int current = CurrentStage;
				if (ValidateStageIndex(current))
					Tasks[current].Status = TrackableTaskStatus.Skipped;
				CurrentStage++;
			}

			/// <summary>
			/// Marks the current stage Failed and every later stage Skipped, then shows the
			/// exception message with progress reset to 0.
			/// </summary>
			public void OnExceptionCaught(Exception ex)
			{
				int current = CurrentStage;
				if (ValidateStageIndex(current))
					Tasks[current].Status = TrackableTaskStatus.Failed;

				for (int i = current + 1; i < Tasks.Count; i++)
					Tasks[i].Status = TrackableTaskStatus.Skipped;

				HasFailed = true;
				ProgressLine = ex?.Message;
				Progress = 0;
				UpdateStatusBar();
			}

			/// <summary>
			/// Setting _Disposed first makes queued status-bar updates return early before the text
			/// is cleared.
			/// </summary>
			public void Dispose()
			{
				_Disposed = true;
				DispatcherExtensions.InvokeSafely(_Dispatcher, () => HostHelpers.AppServices.ProjectRegistry.SetStatusText(null, 0, 0), null);
			}
		}


		/// <summary>
		/// Does not check IsActive or DisableDockedProgress; the control stays in grid until the
		/// returned reporter is disposed.
		/// </summary>
		public BSPEngine.ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages)
		{
			var ctx = new DockedProgressPresenter.DynamicItemizedProgressContext(Dispatcher, caption, stages);
			ItemizedProgressControl ctl = null;
			Dispatcher.Invoke(new ThreadStart(() =>
			{
				HostHelpers.AppServices.ProjectRegistry?.ShowGDBSession(GDBSessionActivationReason.ProgressDisplayed);

				ctl = new ItemizedProgressControl { Context = ctx, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };

				grid.Children.Add(ctl);
				Visibility = Visibility.Visible;
			}));

			return new LoadProgressReporter(this, ctl, ctx);
		}


		private class LoadProgressReporter : BSPEngine.ILoadProgressReporter, IDisposable
		{
			DockedProgressPresenter _Presenter;
			DynamicItemizedProgressContext _Context;
			ItemizedProgressControl _Control;

			public event System.Threading.ThreadStart Aborted
			{
				add { _Context.Aborted += value; }
				remove { _Context.Aborted -= value; }
			}

			public event ThreadStart Disposed;

			public LoadProgressReporter(DockedProgressPresenter dockedProgressPresenter, ItemizedProgressControl ctl, DynamicItemizedProgressContext ctx)
			{
				_Presenter = dockedProgressPresenter;
				_Control = ctl;
				_Context = ctx;
				// Once the operation is cancelled, log and progress calls now throw
				// OperationCanceledException. Registering makes HandleGDBTimeout wait on this
				// reporter instead of prompting.
				_Context.ThrowIfCanceled = true;
				lock (_Presenter._ActiveProgressReporters)
					_Presenter._ActiveProgressReporters.Add(this);
			}

			public bool IsAborted => _Context.IsAborted;

			public void AppendLogLine(string text)
			{
				_Context.AppendLogLine(text);
			}

			public bool IsDisposed { get; private set; }

			public void Dispose()
			{
				// IsDisposed is set first so HandleGDBTimeout's polling loop can end; then the
				// control is removed, the reporter unregistered, Disposed raised and the context
				// disposed, clearing the status text.
				IsDisposed = true;
				_Presenter.Dispatcher.Invoke(new ThreadStart(() =>
				{
					_Presenter.grid.Children.Remove(_Control);
					_Presenter.Visibility = _Presenter.grid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
				}));

				lock (_Presenter._ActiveProgressReporters)
					_Presenter._ActiveProgressReporters.Remove(this);

				Disposed?.Invoke();
				_Context?.Dispose();
			}

			public void ReportTaskCompletion(bool successful)
			{
				_Context.ReportTaskCompletion(successful);
			}

			/// <summary>
			/// Shows the exception through MessageDialogs on the UI thread and, unless it is a
			/// cancellation, opens the operation log.
			/// </summary>
			public void ReportException(Exception ex)
			{
				_Presenter.Dispatcher.Invoke(new ThreadStart(() =>
				{
					MessageDialogs.HandleException(ex);
							if (!(ex is OperationCanceledException))
								SimpleErrorDetailWindow.Run(_Context.Log);
				}));
			}

			public void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null)
			{
				_Context.ReportTaskProgress(progress, maxProgress, additionalInfo);
			}
		}
	}
}
