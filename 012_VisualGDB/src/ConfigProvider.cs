/// <summary>
/// Exposes a project's build configurations to Visual Studio through its configuration-provider
/// interfaces. Each BuildConfiguration is wrapped in a ProjectConfig, and the list is built lazily
/// and cached until a config-name change clears it and is forwarded to advised sinks. A
/// ProjectConfig serves property pages and debug launch, and hands out a BuildableConfig that
/// starts builds. A BuildJob runs each build on a background thread under an optional mutex, queues
/// output under a lock and posts it to the dispatcher captured at construction, where it becomes
/// output-pane text or task-list items. A 500 ms dispatcher timer lets status callbacks cancel; at
/// thread end the dispatcher raises BuildFailed with the error, or null on success, and ends the
/// session.
/// </summary>
public struct ItemKey
{
	public HierarchyBase Host;

	public uint Id;

	public ItemKey(HierarchyBase host, uint id)
	{
		// Zeroes every field first, so any field not set below starts at its default value.
		this = default(ItemKey);
		this.Host = host;
		this.Id = id;
	}

}

[System.Runtime.InteropServices.ComVisible(true)]
internal partial class ConfigProvider : Microsoft.VisualStudio.Shell.Interop.IVsCfgProvider2, Microsoft.VisualStudio.Shell.Interop.IVsCfgProvider, Microsoft.VisualStudio.Shell.Interop.IVsProjectCfgProvider, Microsoft.VisualStudio.Shell.Interop.IVsExtensibleObject
{
	/// <summary>
	/// Cache filled by GetConfigs and cleared by OnConfigNamesChanged. Between name changes every
	/// caller gets the same ProjectConfig instances, so their cached BuildableConfig and page lists
	/// persist.
	/// </summary>
	private ConfigProvider.ProjectConfig[] configs;

	/// <summary>
	/// Most recent job started by any BuildableConfig of this provider. The Start* methods refuse a
	/// new build while it is not finished, so at most one job runs per provider.
	/// </summary>
	private ConfigProvider.BuildJob buildJob;

	/// <summary>
	/// May be null; RefreshPages reads it through ?. and then keeps whatever page list it already
	/// had.
	/// </summary>
	private ConfigProvider.IConfigSource configSource;

	private ProjectHierarchy project;

	private CallbackRegistry<Microsoft.VisualStudio.Shell.Interop.IVsCfgProviderEvents> providerEvents;

	/// <summary>
	/// Builds one ProjectConfig per configuration from k2_2().c_4() on first use. Later calls
	/// return the same array until OnConfigNamesChanged nulls it.
	/// </summary>
	private ConfigProvider.ProjectConfig[] GetConfigs()
	{
		if (configs == null)
		{
			System.Collections.Generic.IEnumerable<BuildConfiguration> allConfigs = this.project.ItemInfo.k2_2().c_4();
			System.Func<BuildConfiguration, ConfigProvider.ProjectConfig> factory = new System.Func<BuildConfiguration, ConfigProvider.ProjectConfig>(CreateConfig);
			configs = System.Linq.Enumerable.ToArray<ConfigProvider.ProjectConfig>(System.Linq.Enumerable.Select<BuildConfiguration, ConfigProvider.ProjectConfig>(allConfigs, factory));
		}

		return configs;
	}

	/// <summary>
	/// Throws when k2_2() yields null, so a constructed provider always has a manager.
	/// </summary>
	public ConfigProvider(ProjectHierarchy project, ConfigProvider.IConfigSource source)
	{
		this.providerEvents = new CallbackRegistry<Microsoft.VisualStudio.Shell.Interop.IVsCfgProviderEvents>();
		this.project = project;
		this.configSource = source;
		ConfigurationManager2 manager = this.project.ItemInfo.k2_2();
		if (manager != null)
		{
			ObservableConfigurationManager observableManager = manager as ObservableConfigurationManager;
			if (observableManager != null)
			{
				// Only an ObservableConfigurationManager is given the OnConfigNamesChanged
				// handler. With any other manager, nothing here ever clears the configs cache.
				observableManager.i(new System.EventHandler<ConfigNameChangedArgs>(this.OnConfigNamesChanged));
			}

			return;
		}

		string projectText;
		if (project == null)
		{
			projectText = null;
		}
		else
		{
			projectText = project.ToString();
		}

		// A null project concatenates as an empty string, so the message still builds.
		throw new System.Exception("No configuration manager found for " + projectText);
	}

	/// <summary>
	/// Copies up to min(maxCount, source.Length) items and always reports the full source count,
	/// then returns 0 even when truncated. Example: 3 sources, maxCount 2 gives output[0..1] filled
	/// and actualCount[0] = 3. A caller can pass a null output to learn the count first. The _Ty :
	/// _OutputTy constraint lets ProjectConfig items land in an IVsCfg array.
	/// </summary>
	private static int CopyOut<_Ty, _OutputTy>(_Ty[] source, uint maxCount, _OutputTy[] output, uint[] actualCount) where _Ty : _OutputTy
	{
		if (output != null)
		{
			int i = 0;
			while (i < System.Math.Min((int)maxCount, source.Length))
			{
				output[i] = source[i];
				i++;
			}
		}

		if (actualCount != null)
		{
			actualCount[0] = (uint)source.Length;
		}

		return 0;
	}

	/// <summary>
	/// Clears flags before delegating, then hands out the cached ProjectConfig objects themselves.
	/// </summary>
	public int GetCfgs(uint celt, Microsoft.VisualStudio.Shell.Interop.IVsCfg[] cfgs, uint[] actual, uint[] flags)
	{
		if (flags != null)
		{
			flags[0] = 0u;
		}

		return ConfigProvider.CopyOut<ConfigProvider.ProjectConfig, Microsoft.VisualStudio.Shell.Interop.IVsCfg>(this.GetConfigs(), celt, cfgs, actual);
	}

