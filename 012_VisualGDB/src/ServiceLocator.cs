using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using VisualGDB;
using VisualGDB.GUI.WPF;

/// <summary>
/// Where package code finds the add-in host (Instance, also reached as Current, d, SettingsAccess
/// and SettingsStore) and the helpers it shares: running work on the IDE's main thread, the
/// add-in's registry keys and folders, temporary files and modal dialogs.
/// The main thread is the one that set Instance (the package sets it while initializing).
/// </summary>
internal static class ServiceLocator
{
	/// <summary>Work to run on the main thread that returns a result.</summary>
	public delegate T DeferredAction<T>();

	private static AddInBase _Instance;
	private static Dispatcher _MainDispatcher;
	private static readonly object _InitLock = new object();
	private static List<Action> _PendingInitializationTasks = new List<Action>();

	public static AddInBase Instance
	{
		get { return _Instance; }
		set
		{
			_Instance = value;
			if (value != null && _MainDispatcher == null)
				_MainDispatcher = Dispatcher.CurrentDispatcher;
		}
	}

	public static AddInBase Current => _Instance;

	/// <summary>The package that created the add-in host, or null before it did.</summary>
	public static VisualGDB.VSPackage.VisualGDBPackageCommon Package => _Instance?.GetLanguageServicePackage();

	/// <summary>The source file the C/C++ language service last worked on (the active editor's), or null.</summary>
	public static SourceFileSession Session => CppLanguageService.CppLanguageServiceObject.ActiveService?.ServiceWrapper?.GetDefaultFileHandler() as SourceFileSession;
	public static AddInBase d => _Instance;
	public static AddInBase SettingsAccess => _Instance;
	public static AddInBase SettingsStore => _Instance;

	private static Dispatcher MainDispatcher => _MainDispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

	private static bool IsMainThread => MainDispatcher.CheckAccess();

	#region Registry and folders
	/// <summary>The add-in's key under HKEY_CURRENT_USER\Software, named after the add-in's assembly.</summary>
	private static string RootKeyPath => @"Software\" + typeof(ServiceLocator).Assembly.GetName().Name;

	/// <summary>
	/// The key with the add-in's installation-wide switches. A writable request creates the key when
	/// it is missing; a read-only one returns null then.
	/// </summary>
	public static RegistryKey GetRegistryKeyForInstallationSettings(bool writable)
	{
		try
		{
			return writable ? Registry.CurrentUser.CreateSubKey(RootKeyPath) : Registry.CurrentUser.OpenSubKey(RootKeyPath, false);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.LogException(ex, "failed to open the installation settings key");
			return null;
		}
	}

	public static RegistryKey b1(bool writable)
	{
		return GetRegistryKeyForInstallationSettings(writable);
	}

