using System;
using System.IO;
using System.Linq;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using System.Threading;
using MeldeTia.Tools;

class KernelModuleTester
{
	private TestLogger _ILogger;
	private const string Conf = "VisualKernelTestModule";

	public KernelModuleTester(TestLogger logger)
	{
		_ILogger = logger;
	}

	private void L(string m) { _ILogger.UpdateStatus(m); }

	private GdbSessionAdapter StartDebugSession(string settingsFile)
	{
		var options = new VisualGDB.GDBSessionLaunchOptions { MainSettingsFile = new VisualGDB.ProjectSettingsFileInfo { SettingsFile = settingsFile } };
		var session = new GdbSessionAdapter(options, DebugSession.Create(options));
		session.Initialized += OnSessionInitialized;
		return session;
	}

	/// <summary>
	/// Signals on every debugger stop and keeps only the most recent one. Reset clears it and
	/// resumes the target before the next wait.
	/// </summary>
	class BreakpointWaiter
	{
		GdbSessionAdapter TheSession;

		public StopRecord LastStop { get; private set; }

		private ManualResetEvent _E = new ManualResetEvent(false);
		public BreakpointWaiter(GdbSessionAdapter session, int msTimeout=60000)
		{
			TheSession = session;
			session.Stopped += GdbSession_SessionStopped;
			Timeout = msTimeout;
		}

		private void GdbSession_SessionStopped(object sender, StopEventArgs e)
		{
			LastStop = e.Stop;
			_E.Set();
		}

		public void Reset()
		{
			_E.Reset();
			LastStop = null;
			TheSession.Resume();
		}

		public MiSession.StackFrame2[] WaitForStop(string file, int line)
		{
			// A signal with no recorded stop counts as a timeout.
			if (!_E.WaitOne(Timeout) || LastStop == null)
				throw new TimeoutException();

			var frames = TheSession.Session.Gdb.GetThreadFrames(-1, false, false, -1, 0);

			// Passing a null file skips the location check and just returns the frames.
			if (file != null)
			{
				string actualPath = TheSession.GetFilePath(new RawSourceFilePath(frames[0].FullName));
				if (!PathUtils.ArePathsEqual(actualPath, file))
					throw new Exception("Expected a stop in " + file + ", got stop in " + actualPath);
				if (frames[0].Line != line)
					throw new Exception(string.Format("Expected a stop at line {0}, got stop at line {1}", line, frames[0].Line));
			}
			return frames;
		}

		private readonly int Timeout;
	}

	private class TestModuleSource
	{
		public readonly string SourcePath;
		public readonly string[] Messages;
		public int HelloLine => HelloIndex + 1;
		public int GoodbyeLine => GoodbyeIndex + 1;

		public readonly int HelloIndex = -1;
		public readonly int GoodbyeIndex = -1;

		/// <summary>
		/// Expects exactly one .c file in the directory. Hello and Goodbye mark the init and exit
		/// printk lines used as breakpoint targets.
		/// </summary>
		public TestModuleSource(string dir)
		{
			var sl = new System.Collections.Generic.List<string>();
			SourcePath = Directory.GetFiles(dir, "*.c").Single();
			var lines = File.ReadAllLines(SourcePath);
			var rx = new System.Text.RegularExpressions.Regex("printk\\(\"([^\"]+)\"\\);");
			for (int i = 0; i < lines.Length; i++)
			{
				var match = rx.Match(lines[i]);
				if (match.Success)
				{
					string value = match.Groups[1].Value;
					if (value.Contains("Hello, "))
						HelloIndex = i;
					else if (value.Contains("Goodbye, "))
						GoodbyeIndex = i;
					// The escaped "\n" is two characters in the source text, so the message is
					// compared against the log without it.
					if (value.EndsWith("\\n"))
						value = value.Substring(0, value.Length - 2);
					sl.Add(value);
				}

			}

			if (HelloIndex == -1 || GoodbyeIndex == -1)
				throw new Exception("Failed to locate init/exit printk() calls");

			Messages = sl.ToArray();
		}

	}

	private void TestDebugging(GdbSessionAdapter session, MiSession.StackFrame2[] stop, bool shouldUseSymbols)
	{
		// Frame 1 is the caller of the module function, which is kernel code, so its symbols show
		// whether kernel symbols were loaded.
		MiSession.StackFrame2 frame0 = stop[1];
		if (shouldUseSymbols)
		{
			if (frame0.Function == null)
				throw new Exception("Kernel symbols were not loaded");

			string sourcePath = session.GetFilePath(new RawSourceFilePath(frame0.FullName));
			if (sourcePath == null)
				throw new Exception("Kernel symbols did not yield a valid path");

			// Paths with the vkrnl-release scheme are virtual and are not expected to exist on
			// disk.
			if (!sourcePath.StartsWith("vkrnl-release://") && !File.Exists(sourcePath))
				throw new Exception("Missing " + sourcePath);	
		}
		else if (frame0.Function != null || frame0.FullName != null)
			throw new Exception("Found a " + frame0.Function + " (" + frame0.FullName + ") frame when expecting no kernel symbols");
	}

