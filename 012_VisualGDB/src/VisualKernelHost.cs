internal partial class VisualKernelHost : AddInBase, System.IDisposable {
	private readonly VisualGDB.VSPackage.VisualGDBPackageCommon package;
	/// <summary>
	/// Ticks every 10 seconds on the thread that built it and hands the SSH session cleanup timeout
	/// (in minutes) to the session notifier.
	/// </summary>
	private System.Windows.Forms.Timer cleanupTimer = null;
	private readonly HostHelpers.HostContext context = null;
	private bool guiTestingEnabled = false;
	private int initialDelay = 0;
	private readonly SessionNotifier sshSessions;
	private AddInController addIn = null;
	private ResourceScope lifetime;
	private readonly VisualGDB.VisualGDBSettings settings = new VisualGDB.VisualGDBSettings(true);
	/// <summary>
	/// Captures the dispatcher of whichever thread runs the constructor, not one looked up later.
	/// </summary>
	private readonly System.Windows.Threading.Dispatcher uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
	/// <summary>
	/// Guards the body of EnsureKernel; a token that is not entered makes that call return null
	/// without building anything.
	/// </summary>
	private InitializationGate initializationGate = new InitializationGate();
	/// <summary>
	/// Actions registered before the kernel exists; EnsureKernel runs them once, right after the
	/// controller is assigned, and then empties the list.
	/// </summary>
	private System.Collections.Generic.List<System.Action> pendingInitActions = new System.Collections.Generic.List<System.Action>();
	private readonly CommandRegistry registry = new CommandRegistry();
	public HostHelpers.HostContext Context {
		get {
			return this.context;
		}
	}
	public VisualKernelHost(VisualGDB.VSPackage.VisualGDBPackageCommon package, VisualKernelHost.DelayPair delays, HostHelpers.HostContext context) {
		this.context = context;
		this.package = package;
		// The scope stays inactive until EnsureKernel finishes every initialization step and calls
		// Activate.
		this.Lifetime = new ResourceScope(false, null);
		this.sshSessions = new SessionNotifier(false, this.Settings.Common.Debug.EnableControllingTerminalWorkaround, false) {
			f = new SshOptions.SshTimingOptions() {
				b = this.Settings.Common.SSH.MinimalDelayBetweenPtyRequests,
				a = this.Settings.Common.SSH.ExtraPtyRequestDelay
			}
		};
		this.InitialDelay = delays.Delay;
		// Any exception while creating or starting the timer is swallowed, so the host is still
		// built, just without periodic SSH cleanup.
		try {
			this.cleanupTimer = new System.Windows.Forms.Timer();
			this.cleanupTimer.Interval = 10000;
			this.cleanupTimer.Enabled = true;
			this.cleanupTimer.Tick += new System.EventHandler(this.OnCleanupTimerTick);
		} catch {
		}
		// GUI testing turns on only when the registry value is an int equal to 1; a missing key,
		// another type or any other number leaves it false.
		Microsoft.Win32.RegistryKey key = ServiceLocator.b1(true);
		if ((key != null)) {
			object value = key.GetValue("EnableGUITesting");
			if ((value is int)) {
				int enabled = ((int)(value));
				if ((enabled == 1)) {
					this.GuiTestingEnabled = true;
				}
			}
		}
	}
	public VisualGDB.VisualGDBSettings Settings {
		get {
			return this.settings;
		}
	}
	public bool GuiTestingEnabled {
		get {
			return this.guiTestingEnabled;
		}
		private set {
			this.guiTestingEnabled = value;
		}
	}
	public System.Windows.Threading.Dispatcher UiDispatcher {
		get {
			return this.uiDispatcher;
		}
	}
	public int InitialDelay {
		get {
			return this.initialDelay;
		}
		private set {
			this.initialDelay = value;
		}
	}
	public bool IsOnUiThread {
		get {
			return this.package.IsThisMainThread;
		}
	}
	public SessionNotifier SshSessions {
		get {
			return this.sshSessions;
		}
	}
	/// <summary>
	/// Reading this property may start kernel initialization, while CurrentKernelContext only
	/// reports the controller already built and never creates one.
	/// </summary>
	public AdvancedControlHostProvider KernelContext {
		get {
			return this.EnsureKernel(false)?.outputPaneManager;
		}
	}
	public AdvancedControlHostProvider CurrentKernelContext() {
		return this.addIn?.outputPaneManager;
	}
	/// <summary>
	/// Builds the controller lazily and caches it, so later calls return the cached instance; off
	/// the UI thread it returns null and tries nothing.
	/// </summary>
	internal AddInController EnsureKernel(bool throwOnError = false) {
		if ((this.addIn == null)) {
			try {
				if (!(this.IsOnUiThread)) {
					return null;
				}
				EnvDTE.DTE dte = this.package.GetService<EnvDTE.DTE, EnvDTE.DTE>();
				if ((dte == null)) {
					// Thrown into the catch below, which logs it and rethrows only when
					// throwOnError is set.
					throw new System.Exception("DTE is not available");
				}
				using (InitializationGate.InitializationToken token = this.initializationGate.TryEnter()) {
					if (!(token.Entered)) {
						return null;
					}
					Microsoft.Win32.RegistryKey registryKey = ServiceLocator.b1(true);
					Diagnostics2.VsLog.b((("Initializing VisualKernel " + VersionInfo.GetVersion()) + ""));
					int trackLevel;
					// A positive int here logs the caller stack frame by frame; registryKey may be
					// null, in which case the check is skipped.
					object trackValue = registryKey?.GetValue("TrackInitializationStack");
					if ((trackValue is int)) {
						trackLevel = ((int)(trackValue));
						if ((trackLevel > 0)) {
							System.Diagnostics.StackTrace stack = new System.Diagnostics.StackTrace();
							foreach (System.Diagnostics.StackFrame frame in stack.GetFrames()) {
								Diagnostics2.VsLog.b((((("at " + frame.GetMethod().DeclaringType.FullName) + ".") + frame.GetMethod().Name) + ""));
							}
						}
					}
					using (Diagnostics2.VsLog.i("Level 2 initialization", -1)) {
						this.addIn = new AddInController(dte, this.package, this);
					}
					// addIn is already set at this point, so TryQueueOnInitialize returns false
					// for any action queued from inside one of these, and the list is not modified
					// while it is being iterated.
					foreach (System.Action action in this.pendingInitActions) {
						if ((action != null)) {
							action();
						}
					}
					// If an action throws, execution skips this Clear, so a later successful call
					// runs the earlier actions again.
					this.pendingInitActions.Clear();
					this.addIn.CreateToolWindowHosts();
					this.package.CommandManager.RefreshStartupProject();
					ServiceLocator.RunInitializationRoundTasks();
					this.Lifetime.Activate();
				}
			} catch (System.Exception ex) {
				// Dropping the controller makes the next call retry the whole initialization from
				// scratch.
				this.addIn = null;
				Diagnostics2.VsLog.h(ex, "failed to initialize add-in");
				if (throwOnError) {
					throw;
				}
			}
		}
		return this.addIn;
	}
	public DebugEventsBase KernelServices {
		get {
			return this.EnsureKernel(false)?.outputPaneManager?.v;
		}
	}
	public ResourceScope Lifetime {
		get {
			return this.lifetime;
		}
		private set {
			this.lifetime = value;
		}
	}
	public bool IsTestHarnessActive {
		get {
			return false;
		}
	}
	public void ForwardToKernel(DebuggerToolHost.CommandDescriptor command, string argument, bool option) {
		this.addIn?.outputPaneManager.h1(command, argument, option);
	}
	/// <summary>
	/// Tries the kernel's own itemized progress host first; Execute puts the callback's result into
	/// state, since the delegate returns nothing.
	/// </summary>
	public TResult RunWithProgress<TResult>(IOperationCallback<TResult> operation, string title, ErrorHandler2 options, params string[] items) {
		VisualKernelHost.ItemizedRunState<TResult> state = new VisualKernelHost.ItemizedRunState<TResult>() {
			Operation = operation,
			Title = title,
			Options = options,
			Items = items,
			Result = default(TResult)
		};
		// The comparison with true turns a missing context or host into false, which sends the
		// call to the standalone window fallback.
		if ((this.KernelContext?.u1()?.RunItemizedOperation(state.Execute, state.Title, state.Options, state.Items) == true)) {
			return state.Result;
		}
		// Fallback: ServiceLocator.l is given state.Run, which opens the progress window with
		// timeout 0.
		return ServiceLocator.l(new ServiceLocator.DeferredAction<TResult>(state.Run));
	}
	public TResult RunWithProgressTimeout<TResult>(IOperationCallback<TResult> operation, string title, int timeout, params string[] items) {
		VisualKernelHost.ItemizedWindowState<TResult> state = new VisualKernelHost.ItemizedWindowState<TResult>() {
			Operation = operation,
			Title = title,
			Timeout = timeout,
			Items = items,
			Result = default(TResult)
		};
		// The timeout does not reach the kernel host; only the fallback window in
		// ItemizedWindowState.Run uses it.
		if ((this.KernelContext?.u1()?.RunItemizedOperation(state.Execute, state.Title, null, state.Items) == true)) {
			return state.Result;
		}
		return ServiceLocator.l(new ServiceLocator.DeferredAction<TResult>(state.Run));
	}
	public void WriteLog(string message) {
		VisualKernelHost.DeferredLogCall call = new VisualKernelHost.DeferredLogCall() {
			Message = message
		};
		// The message is wrapped in an object so it can be passed as a parameterless delegate.
		ServiceLocator.u1(call.Write, false);
	}
	/// <summary>
	/// Returns false, queuing nothing, once the kernel exists or when action is null.
	/// </summary>
	public bool TryQueueOnInitialize(System.Action action) {
		if (this.addIn != null || action == null) {
			return false;
		}
		this.pendingInitActions.Add(action);
		return true;
	}
	/// <summary>
	/// Disposes the controller before the scope it was activated in.
	/// </summary>
	public void Dispose() {
		this.addIn?.Dispose();
		this.Lifetime?.Dispose();
	}
	public ServiceItem ResolveCommand(BuildLogRequest key) {
		// Returns null until EnsureKernel has succeeded.
		return this.addIn?.solutionEvents.FindOutput(key);
	}
	public CommandRegistry Registry {
		get {
			return this.registry;
		}
	}
	private void OnCleanupTimerTick(object sender, System.EventArgs e) {
		this.SshSessions.s(this.Settings.Common.SSH.SSHSessionCleanupTimeoutMinutes);
	}
	public struct DelayPair {
		public int Delay;
		public int Attempts;
		public DelayPair(int delay, int attempts) {
			this.Delay = delay;
			this.Attempts = attempts;
		}
	}
	/// <summary>
	/// Holds the arguments of one RunWithProgress call so that the kernel path (Execute) and the
	/// fallback path (Run) share the same operation and result slot.
	/// </summary>
	private sealed class ItemizedRunState<TResult> {
		public TResult Result = default(TResult);
		public IOperationCallback<TResult> Operation = default(IOperationCallback<TResult>);
		public string Title = default(string);
		public ErrorHandler2 Options = default(ErrorHandler2);
		public string[] Items = default(string[]);
		internal void Execute(IBuildTask progress) {
			this.Result = this.Operation(progress);
		}
		internal TResult Run() {
			return VisualGDB.Common_GUI.WPF.ItemizedProgressWindowHelper.RunAction(this.Operation, "VisualKernel", this.Title, this.Options, 0, this.Items);
		}
	}
	private sealed class ItemizedWindowState<TResult> {
		public TResult Result = default(TResult);
		public IOperationCallback<TResult> Operation = default(IOperationCallback<TResult>);
		public string Title = default(string);
		public int Timeout = default(int);
		public string[] Items = default(string[]);
		internal void Execute(IBuildTask progress) {
			this.Result = this.Operation(progress);
		}
		internal TResult Run() {
			return VisualGDB.Common_GUI.WPF.ItemizedProgressWindowHelper.RunAction(this.Operation, "VisualKernel", this.Title, null, this.Timeout, this.Items);
		}
	}
	private sealed class DeferredLogCall {
		public string Message = default(string);
		internal void Write() {
			ErrorReporter2.x(this.Message);
		}
	}
}