	/// <summary>A sub-key of the add-in's key (for example "Preferences\Wizards"), created when writable.</summary>
	public static RegistryKey OpenCurrentUserKey(string subKey, bool writable)
	{
		string path = RootKeyPath + "\\" + subKey;
		try
		{
			return writable ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path, false);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.LogException(ex, "failed to open " + path);
			return null;
		}
	}

	/// <summary>The add-in's folder under the user's local application data, created on first use.</summary>
	public static string GetAppDataDirectory()
	{
		string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(ServiceLocator).Assembly.GetName().Name);
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A new unique file name in the system's temporary folder; the file is not created.</summary>
	public static string GetTemporaryFileName()
	{
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
	}

	private static Type[] _LaunchOptionTypes;

	/// <summary>
	/// The extra types that launch options XML may hold in its base-typed fields (the session
	/// parameters and the project information of a launch): every concrete class of the add-in's
	/// assembly derived from those field types, found once and kept.
	/// </summary>
	public static Type[] GetLaunchOptionTypes()
	{
		if (_LaunchOptionTypes == null)
		{
			var baseTypes = new[] { typeof(GDBSessionLaunchOptions.HighLevelSessionParameters), typeof(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging) };
			var found = new List<Type>();
			Type[] candidates;
			try
			{
				candidates = typeof(GDBSessionLaunchOptions).Assembly.GetTypes();
			}
			catch (System.Reflection.ReflectionTypeLoadException ex)
			{
				candidates = Array.FindAll(ex.Types, t => t != null);
			}

			foreach (var t in candidates)
			{
				if (t.IsAbstract || t.IsGenericTypeDefinition || t.GetConstructor(Type.EmptyTypes) == null)
					continue;
				foreach (var b in baseTypes)
					if (t != b && b.IsAssignableFrom(t))
					{
						found.Add(t);
						break;
					}
			}
			_LaunchOptionTypes = found.ToArray();
		}
		return _LaunchOptionTypes;
	}

	/// <summary>Full path of the add-in's main assembly; its folder holds the project templates.</summary>
	public static string GetMainAssemblyPath()
	{
		return typeof(ServiceLocator).Assembly.Location;
	}

	/// <summary>
	/// The form of a path used as a lookup key: full path with backslashes and no trailing
	/// separator, lowercased unless caseSensitive is set. URLs and other non-rooted paths only get
	/// their separators unified.
	/// </summary>
	public static string GetPathKey(string path, bool caseSensitive)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		string result = path;
		if (!path.Contains("://"))
		{
			result = path.Replace('/', '\\');
			try
			{
				if (Path.IsPathRooted(result))
					result = Path.GetFullPath(result);
			}
			catch (Exception)
			{
			}
			if (result.Length > 3)
				result = result.TrimEnd('\\');
		}
		return caseSensitive ? result : result.ToLowerInvariant();
	}
	#endregion

	#region Main thread
	/// <summary>Runs the action on the main thread; waits for it when synchronous is set.</summary>
	public static void Invoke(Action action, bool synchronous)
	{
		if (IsMainThread && synchronous)
			action();
		else if (synchronous)
			MainDispatcher.Invoke(action);
		else
			MainDispatcher.BeginInvoke(action);
	}

	public static void u1(Action action, bool synchronous)
	{
		Invoke(action, synchronous);
	}

	public static void BeginInvoke(Action action)
	{
		MainDispatcher.BeginInvoke(action);
	}

	public static void j2(ThreadStart action)
	{
		MainDispatcher.BeginInvoke(action);
	}

	public static void k1(Action action)
	{
		MainDispatcher.BeginInvoke(action);
	}

	public static void InvokeOnMainThread(Action action)
	{
		Invoke(action, true);
	}

	public static void InvokeInMainThread(Action action)
	{
		Invoke(action, true);
	}

	public static T InvokeOnMainThread<T>(DeferredAction<T> action)
	{
		return RunOnMainThread(action);
	}

	public static T RunOnMainThread<T>(DeferredAction<T> action)
	{
		if (IsMainThread)
			return action();
		return (T)MainDispatcher.Invoke(action);
	}

	public static T l<T>(DeferredAction<T> action)
	{
		return RunOnMainThread(action);
	}

	/// <summary>Runs the function on the main thread, waiting for its result (the UI automation wrappers read the WPF tree through it).</summary>
	public static T Run<T>(Func<T> func)
	{
		if (IsMainThread)
			return func();
		return MainDispatcher.Invoke(func);
	}

	/// <summary>Runs the action on the main thread and waits for it.</summary>
	public static void Run(ThreadStart action)
	{
		if (IsMainThread)
			action();
		else
			MainDispatcher.Invoke(action);
	}

	/// <summary>The IDE's COM objects live on the main thread, so the call is made there.</summary>
	public static T EnsureCOMThread<T>(Func<T> action)
	{
		if (IsMainThread)
			return action();
		return MainDispatcher.Invoke(action);
	}

	/// <summary>
	/// The configuration block shared with the test host process of the given ID, or null when it
	/// cannot be opened.
	/// </summary>
	public static ProcessHostChannel OpenTestHostChannel(int processId)
	{
		try
		{
			return new ProcessHostChannel(HostHelpers.CreateTestHostMapping(processId));
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.LogException(ex, "failed to open the test host configuration block");
			return null;
		}
	}

	/// <summary>
	/// Runs the action on the main thread like EnsureCOMThread(action); with logExceptions a failure
	/// is also written to the log before it reaches the caller.
	/// </summary>
	public static T EnsureCOMThread<T>(Func<T> action, bool logExceptions)
	{
		try
		{
			return EnsureCOMThread(action);
		}
		catch (Exception ex)
		{
			if (logExceptions)
				Diagnostics2.Log.LogException(ex, "a call on the COM thread failed");
			throw;
		}
	}

	/// <summary>
	/// Runs the action on the main thread after the current call has returned, or waits for it when
	/// synchronous is set.
	/// </summary>
	public static void RunDeferred<T>(DeferredAction<T> action, bool synchronous)
	{
		if (synchronous)
			RunOnMainThread(action);
		else
			MainDispatcher.BeginInvoke(new Action(() => action()));
	}

	public static void InvokeOnGuiThread<T>(DeferredAction<T> action, bool synchronous)
	{
		RunDeferred(action, synchronous);
	}

	/// <summary>
	/// Queues work for the end of the package's initialization round (see RunInitializationRoundTasks); once that round is
	/// over, the work is posted to the main thread right away.
	/// </summary>
	public static void ScheduleMainThreadInitializationRoundTask(Action action)
	{
		lock (_InitLock)
		{
			if (_PendingInitializationTasks != null)
			{
				_PendingInitializationTasks.Add(action);
				return;
			}
		}
		MainDispatcher.BeginInvoke(action);
	}

	/// <summary>Ends the initialization round: the queued tasks run now, in the order they were queued.</summary>
	public static void RunInitializationRoundTasks()
	{
		List<Action> tasks;
		lock (_InitLock)
		{
			tasks = _PendingInitializationTasks;
			_PendingInitializationTasks = null;
		}
		if (tasks == null)
			return;
		foreach (var task in tasks)
		{
			try
			{
				task();
			}
			catch (Exception ex)
			{
				Diagnostics2.VsLog.h(ex, "failed to run an initialization task");
			}
		}
	}

	/// <summary>
	/// Runs the operation on a worker thread and then, on the dispatcher's thread, either the
	/// completer with its result or the error handler with its exception; the final action runs
	/// last in both cases.
	/// </summary>
	public static void RunBackgroundOpWithInvokedCompleter<T>(Dispatcher dispatcher, Func<T> operation, Action<T> completer, Action<Exception> errorHandler, Action finalAction)
	{
		var thread = new Thread(() =>
		{
			T result = default(T);
			Exception error = null;
			try
			{
				result = operation();
			}
			catch (Exception ex)
			{
				error = ex;
			}

			dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (error == null)
						completer?.Invoke(result);
					else
						errorHandler?.Invoke(error);
				}
				catch (Exception ex)
				{
					ErrorReporter2.ReportException(ex);
				}
				finally
				{
					finalAction?.Invoke();
				}
			}));
		}) { IsBackground = true, Name = "Background operation" };
		thread.Start();
	}
	#endregion

	#region Dialogs and messages
	/// <summary>
	/// Shows a modal window through the IDE host when there is one (so it is parented to the IDE),
	/// or on its own otherwise.
	/// </summary>
	public static bool? ShowDialog(Window window)
	{
		if (Instance?.GetIdeServices() is DebuggerToolHost host)
			return host.ShowModalDialog(window);
		return window.ShowDialog();
	}

	public static bool? s(Window window)
	{
		return ShowDialog(window);
	}

	public static void ShowModalWindow(Window window)
	{
		ShowDialog(window);
	}

	/// <summary>Writes debugger output to the diagnostic log.</summary>
	public static void LogDebuggerOutput(string text)
	{
		Diagnostics2.DebugLog.b(text?.TrimEnd('\r', '\n'));
	}

	/// <summary>
	/// Answers a question that the user may have answered for good: Yes and No are returned as
	/// stored; Ask shows the question with a "remember" checkbox and stores the answer (saving the
	/// settings) when it is ticked.
	/// </summary>
	public static bool RememberYesNoAnswer(ref VisualGDBSettings.YesNoAsk setting, string question)
	{
		if (setting == VisualGDBSettings.YesNoAsk.Yes)
			return true;
		if (setting == VisualGDBSettings.YesNoAsk.No)
			return false;

		bool remember = false;
		bool answer = MessageDialogs.AskYesNoWithCheckBox(question, "Remember my answer", ref remember, AdvancedMessageBox.MessageBoxImageType.Question);
		if (remember)
		{
			setting = answer ? VisualGDBSettings.YesNoAsk.Yes : VisualGDBSettings.YesNoAsk.No;
			Instance?.GetSettings()?.Save();
		}
		return answer;
	}
	#endregion

	/// <summary>
	/// Lets editors of integration test set files learn about saves of such files made anywhere in
	/// the IDE.
	/// </summary>
	public static class TestSetFiles
	{
		private static event Action<string> Saved;

		public static void AddSaveHandler(Action<string> handler)
		{
			Saved += handler;
		}

		public static void RemoveSaveHandler(Action<string> handler)
		{
			Saved -= handler;
		}

		/// <summary>Tells every registered handler that the file at the path was saved.</summary>
		public static void NotifySaved(string path)
		{
			Saved?.Invoke(path);
		}
	}
}