	/// <summary>
	/// Names are Titles with duplicates removed. Example: Debug|Win32, Debug|x64 and Release|x64
	/// give Debug and Release, with actual = 2.
	/// </summary>
	public int GetCfgNames(uint celt, string[] names, uint[] actual)
	{
		System.Collections.Generic.IEnumerable<ConfigProvider.ProjectConfig> allConfigs = this.GetConfigs();
		System.Func<ConfigProvider.ProjectConfig, string> selector;
		// The delegate is created once and stored in a static field shared by all providers.
		if ((selector = ConfigProvider.ConfigNameSelectors.NameSelector) == null)
		{
			selector = (ConfigProvider.ConfigNameSelectors.NameSelector = new System.Func<ConfigProvider.ProjectConfig, string>(ConfigProvider.ConfigNameSelectors.Instance.SelectName));
		}

		System.Collections.Generic.IEnumerable<string> selected = System.Linq.Enumerable.Select<ConfigProvider.ProjectConfig, string>(allConfigs, selector);
		return ConfigProvider.CopyOut<string, string>(System.Linq.Enumerable.ToArray<string>(System.Linq.Enumerable.Distinct<string>(selected)), celt, names, actual);
	}

	/// <summary>
	/// Platforms come from each configuration's Description, deduplicated the same way. The example
	/// above gives Win32 and x64.
	/// </summary>
	public int GetPlatformNames(uint celt, string[] names, uint[] actual)
	{
		System.Collections.Generic.IEnumerable<ConfigProvider.ProjectConfig> allConfigs = this.GetConfigs();
		System.Func<ConfigProvider.ProjectConfig, string> selector;
		if ((selector = ConfigProvider.ConfigNameSelectors.PlatformSelector) == null)
		{
			selector = (ConfigProvider.ConfigNameSelectors.PlatformSelector = new System.Func<ConfigProvider.ProjectConfig, string>(ConfigProvider.ConfigNameSelectors.Instance.SelectPlatform));
		}

		System.Collections.Generic.IEnumerable<string> selected = System.Linq.Enumerable.Select<ConfigProvider.ProjectConfig, string>(allConfigs, selector);
		return ConfigProvider.CopyOut<string, string>(System.Linq.Enumerable.ToArray<string>(System.Linq.Enumerable.Distinct<string>(selected)), celt, names, actual);
	}

	public int GetCfgOfName(string cfgName, string platformName, out Microsoft.VisualStudio.Shell.Interop.IVsCfg cfg)
	{
		ConfigProvider.ConfigNameMatcher matcher = new ConfigProvider.ConfigNameMatcher();
		matcher.Platform = platformName;
		matcher.Name = cfgName;
		// Both Title and Description must equal the arguments exactly (ordinal, case-sensitive).
		// Enumerable.First throws InvalidOperationException when no configuration matches.
		cfg = System.Linq.Enumerable.First<ConfigProvider.ProjectConfig>(this.GetConfigs(), new System.Func<ConfigProvider.ProjectConfig, bool>(matcher.Matches));
		return 0;
	}

	/// <summary>
	/// Works only when the manager implements IConfigNameEditor, which receives both names through
	/// g; isPrivate is not used. Otherwise the method returns a failing HRESULT.
	/// </summary>
	public int AddCfgsOfCfgName(string cfgName, string cloneCfgName, int isPrivate)
	{
		object manager = this.project.ItemInfo.k2_2();
		IConfigNameEditor editor = manager as IConfigNameEditor;
		if (editor != null)
		{
			editor.g(cfgName, cloneCfgName);
			return 0;
		}

		return -2147467259;
	}

	/// <summary>
	/// Same rule as AddCfgsOfCfgName: an IConfigNameEditor manager gets the name through d, and any
	/// other manager yields a failing HRESULT.
	/// </summary>
	public int DeleteCfgsOfCfgName(string cfgName)
	{
		object manager = this.project.ItemInfo.k2_2();
		IConfigNameEditor editor = manager as IConfigNameEditor;
		if (editor != null)
		{
			editor.d(cfgName);
			return 0;
		}

		return -2147467259;
	}

	public int RenameCfgsOfCfgName(string oldName, string newName)
	{
		// For a COM caller the runtime turns this exception into a failing HRESULT. The same
		// applies to the other throwing members below.
		throw new System.NotSupportedException();
	}

	public int AddCfgsOfPlatformName(string platformName, string clonePlatformName)
	{
		throw new System.NotSupportedException();
	}

	public int DeleteCfgsOfPlatformName(string platformName)
	{
		throw new System.NotSupportedException();
	}

	public int GetSupportedPlatformNames(uint celt, string[] names, uint[] actual)
	{
		// Every platform already in use is reported as supported.
		return this.GetPlatformNames(celt, names, actual);
	}

	public int GetCfgProviderProperty(int propid, out object value)
	{
		// Any id not listed below keeps false and still returns 0.
		value = false;
		switch (propid)
		{
			case -16002:
				// These two ids report true exactly when AddCfgsOfCfgName and DeleteCfgsOfCfgName
				// can succeed, since both test the manager for the same IConfigNameEditor
				// interface.
				value = (this.project.ItemInfo.k2_2() is IConfigNameEditor);
				break;
			case -16003:
				value = (this.project.ItemInfo.k2_2() is IConfigNameEditor);
				break;
			case -16004:
				value = false;
				break;
			case -16005:
				value = false;
				break;
			case -16006:
				value = false;
				break;
		}

		return 0;
	}

	public int AdviseCfgProviderEvents(Microsoft.VisualStudio.Shell.Interop.IVsCfgProviderEvents sink, out uint cookie)
	{
		return this.providerEvents.Advise(sink, out cookie);
	}

	public int UnadviseCfgProviderEvents(uint cookie)
	{
		return this.providerEvents.Unadvise(cookie);
	}

