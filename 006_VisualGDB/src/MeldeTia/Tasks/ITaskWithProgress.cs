/*
 * Declares a cancellable task that raises property change notifications for its status text,
 * progress mode and progress; WhenDone registers an outcome handler, optionally on a given
 * Dispatcher, and returns an IDisposable.
 */
using System;
using System.Windows.Threading;
using System.ComponentModel;

namespace MeldeTia.Tasks
{
	public enum TaskProgressMode
	{
		None,
		Indefinite,
		Definite,
	}

	public interface ITaskWithProgress : INotifyPropertyChanged
	{
		string StatusText { get; }
		TaskProgressMode ProgressMode { get; }
		double Progress { get; }
		bool IsRunning { get; }

		void Cancel();
		IDisposable WhenDone(Action<TaskOutcome<object>> handler, Dispatcher specificDispatcher = null);
	}
}
