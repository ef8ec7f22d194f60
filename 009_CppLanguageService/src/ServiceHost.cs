using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// How the language service reaches the package that hosts it: the IDE-side services (tool
/// windows, real-time watch, the VisualGDB projects), the global settings, the add-in's folders
/// and the main (UI) thread. The main thread is the package's (see ServiceLocator).
/// </summary>
internal static class ServiceHost
{
	/// <summary>The IDE-side services of the package and its global settings.</summary>
	public static class SettingsManager
	{
		/// <summary>The IDE-side services; their members do nothing while the package has no IDE host.</summary>
		public static IdeServices GetInstance()
		{
			return new IdeServices(ServiceLocator.Instance?.GetIdeServices() as DebuggerToolHost);
		}

		/// <summary>The global VisualGDB settings.</summary>
		public static VisualGDB.VisualGDBSettings GetSettings()
		{
			return ServiceLocator.Instance?.GetSettings();
		}

		public static bool IsUIThread()
		{
			return MainThreadDispatcher.CheckAccess();
		}
	}

	/// <summary>The services of the IDE host the language service asks for.</summary>
	public sealed class IdeServices
	{
		readonly DebuggerToolHost _Host;

		internal IdeServices(DebuggerToolHost host)
		{
			_Host = host;
		}

		/// <summary>The C++ language service now in use (its settings and annotated keywords), or null before one started.</summary>
		public CppLanguageService.CppLanguageServiceObject GetLanguageSettings()
		{
			return CppLanguageService.CppLanguageServiceObject.ActiveService;
		}

		/// <summary>The VisualGDB project whose project file is given, or null when the solution has none.</summary>
		public ProjectHandle GetHierarchyForFile(string projectPath)
		{
			if (_Host == null || string.IsNullOrEmpty(projectPath))
				return null;
			return _Host.GetProjectEntry(projectPath);
		}

		/// <summary>The tool window of the kind, shown if it was not; null without an IDE host.</summary>
		public object GetToolWindow(AuxiliaryWindowType kind)
		{
			return _Host?.GetToolWindow(kind);
		}

		/// <summary>True once the IDE host has started to shut down; work that would outlive it is not started then.</summary>
		public bool ShuttingDown()
		{
			return _Host != null && _Host.IsShuttingDown;
		}

		/// <summary>Real-time watch requests go to the IDE host, so they are possible only when there is one.</summary>
		public bool IsRealtimeWatchAvailable()
		{
			return _Host != null;
		}

		public void AddRealtimeWatch(RealtimeWatchRequest request)
		{
			_Host?.OnRealtimeWatchRequest(request);
		}

		/// <summary>
		/// True when the debugger is stopped, so the value a function returned on the last step can be
		/// shown among the automatic expressions.
		/// </summary>
		public bool ShowReturnedValue()
		{
			return _Host != null && _Host.IsInBreakMode;
		}

		/// <summary>The debug session the IDE host runs now (its windows that follow the editor), or null when none runs.</summary>
		public ActiveDebugSession GetDebugSession()
		{
			return _Host?.Session?.Session != null ? new ActiveDebugSession(_Host) : null;
		}

		/// <summary>Shows a window that is not modal above the IDE's main window.</summary>
		public void ShowWindowOnTop(Window window)
		{
			IntPtr mainWindow = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
			if (mainWindow != IntPtr.Zero)
				new WindowInteropHelper(window).Owner = mainWindow;
			else
				window.Topmost = true;
			window.Show();
			window.Activate();
		}
	}

	static System.Windows.Threading.Dispatcher MainThreadDispatcher => Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

	/// <summary>The folder of the add-in's binaries (the bundled scripts and tuning files are there).</summary>
	public static string GetBinariesFolder()
	{
		return Path.GetDirectoryName(typeof(ServiceHost).Assembly.Location);
	}

	/// <summary>The full path of the add-in's main assembly.</summary>
	public static string GetPackagePath()
	{
		return ServiceLocator.GetMainAssemblyPath();
	}

	/// <summary>The add-in's folder for user data (user copies of the tuning files are there).</summary>
	public static string GetUserDataFolder()
	{
		return ServiceLocator.GetAppDataDirectory();
	}

	/// <summary>A sub-folder of the add-in's user data folder, created when missing.</summary>
	public static string GetSettingsSubfolder(string name)
	{
		string dir = Path.Combine(ServiceLocator.GetAppDataDirectory(), name);
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>Runs the action on the main thread; waits for it when wait is set.</summary>
	public static void BackgroundInvoke(Action action, bool wait)
	{
		ServiceLocator.Invoke(action, wait);
	}

	/// <summary>Runs the action on the main thread and waits for it.</summary>
	public static void RunOnUIThread(Action action)
	{
		ServiceLocator.Invoke(action, true);
	}

	/// <summary>
	/// Runs the function on the main thread and returns its result; without throwOnError an
	/// exception the function throws gives the default value instead.
	/// </summary>
	public static T EvaluateOnUIThread<T>(Func<T> function, bool throwOnError)
	{
		try
		{
			return ServiceLocator.EnsureCOMThread(function);
		}
		catch (Exception) when (!throwOnError)
		{
			return default(T);
		}
	}

	/// <summary>Queues the action on the main thread and returns at once.</summary>
	public static void PostToUIThread(Action action)
	{
		ServiceLocator.BeginInvoke(action);
	}

	/// <summary>Runs the action on a worker thread of the pool.</summary>
	public static void RunInBackground(Action action)
	{
		ThreadPoolQueue.Enqueue(action);
	}

	/// <summary>
	/// Runs the action in the background: on a worker thread of the pool, or on a thread of its
	/// own for long-running work; an exception it throws goes to onError (reported when null).
	/// </summary>
	public static void RunInBackground(Action action, Action<Exception> onError, BackgroundWorkMode options)
	{
		Action guarded = () =>
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				if (onError != null)
					onError(ex);
				else
					CppLanguageService.CppLanguageServiceObject.ReportException(ex, true);
			}
		};
		if (options == BackgroundWorkMode.LongRunning)
			new Thread(() => guarded()) { IsBackground = true, Name = "Language service background work" }.Start();
		else
			ThreadPool.QueueUserWorkItem(_ => guarded());
	}

	/// <summary>Work for the thread pool; an exception the work throws is reported, not lost.</summary>
	public static class ThreadPoolQueue
	{
		public static void Enqueue(Action action)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					CppLanguageService.CppLanguageServiceObject.ReportException(ex, true);
				}
			});
		}
	}

	/// <summary>
	/// Called before the service edits a document itself: IDE buffers are edited only on the main
	/// thread, so a call from another thread is refused before anything changes.
	/// </summary>
	public static void PrepareForEdit()
	{
		if (!SettingsManager.IsUIThread())
			throw new InvalidOperationException("Documents can only be edited on the main thread");
	}
}