	/// <summary>
	/// Clears the cache before notifying, so a sink that queries during its callback sees the
	/// rebuilt list.
	/// </summary>
	private void OnConfigNamesChanged(object sender, ConfigNameChangedArgs args)
	{
		this.configs = null;
		// The try wraps the whole loop, so one sink that throws silently stops notification of the
		// sinks after it.
		try
		{
			// Snapshot copies the sinks, so a sink may unadvise during its callback without
			// disturbing the loop.
			Microsoft.VisualStudio.Shell.Interop.IVsCfgProviderEvents[] sinks = this.providerEvents.Snapshot;
			for (int i = 0; i < sinks.Length; i++)
			{
				Microsoft.VisualStudio.Shell.Interop.IVsCfgProviderEvents vsCfgProviderEvents = sinks[i];
				// Kinds not listed are ignored.
				switch (args.Kind)
				{
					case ConfigNameChangeKind.ConfigNameAdded:
						vsCfgProviderEvents.OnCfgNameAdded(args.Name);
						break;
					case ConfigNameChangeKind.ConfigNameDeleted:
						vsCfgProviderEvents.OnCfgNameDeleted(args.Name);
						break;
					case ConfigNameChangeKind.PlatformNameAdded:
						vsCfgProviderEvents.OnPlatformNameAdded(args.Name);
						break;
					case ConfigNameChangeKind.PlatformNameDeleted:
						vsCfgProviderEvents.OnPlatformNameDeleted(args.Name);
						break;
				}
			}
		}
		catch
		{
		}
	}

	public int OpenProjectCfg(string name, out Microsoft.VisualStudio.Shell.Interop.IVsProjectCfg projectCfg)
	{
		throw new UnsupportedOperationException();
	}

	public int get_UsesIndependentConfigurations(out int uses)
	{
		throw new UnsupportedOperationException();
	}

	public int GetAutomationObject(string name, out object automationObject)
	{
		throw new UnsupportedOperationException();
	}

	/// <summary>
	/// Used by GetConfigs so each wrapper points back to this provider.
	/// </summary>
	private ConfigProvider.ProjectConfig CreateConfig(BuildConfiguration configuration)
	{
		return new ConfigProvider.ProjectConfig(this, configuration);
	}

	/// <summary>
	/// Holds the requested pair for GetCfgOfName. Description is compared with the platform and
	/// Title with the name.
	/// </summary>
	private sealed class ConfigNameMatcher
	{
		public string Platform;

		public string Name;

		internal bool Matches(ConfigProvider.ProjectConfig config)
		{
			return config.Config.Description == this.Platform && config.Config.Title == this.Name;
		}
	}

	/// <summary>
	/// Static lazily cached selector delegates: Title serves as the configuration name and
	/// Description as the platform.
	/// </summary>
	[System.Serializable]
	private sealed class ConfigNameSelectors
	{
		public static System.Func<ConfigProvider.ProjectConfig, string> NameSelector;

		public static System.Func<ConfigProvider.ProjectConfig, string> PlatformSelector;

		public static readonly ConfigProvider.ConfigNameSelectors Instance = new ConfigProvider.ConfigNameSelectors();

		internal string SelectName(ConfigProvider.ProjectConfig config)
		{
			return config.Config.Title;
		}

		internal string SelectPlatform(ConfigProvider.ProjectConfig config)
		{
			return config.Config.Description;
		}
	}

	private partial class BuildJob : VisualGDB.Builder.IFormattedBuildLogLineSink
	{
		/// <summary>
		/// Source of the mutex from b3 and of the session from q3, and runs the build itself
		/// through i1_2.
		/// </summary>
		private BuildService buildService;

		private BuildConfiguration configuration;

		private VisualGDB.ProjectEngine.VirtualProjectBuildType buildType;

		private System.Threading.Thread thread;

		/// <summary>
		/// Created unsignaled and passed to both q3 and i1_2. Stop2 only sets it; nothing here
		/// resets it.
		/// </summary>
		private System.Threading.ManualResetEvent cancelEvent;

		/// <summary>
		/// Written on the build thread and read on the dispatcher only after the completion post.
		/// Null means the build succeeded.
		/// </summary>
		private System.Exception error;

		/// <summary>
		/// The constructing thread's dispatcher. The timer and every posted callback run on that
		/// thread.
		/// </summary>
		private readonly System.Windows.Threading.Dispatcher dispatcher;

		/// <summary>
		/// Fires every 500 ms and raises Completed on each tick, not only at the end of the build.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer tickTimer;

		private Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane outputPane;

		private Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane2 outputPane2;

		private readonly string projectName;

		private readonly BuildSession session;

		private readonly ProjectHierarchy project;

		/// <summary>
		/// Set to 1 when the thread finishes while ReportQueuedMessages is running.
		/// Interlocked.Exchange consumes it, so BuildFailed is raised once.
		/// </summary>
		private int completionPending;

		/// <summary>
		/// Filled by OutputBuildMessage on any thread and drained on the dispatcher. Every access
		/// locks the queue itself.
		/// </summary>
		private readonly System.Collections.Generic.Queue<ConfigProvider.BuildJob.QueuedMessage> messageQueue;

		private readonly BuildLogger logger;

		/// <summary>
		/// Greater than zero while ReportQueuedMessages runs. Nested calls then return at once, and
		/// OnBuildThreadFinished defers its notification.
		/// </summary>
		private int reportDepth;

		public bool IsFinished
		{
			get
			{
				// An unstarted thread is not alive, so a job reports finished before Start as well
				// as after the build.
				return !this.thread.IsAlive;
			}
		}

		/// <summary>
		/// Raised once after the thread ends, with the caught exception, or with null when the
		/// build succeeded.
		/// </summary>
		public event System.Action<System.Exception> BuildFailed;

		public event System.Threading.ThreadStart Completed;