	/// <summary>
	/// The first passes run without kernel symbols. The symbol passes then pin the original kernel
	/// version, running once with the debug helper and once without it.
	/// </summary>
	public void RunKernelModuleTest(string project, string projPath, bool testKernelSymbols = true, int repeat = 1)
	{
		var ssh = 
		     HostHelpers.AppServices.HostConnectionFactory.FindRemoteHost(project) ?? throw new Exception("Unknown connection: " + project);
		var projectDir = Path.Combine(projPath, project);
		KernelVersion origKernelVer;
		using (var vmg = new LinuxKernelManager(ssh, null, _ILogger, _ILogger.RootLogger, null, AccessFlags8.None))
		{
			origKernelVer = vmg.GetKernelVersion();
			vmg.ResolveKernelDirectory(ref origKernelVer, null);
		}

		var project2 = KernelModuleWizard.CreateProjectFromWizard(ssh, projectDir, Conf);
		var buildOptions = (project2.Build as LinuxKernelModuleBuildSubsystemSettings) ?? throw new Exception("Unexpected build subsystem settings object");
		var debugOptions = (project2.Debug as LinuxKernelDebugSubsystemSettings) ??throw new Exception("Unexpected debug subsystem settings object");

		_ILogger.SetLogFile(Path.Combine(projectDir, "KernelTest.log"));
		using (var proc = new ProjectBase.BuildInvocation(project2, null, _ILogger))
			if (!proc.TakeActionForProject(BuildMode.Build))
				throw new Exception("Failed to build " + project2.SavedFileName);

		var sourceFiles = new TestModuleSource(projectDir);
		for (int i = 0; i < repeat; i++)
		{
			L($"Testing kernel module debugging ({i+1}/{repeat})...");
			TestNonInteractiveModuleDebugging(project2, sourceFiles, false);
		}

		if (testKernelSymbols)
		{
			buildOptions.KernelVersion = origKernelVer;
			project2.SaveOrThrow();
			TestNonInteractiveModuleDebugging(project2, sourceFiles, true);
			debugOptions.SessionSettings.EnableDebugHelper = false;
			project2.SaveOrThrow();
			TestNonInteractiveModuleDebugging(project2, sourceFiles, true);
		}
	}

	private void TestNonInteractiveModuleDebugging(VisualGDB.VisualGDBProjectSettings2 projectSettings, TestModuleSource sourceFiles, bool shouldUseSymbols)
	{
		using (var session = StartDebugSession(projectSettings.SavedFileName))
		{
			var stopWaiter = new BreakpointWaiter(session, 60000);

			session.Start();
			var kernelSession = session.Session.Gdb as IDebugSession ?? throw new Exception("Not a kernel GDB session");

			var srcPath = session.ToRawPath(sourceFiles.SourcePath);
			session.Evaluate(new EvaluationRequest.Breakpoint(new RawSourceLocation(srcPath, sourceFiles.HelloLine), null));
			session.Evaluate(new EvaluationRequest.Breakpoint(new RawSourceLocation(srcPath, sourceFiles.GoodbyeLine), null));
			// Pausing is needed so the breakpoints get inserted. The hello stop is then caught
			// when the module loads.
			session.Pause();

			L("Waiting for the breakpoint to trigger...");
			var stops = stopWaiter.WaitForStop(sourceFiles.SourcePath, sourceFiles.HelloLine);
			TestDebugging(session, stops, shouldUseSymbols);

			stopWaiter.Reset();
			Thread.Sleep(1000);

			// Unloading is retried from a separate thread, since the exit function only runs on
			// unload and that stop has to be awaited on this thread.
			Thread t = new Thread(() => {
				try
				{
					Thread.CurrentThread.Name = "Kernel module unloading thread";
					while (!kernelSession.TryUnloadModule())
					{
						if (!session.Session.Gdb.HasGdbExited)
							Thread.Sleep(1000);
					}
				}
				catch
				{
				}
			});

			t.Start();

			stops = stopWaiter.WaitForStop(sourceFiles.SourcePath, sourceFiles.GoodbyeLine);
			TestDebugging(session, stops, shouldUseSymbols);
			stopWaiter.Reset();

			// The thread is aborted if it is still retrying, so the test never hangs on unload.
			if (!t.Join(500))
				t.Abort();

			var output = kernelSession.ProgramOutputView.AllText;
			foreach (var p in sourceFiles.Messages)
				if (output.IndexOf(p+"\r\n") == -1)
					throw new Exception("Intercepted printk() output did not contain '" + p + "'\n");

			session.Refresh();
		}
	}

	private void OnSessionInitialized(DebuggerSession session)
	{
		session.RawOutputReceived += OnRawOutputReceived;
		session.OutputReceived += OnOutputReceived;
	}

	private void OnRawOutputReceived(GdbSession session, ToggleState state, TokenKind kind, string text, object tag, DateTime time)
	{
		L(text);
	}

	private void OnOutputReceived(GdbSession session, ToggleState state, TokenKind kind, string text, object tag, DateTime time)
	{
		// Only these token kinds are logged, which keeps the test log to plain output text.
		if (kind == TokenKind.Unknown || kind == TokenKind.Keyword || kind == TokenKind.Whitespace)
			L(text);
	}
}