		/// <summary>
		/// The session is created from q3 here, before the thread starts, and is disposed in
		/// OnBuildThreadFinished. The thread is created but only started by Start.
		/// </summary>
		public BuildJob(BuildService service, BuildConfiguration configuration, VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane, ProjectHierarchy project, BuildLogger logger)
		{
			this.cancelEvent = new System.Threading.ManualResetEvent(false);
			this.messageQueue = new System.Collections.Generic.Queue<ConfigProvider.BuildJob.QueuedMessage>();
			this.dispatcher = (System.Windows.Threading.Dispatcher.CurrentDispatcher ?? throw new System.Exception("Dispatcher is not available"));
			this.logger = logger;
			this.outputPane = pane;
			this.projectName = project.GetUniqueProjectName();
			this.project = project;
			this.buildService = service;
			this.configuration = configuration;
			this.buildType = buildType;
			this.session = service.q3(this, buildType, this.cancelEvent);
			// The pane must also implement IVsOutputWindowPane2, or this cast throws
			// InvalidCastException.
			this.outputPane2 = (Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane2)pane;
			if (this.dispatcher == null)
			{
				throw new System.Exception("Cannot start a background build job without a valid dispatcher");
			}

			this.tickTimer = new System.Windows.Threading.DispatcherTimer(System.TimeSpan.FromMilliseconds(500.0), System.Windows.Threading.DispatcherPriority.Normal, new System.EventHandler(this.OnTimerTick), this.dispatcher);
			this.thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunBuild));
		}

		/// <summary>
		/// Signals cancellation. When wait is true, it joins in 100 ms slices and pumps pending
		/// window messages between slices, so the calling UI thread keeps processing while it
		/// waits.
		/// </summary>
		public void Stop2(bool wait)
		{
			this.cancelEvent.Set();
			if (wait)
			{
				while (!this.thread.Join(100))
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
		}

		/// <summary>
		/// Removes the previous error tasks before any new message can be reported. Call this once:
		/// starting a thread twice throws ThreadStateException.
		/// </summary>
		internal void Start()
		{
			this.project.ClearErrorTasks();
			this.tickTimer.Start();
			this.thread.Start();
		}

		private void RunBuild()
		{
			try
			{
				// A null mutex means builds are not serialized. Otherwise the first 500 ms wait is
				// silent; after that ReportWaitingForConfiguration is handed to ServiceLocator.k1
				// and the wait becomes unbounded.
				System.Threading.Mutex mutex = this.buildService.b3();
				if (mutex != null && !mutex.WaitOne(500))
				{
					ServiceLocator.k1(new System.Action(this.ReportWaitingForConfiguration));
					mutex.WaitOne();
				}

				try
				{
					this.buildService.i1_2(this.buildType, this.configuration, this.session, this.cancelEvent, this.logger);
				}
				finally
				{
					// Release happens only in this inner finally, which is reached after the mutex
					// was acquired.
					if (mutex != null)
					{
						mutex.ReleaseMutex();
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any failure, including in the mutex wait, is kept for BuildFailed rather than
				// thrown off the thread.
				this.error = ex;
			}
			finally
			{
				// Always posted, even after an exception, so the timer stops and the end is
				// reported on the dispatcher.
				this.dispatcher.BeginInvoke(new System.Threading.ThreadStart(this.OnBuildThreadFinished), new object[0]);
			}
		}

		/// <summary>
		/// Safe to call from any thread. Each call posts a drain, but one drain empties the whole
		/// queue, so later posts often find it empty. The source argument is not used.
		/// </summary>
		public void OutputBuildMessage(string source, string text, global::ParsedBuildMessage message = default(global::ParsedBuildMessage))
		{
			lock (this.messageQueue)
			{
				ConfigProvider.BuildJob.QueuedMessage item = new ConfigProvider.BuildJob.QueuedMessage
				{
					Text = text,
					Message = message
				};
				this.messageQueue.Enqueue(item);
			}

			this.dispatcher.BeginInvoke(new System.Threading.ThreadStart(this.ReportQueuedMessages), new object[0]);
		}

		/// <summary>
		/// Routing: an Error with a file becomes a high-priority task, a Warning with a file
		/// becomes a normal task, and everything else is plain pane text. Example: an Error whose
		/// Location.File is empty is written as a plain line.
		/// </summary>
		private void ReportQueuedMessages()
		{
			if (reportDepth > 0)
			{
				return;
			}

			Diagnostics2.TaskListLog.b("ReportQueuedMessages()");
			int remaining;
			try
			{
				this.reportDepth++;
				int reported = 0;
				while (true)
				{
					int count;
					ConfigProvider.BuildJob.QueuedMessage queued;
					lock (this.messageQueue)
					{
						// The logged count is taken before the dequeue, so three queued messages
						// log 3, 2 and 1.
						count = this.messageQueue.Count;
						if (count < 1)
						{
							break;
						}

						queued = this.messageQueue.Dequeue();
					}

					Diagnostics2.TaskListLog.b(string.Format("ReportQueuedMessages() - {0} queued messages", count));
					try
					{
						VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType messageType = queued.Message.MessageType;
						Microsoft.VisualStudio.Shell.Interop.VSTASKPRIORITY priority;
						if (messageType == VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType.Error && !string.IsNullOrEmpty(queued.Message.Location.File))
						{
							priority = Microsoft.VisualStudio.Shell.Interop.VSTASKPRIORITY.TP_HIGH;
						}
						else if (messageType == VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType.Warning && !string.IsNullOrEmpty(queued.Message.Location.File))
						{
							priority = Microsoft.VisualStudio.Shell.Interop.VSTASKPRIORITY.TP_NORMAL;
						}
						else
						{
							this.outputPane.OutputString(queued.Text + "\r\n");
							// Plain lines do not count toward reported, so they alone never
							// trigger FlushToTaskList.
							continue;
						}

						Diagnostics2.TaskListLog.b(string.Format("ReportQueuedMessages() - reporting: {0}:{1} - {2} ({3})", new object[]
						{
							queued.Message.Location.File,
							queued.Message.Location.Position,
							queued.Message.Body,
							this.projectName
						}));
						// When the GUI setting is on and AddErrorTask accepts the message, the
						// project owns the task and the pane only gets the text. Otherwise the
						// pane creates the task from the location, the body and the project name.
						if (ServiceLocator.d.p1().Common.GUI.SpecialErrorReportingForRemoteFiles && this.project.AddErrorTask(queued.Message, priority))
						{
							this.outputPane.OutputString(queued.Text);
						}
						else
						{
							SourceLocation4 location = queued.Message.Location;
							this.outputPane2.OutputTaskItemStringEx2(queued.Text + "\r\n", priority, Microsoft.VisualStudio.Shell.Interop.VSTASKCATEGORY.CAT_BUILDCOMPILE, null, -1, location.File, (uint)location.Position.Line, (uint)location.Position.CharOffset, this.projectName, queued.Message.Body, "");
						}

						reported++;
					}
					catch (System.Exception ex)
					{
						// A failure is logged for that message only, and the loop moves on to the
						// next one.
						Diagnostics2.TaskListLog.h(ex, "OutputTaskItemStringEx2() failed");
					}
				}

				// Flushes only when at least one task item was written in this pass.
				if (reported > 0)
				{
					Diagnostics2.TaskListLog.b("FlushToTaskList()");
					this.outputPane.FlushToTaskList();
					Diagnostics2.TaskListLog.b("FlushToTaskList() - done");
				}
			}
			finally
			{
				this.reportDepth--;
				// Raises BuildFailed here when the thread finished during this drain, so the end
				// notification follows the last reported message.
				if (System.Threading.Interlocked.Exchange(ref this.completionPending, 0) != 0)
				{
					if (this.BuildFailed != null)
					{
						this.BuildFailed(this.error);
					}
				}
			}

			lock (this.messageQueue)
			{
				remaining = this.messageQueue.Count;
			}

			if (remaining > 0)
			{
				Diagnostics2.TaskListLog.b(string.Format("Exiting ReportQueuedMessages() with {0} messages already queued up", remaining));
			}
		}

		/// <summary>
		/// Runs on the dispatcher every 500 ms until OnBuildThreadFinished stops the timer.
		/// </summary>
		private void OnTimerTick(object sender, System.EventArgs e)
		{
			if (this.Completed != null)
			{
				this.Completed();
			}
		}

		private void ReportWaitingForConfiguration()
		{
			// Posted from the build thread, so it uses the thread-safe output call.
			this.outputPane.OutputStringThreadSafe("Waiting for the project configuration to complete...\r\n");
		}

		/// <summary>
		/// Runs on the dispatcher. If a drain is in progress, this call is nested inside it, so it
		/// only flags completionPending and lets that drain's finally raise BuildFailed.
		/// </summary>
		private void OnBuildThreadFinished()
		{
			try
			{
				this.tickTimer.Stop();
				if (reportDepth > 0)
				{
					this.completionPending = 1;
				}
				else if (this.BuildFailed != null)
				{
					this.BuildFailed(this.error);
				}
			}
			catch
			{
			}

			try
			{
				// The session learns whether the build succeeded and is then disposed. This block
				// has its own catch, so a failure above cannot skip it.
				this.session?.i_2(this.buildType, this.error == null);
				((System.IDisposable)this.session)?.Dispose();
			}
			catch
			{
			}
		}

		private struct QueuedMessage
		{
			public string Text;

			public global::ParsedBuildMessage Message;
		}
	}

	/// <summary>
	/// Wraps one BuildConfiguration. Title is the configuration name and Description is the
	/// platform, so the display name looks like "Debug|x64".
	/// </summary>
	public class ConfigDescriptor : Microsoft.VisualStudio.Shell.Interop.IVsCfg
	{
		public readonly BuildConfiguration Config;

		public ConfigDescriptor(BuildConfiguration config)
		{
			this.Config = config;
		}

		/// <summary>The name of the configuration (without its platform).</summary>
		public string ConfigName => this.Config.Title;

		public int get_DisplayName(out string name)
		{
			name = this.Config.Title + "|" + this.Config.Description;
			return 0;
		}

		/// <summary>
		/// get_IsDebugOnly and get_IsReleaseOnly both read IsEnabled, so for a true or false value
		/// exactly one of them reports 1.
		/// </summary>
		public int get_IsDebugOnly(out int isDebugOnly)
		{
			isDebugOnly = ((this.Config.IsEnabled == true) ? 1 : 0);
			return 0;
		}

		public int get_IsReleaseOnly(out int isReleaseOnly)
		{
			isReleaseOnly = ((this.Config.IsEnabled == false) ? 1 : 0);
			return 0;
		}

		/// <summary>
		/// Returns only the Title, without the platform part used by get_DisplayName.
		/// </summary>
		public override string ToString()
		{
			return this.Config.Title;
		}
	}

	public class ProjectConfig : ConfigProvider.ConfigDescriptor, Microsoft.VisualStudio.Shell.Interop.IVsProjectCfg, Microsoft.VisualStudio.Shell.Interop.IVsCfg, Microsoft.VisualStudio.OLE.Interop.ISpecifyPropertyPages, IPropertyPagesProvider, Microsoft.VisualStudio.Shell.Interop.IVsDebuggableProjectCfg
	{
		public readonly ConfigProvider Provider;

		/// <summary>
		/// Created lazily by get_BuildableProjectCfg, so status callbacks advised on it live as
		/// long as this ProjectConfig.
		/// </summary>
		private ConfigProvider.BuildableConfig buildableConfig;

		/// <summary>
		/// Cached page list, valid for the ProjectPageSource stored in pageSource.
		/// </summary>
		private PageEntry[] pages;

		private ProjectPageSource pageSource;

		private sealed class PageTypeMatcher
		{
			public System.Type Type;

			/// <summary>
			/// Compares entry.a with the requested Type using System.Type equality.
			/// </summary>
			internal bool Matches(PageEntry entry)
			{
				return entry.a == this.Type;
			}
		}

		/// <summary>
		/// Statically cached selector that maps an entry to entry.a.GUID for GetPages.
		/// </summary>
		[System.Serializable]
		private sealed class PageGuidSelectors
		{
			public static readonly ConfigProvider.ProjectConfig.PageGuidSelectors Instance = new ConfigProvider.ProjectConfig.PageGuidSelectors();

			public static System.Func<PageEntry, System.Guid> GuidSelector;

			internal System.Guid SelectGuid(PageEntry entry)
			{
				return entry.a.GUID;
			}
		}

		public ProjectConfig(ConfigProvider provider, BuildConfiguration config) : base(config)
		{
			this.Provider = provider;
		}

		public int EnumOutputs(out Microsoft.VisualStudio.Shell.Interop.IVsEnumOutputs outputs)
		{
			// Outputs are not offered: callers get null with a failing HRESULT, and OpenOutput
			// does the same.
			outputs = null;
			return -2147467263;
		}

		public int OpenOutput(string name, out Microsoft.VisualStudio.Shell.Interop.IVsOutput output)
		{
			output = null;
			return -2147467263;
		}

		public int get_ProjectCfgProvider(out Microsoft.VisualStudio.Shell.Interop.IVsProjectCfgProvider provider)
		{
			provider = this.Provider;
			return 0;
		}

		public int get_BuildableProjectCfg(out Microsoft.VisualStudio.Shell.Interop.IVsBuildableProjectCfg buildable)
		{
			// One BuildableConfig per ProjectConfig, reused on every call.
			if (this.buildableConfig == null)
			{
				this.buildableConfig = new ConfigProvider.BuildableConfig(this);
			}

			buildable = this.buildableConfig;
			return 0;
		}

		public int get_CanonicalName(out string name)
		{
			// Canonical and display names are the same "Title|Description" string.
			return this.get_DisplayName(out name);
		}

		public int get_Platform(out System.Guid platform)
		{
			platform = System.Guid.Empty;
			return 0;
		}

		public int get_IsPackaged(out int isPackaged)
		{
			isPackaged = 0;
			return 0;
		}

		public int get_IsSpecifyingOutputSupported(out int isSupported)
		{
			isSupported = 1;
			return 0;
		}

		public int get_TargetCodePage(out uint codePage)
		{
			// The target code page follows Encoding.Default of the running process.
			codePage = (uint)System.Text.Encoding.Default.CodePage;
			return 0;
		}

		public int get_UpdateSequenceNumber(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER[] sequenceNumber)
		{
			// Always reports zero. The caller must supply an array with at least one element.
			sequenceNumber[0] = default(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER);
			return 0;
		}

		public int get_RootURL(out string rootUrl)
		{
			rootUrl = null;
			return 0;
		}

		public Microsoft.VisualStudio.OLE.Interop.IServiceProvider SiteProvider
		{
			get
			{
				Microsoft.VisualStudio.OLE.Interop.IServiceProvider result;
				// Reads the site from the owning project each time; nothing is cached here.
				this.Provider.project.GetSite(out result);
				return result;
			}
		}

		Microsoft.VisualStudio.OLE.Interop.IServiceProvider IPropertyPagesProvider.ServiceProvider => SiteProvider;

		object IPropertyPagesProvider.GetPageByType(System.Type pageType) => GetService(pageType);

		/// <summary>
		/// Returns the b of the first entry whose a equals type, or null while no page list has
		/// been built yet.
		/// </summary>
		public object GetService(System.Type type)
		{
			ConfigProvider.ProjectConfig.PageTypeMatcher matcher = new ConfigProvider.ProjectConfig.PageTypeMatcher();
			matcher.Type = type;
			this.RefreshPages();
			PageEntry[] currentPages = this.pages;
			if (currentPages == null)
			{
				return null;
			}

			return System.Linq.Enumerable.FirstOrDefault<PageEntry>(currentPages, new System.Func<PageEntry, bool>(matcher.Matches)).b;
		}

		/// <summary>
		/// Rebuilds through b_2 when there is no list yet or when configSource now returns a
		/// different ProjectPageSource. A null source keeps the current list, which may itself be
		/// null.
		/// </summary>
		private void RefreshPages()
		{
			ProjectPageSource source = this.Provider.configSource?.Pages;
			if (this.pages == null || source != this.pageSource)
			{
				if (source != null)
				{
					this.pages = source.b_2(this.Config);
					this.pageSource = source;
				}
			}
		}

		public void GetPages(Microsoft.VisualStudio.OLE.Interop.CAUUID[] pageGuids)
		{
			this.RefreshPages();
			// With no pages, pageGuids[0] is left untouched.
			if (((this.pages != null) ? this.pages.Length : 0) > 0)
			{
				System.Func<PageEntry, System.Guid> selector;
				if ((selector = ConfigProvider.ProjectConfig.PageGuidSelectors.GuidSelector) == null)
				{
					selector = (ConfigProvider.ProjectConfig.PageGuidSelectors.GuidSelector = new System.Func<PageEntry, System.Guid>(ConfigProvider.ProjectConfig.PageGuidSelectors.Instance.SelectGuid));
				}

				pageGuids[0] = Microsoft.VisualStudio.Shell.PackageUtilities.CreateCAUUIDFromGuidArray(System.Linq.Enumerable.ToArray<System.Guid>(System.Linq.Enumerable.Select<PageEntry, System.Guid>(this.pages, selector)));
			}
		}

		/// <summary>
		/// Needs ItemInfo to implement IDebugLauncher, otherwise it returns a failing HRESULT. Only
		/// the NoDebug flag is examined; it decides the bool passed to k_6.
		/// </summary>
		public int DebugLaunch(uint launchFlags)
		{
			Microsoft.VisualStudio.Shell.Interop.__VSDBGLAUNCHFLAGS dBGLAUNCHFLAGS = (Microsoft.VisualStudio.Shell.Interop.__VSDBGLAUNCHFLAGS)launchFlags;
			IDebugLauncher launcher = this.Provider.project.ItemInfo as IDebugLauncher;
			if (launcher == null)
			{
				return -2147467259;
			}

			if ((dBGLAUNCHFLAGS & Microsoft.VisualStudio.Shell.Interop.__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) == Microsoft.VisualStudio.Shell.Interop.__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug)
			{
				launcher.k_6(this.Config, true);
			}
			else
			{
				launcher.k_6(this.Config, false);
			}

			return 0;
		}

		public int QueryDebugLaunch(uint launchFlags, out int canLaunch)
		{
			IDebugLauncher launcher = this.Provider.project.ItemInfo as IDebugLauncher;
			// launchFlags is not examined. Without an IDebugLauncher the answer is 0, otherwise
			// j1_2 decides.
			canLaunch = ((launcher != null) ? (launcher.j1_2(this.Config) ? 1 : 0) : 0);
			return 0;
		}

		public void ShowProjectSettings()
		{
			this.Provider.project.ItemInfo.o_6(this.Config);
		}
	}

	private class BuildableConfig : Microsoft.VisualStudio.Shell.Interop.IVsBuildableProjectCfg
	{
		private ConfigProvider.ProjectConfig config;

		/// <summary>
		/// Callbacks advised on this configuration only; the running job itself is shared through
		/// Provider.buildJob.
		/// </summary>
		private CallbackRegistry<Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback> statusCallbacks = new CallbackRegistry<Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback>();

		/// <summary>
		/// Ties one build's pane, owner and job together. Its methods are subscribed to that job's
		/// events.
		/// </summary>
		private sealed class BuildContext
		{
			public Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane OutputPane;

			public ConfigProvider.BuildableConfig Owner;

			public ConfigProvider.BuildJob Build;

			/// <summary>
			/// A null error gives BuildEnd(1). A BuildCancelledException gives no pane message and
			/// no ErrorReporter2 call, but still BuildEnd(0).
			/// </summary>
			internal void NotifyBuildEnd(System.Exception error)
			{
				ConfigProvider.BuildableConfig.BuildErrorReport report = new ConfigProvider.BuildableConfig.BuildErrorReport();
				report.Context = this;
				report.Error = error;
				if (report.Error != null && !(report.Error is BuildCancelledException))
				{
					// The pane message is posted through ServiceLocator.k1, and the error is
					// passed on to ErrorReporter2.y.
					ServiceLocator.k1(new System.Action(report.ReportToOutput));
					ErrorReporter2.y(report.Error);
				}

				Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback[] callbacks = this.Owner.statusCallbacks.Snapshot;
				for (int i = 0; i < callbacks.Length; i++)
				{
					Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback vsBuildStatusCallback = callbacks[i];
					int result;
					if (report.Error == null)
					{
						result = 1;
					}
					else
					{
						result = 0;
					}

					vsBuildStatusCallback.BuildEnd(result);
				}
			}

			/// <summary>
			/// Each callback may clear num to cancel; Stop2(false) then signals without waiting, so
			/// the timer handler returns at once. num is not reset per callback, so later callbacks
			/// start from 0 and Stop2 is signalled again, which changes nothing further. Exceptions
			/// are swallowed.
			/// </summary>
			internal void OnTick()
			{
				try
				{
					int num = 1;
					Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback[] callbacks = this.Owner.statusCallbacks.Snapshot;
					for (int i = 0; i < callbacks.Length; i++)
					{
						Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback vsBuildStatusCallback = callbacks[i];
						vsBuildStatusCallback.Tick(ref num);
						if (num == 0)
						{
							this.Build.Stop2(false);
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Carries the error and context into ReportToOutput when that is posted through
		/// ServiceLocator.k1.
		/// </summary>
		private sealed class BuildErrorReport
		{
			public System.Exception Error;

			public ConfigProvider.BuildableConfig.BuildContext Context;

			internal void ReportToOutput()
			{
				this.Context.OutputPane.OutputStringThreadSafe(ErrorReporter2.v(this.Error).Message + "\r\n");
			}
		}

		public BuildableConfig(ConfigProvider.ProjectConfig config)
		{
			this.config = config;
		}

		public int get_ProjectCfg(out Microsoft.VisualStudio.Shell.Interop.IVsProjectCfg projectCfg)
		{
			projectCfg = this.config;
			return 0;
		}

		public int AdviseBuildStatusCallback(Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback callback, out uint cookie)
		{
			return this.statusCallbacks.Advise(callback, out cookie);
		}

		public int UnadviseBuildStatusCallback(uint cookie)
		{
			return this.statusCallbacks.Unadvise(cookie);
		}

		/// <summary>
		/// Null when ItemInfo is not a BuildService. Then every Start* method fails and every
		/// Query* reports unsupported.
		/// </summary>
		private BuildService Builder
		{
			get
			{
				return this.config.Provider.project.ItemInfo as BuildService;
			}
		}

		/// <summary>
		/// Saves all documents first so the build sees current files. Any BuildBegin that clears
		/// num aborts with OperationCanceledException before a job exists, so callbacks that
		/// already got BuildBegin receive no BuildEnd. The pending build request is taken here and
		/// handed to the job, so it applies to this build only. The job is stored and its events
		/// subscribed before Start, so QueryStatus sees it and no event is missed.
		/// </summary>
		private void StartBuildJob(BuildService builder, VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane)
		{
			ConfigProvider.BuildableConfig.BuildContext context = new ConfigProvider.BuildableConfig.BuildContext();
			context.OutputPane = pane;
			context.Owner = this;
			this.config.Provider.project.documentManager.SaveAllDocuments();
			int num = 1;
			Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback[] callbacks = this.statusCallbacks.Snapshot;
			for (int i = 0; i < callbacks.Length; i++)
			{
				Microsoft.VisualStudio.Shell.Interop.IVsBuildStatusCallback vsBuildStatusCallback = callbacks[i];
				vsBuildStatusCallback.BuildBegin(ref num);
				if (num == 0)
				{
					throw new System.OperationCanceledException();
				}
			}

			context.Build = new ConfigProvider.BuildJob(builder, this.config.Config, buildType, context.OutputPane, this.config.Provider.project, this.config.Provider.project.TakePendingBuildRequest());
			context.Build.BuildFailed += new System.Action<System.Exception>(context.NotifyBuildEnd);
			context.Build.Completed += new System.Threading.ThreadStart(context.OnTick);
			this.config.Provider.buildJob = context.Build;
			context.Build.Start();
		}

		public int StartBuild(Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane, uint options)
		{
			BuildService builder = this.Builder;
			// No job counts as finished, so only a still-running job blocks a new build.
			if (builder == null || this.config.Provider.buildJob?.IsFinished == false)
			{
				return -2147467259;
			}

			// Bit 1 of options selects Rebuild: options 1 gives Rebuild and options 0 gives Build.
			this.StartBuildJob(builder, ((options & 1u) != 0u) ? VisualGDB.ProjectEngine.VirtualProjectBuildType.Rebuild : VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, pane);
			return 0;
		}

		/// <summary>
		/// Same checks as StartBuild, then always runs a Clean.
		/// </summary>
		public int StartClean(Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane, uint options)
		{
			BuildService builder = this.Builder;
			if (builder == null || this.config.Provider.buildJob?.IsFinished == false)
			{
				return -2147467259;
			}

			this.StartBuildJob(builder, VisualGDB.ProjectEngine.VirtualProjectBuildType.Clean, pane);
			return 0;
		}

		/// <summary>
		/// A failing HRESULT reports the project as out of date.
		/// </summary>
		public int StartUpToDateCheck(Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane pane, uint options)
		{
			BuildService builder = this.Builder;
			if (builder == null)
			{
				return -2147467259;
			}

			// A pending request whose flag ForceOutOfDate is set forces the project to be treated as out of
			// date.
			if (this.config.Provider.project.GetPendingBuildRequest()?.ForceOutOfDate ?? false)
			{
				// The forcing request is left pending, so TakePendingBuildRequest in the build
				// that follows still receives it.
				return -2147467259;
			}

			if (!builder.a_4(pane == null, this.config.Config))
			{
				return -2147467259;
			}

			// Once the project is judged up to date, the pending request is consumed so it does
			// not carry over into a later build.
			this.config.Provider.project.TakePendingBuildRequest();
			return 0;
		}

		public int QueryStatus(out int done)
		{
			// Reports done when no job has started or the last one has ended.
			done = ((this.config.Provider.buildJob?.IsFinished ?? true) ? 1 : 0);
			return 0;
		}

		public int Stop(int sync)
		{
			ConfigProvider.BuildJob job = this.config.Provider.buildJob;
			if (job == null)
			{
				return 0;
			}

			// A nonzero sync blocks, pumping messages, until the build thread exits.
			job.Stop2(sync != 0);
			return 0;
		}

		public int Wait(uint milliseconds, int tickWhenMessageQNotEmpty)
		{
			// Waiting is not offered; callers must poll QueryStatus instead.
			return -2147467263;
		}

		public int QueryStartBuild(uint options, int[] supported, int[] ready)
		{
			if (supported != null)
			{
				supported[0] = ((this.Builder != null) ? 1 : 0);
			}

			if (ready != null)
			{
				// Ready only when no job of this provider is still running.
				ready[0] = ((this.config.Provider.buildJob?.IsFinished ?? true) ? 1 : 0);
			}

			return 0;
		}

		public int QueryStartClean(uint options, int[] supported, int[] ready)
		{
			if (supported != null)
			{
				supported[0] = ((this.Builder != null) ? 1 : 0);
			}

			if (ready != null)
			{
				ready[0] = ((this.config.Provider.buildJob?.IsFinished ?? true) ? 1 : 0);
			}

			return 0;
		}

		public int QueryStartUpToDateCheck(uint options, int[] supported, int[] ready)
		{
			if (supported != null)
			{
				supported[0] = ((this.Builder != null) ? 1 : 0);
			}

			if (ready != null)
			{
				// Always ready, even while a build is running, because the check starts no job.
				ready[0] = 1;
			}

			return 0;
		}
	}

	/// <summary>
	/// Supplies the ProjectPageSource for property pages. Returning a different instance makes
	/// ProjectConfig rebuild its page list.
	/// </summary>
	public interface IConfigSource
	{
		ProjectPageSource Pages
		{
			get;
		}
	}
}


/// <summary>
/// Derives from NotImplementedException, so handlers for that type also catch it.
/// </summary>
internal class UnsupportedOperationException : System.NotImplementedException
{
}

/// <summary>
/// Stores callbacks by cookie. Cookies start at 1 and increase by one, so a removed cookie is not
/// handed out again. Unadvise of an unknown cookie does nothing and still returns 0.
/// </summary>
internal class CallbackRegistry<_CallbackType> where _CallbackType : class
{
	private System.Collections.Generic.Dictionary<uint, _CallbackType> callbacks = new System.Collections.Generic.Dictionary<uint, _CallbackType>();

	private uint nextCookie = 1u;

	public _CallbackType[] Snapshot
	{
		get
		{
			// Copies the values, so a callback may unadvise while callers loop over the result.
			return System.Linq.Enumerable.ToArray<_CallbackType>(this.callbacks.Values);
		}
	}

	public int Advise(_CallbackType callback, out uint cookie)
	{
		this.callbacks[this.nextCookie] = callback;
		cookie = this.nextCookie++;
		return 0;
	}

	public int Unadvise(uint cookie)
	{
		this.callbacks.Remove(cookie);
		return 0;
	}
}

internal static class DocumentOpener
{
	/// <summary>
	/// Sets a temporary new-document state when the IVsUIShellOpenDocument3 service is available
	/// and restores it in finally, even if opening throws. It then opens the file in the code view.
	/// With a selection and a view, it scrolls the span into view and selects it; a failing HRESULT
	/// from either step becomes an exception.
	/// </summary>
	public static Microsoft.VisualStudio.TextManager.Interop.IVsTextView OpenTextView(System.IServiceProvider serviceProvider, string path, System.Nullable<Microsoft.VisualStudio.TextManager.Interop.TextSpan> selection = null)
	{
		Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy vsUIHierarchy;
		uint num;
		Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame vsWindowFrame;
		Microsoft.VisualStudio.TextManager.Interop.IVsTextView vsTextView;
		Microsoft.VisualStudio.Shell.Interop.IVsUIShellOpenDocument3 vsUIShellOpenDocument = (Microsoft.VisualStudio.Shell.Interop.IVsUIShellOpenDocument3)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsUIShellOpenDocument));
		Microsoft.VisualStudio.Shell.Interop.IVsNewDocumentStateContext stateContext = null;
		if (vsUIShellOpenDocument != null)
		{
			System.Guid stateGuid = typeof(DocumentOpener).GUID;
			stateContext = vsUIShellOpenDocument.SetNewDocumentState(1u, ref stateGuid);
		}

		try
		{
			Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(serviceProvider, path, Microsoft.VisualStudio.VSConstants.LOGVIEWID_Code, out vsUIHierarchy, out num, out vsWindowFrame, out vsTextView);
		}
		finally
		{
			if (stateContext != null)
			{
				stateContext.Restore();
			}
		}

		if (vsTextView != null && selection.HasValue)
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vsTextView.EnsureSpanVisible(selection.Value));
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vsTextView.SetSelection(selection.Value.iStartLine, selection.Value.iStartIndex, selection.Value.iEndLine, selection.Value.iEndIndex));
		}

		return vsTextView;
	}
}
