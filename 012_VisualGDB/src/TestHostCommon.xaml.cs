/*
 * Builds debug sessions for two cases: attaching GDB to a running remote process by PID, and
 * debugging a test host process that reports its run details over a pipe. AttachLaunchSession
 * turns the attach target into GDB launch options. It prefers the startup project's settings when
 * the remote host matches and the user agrees, and otherwise builds minimal Linux settings from
 * the command action. TestHostSession holds back its base handler registration until its nested
 * callbacks object has received the NUL-terminated details text or an error. BeginGetRunDetails
 * then turns those details into a GdbDebugSession and passes it to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.WPF;

internal class AttachLaunchSession : AttachDebugProgramBase
{
	private readonly ProcessListEnumFactory m_Factory;
	private readonly string m_TargetExe;
	private readonly int m_Pid;
	private readonly string m_DisplayName;
	private readonly string m_Title;
	private readonly string m_ProjectName;

	public AttachLaunchSession(ProcessListEnumFactory factory, string exe, int pid, string displayName, string title = null, string projectName = null)
		: base(factory)
	{
		m_TargetExe = exe;
		m_Pid = pid;
		m_Factory = factory;
		m_DisplayName = displayName;
		m_Title = title;
		m_ProjectName = projectName;
		// Records the exe and PID as the program info, so the base class reports this pair for the
		// attach target.
		processInfo = new ProgramInfo(exe, pid);
	}

	protected override string ProcessName { get { return m_TargetExe; } }
	public override string UserName { get { return m_DisplayName; } }
	public override string EngineName { get { return m_ProjectName; } }

	/// <summary>
	/// For a title request this returns m_Title, which stays null when no title was passed; every
	/// other name kind is left to the base class.
	/// </summary>
	public override int GetName(enum_GETNAME_TYPE type, out string name)
	{
		if (type == enum_GETNAME_TYPE.GN_TITLE)
		{
			name = m_Title;
			return VSConstants.S_OK;
		}
		return base.GetName(type, out name);
	}

	public override GdbLaunchOptions CreateLaunchOptions()
	{
		VisualGDBProjectSettings2 settings;
		try
		{
			// Both Yes and Ask enter this path. Every failure below throws into the catch, which
			// logs it and falls through to the default settings.
			if (ServiceLocator.d.p1().Common.Debug.UseProjectSettingsWhenAttaching != VisualGDBSettings.YesNoAsk.No)
			{
				Diagnostics2.Log.b("Checking if we can reuse startup project settings while attaching...");
				var sln = ServiceLocator.d.GetAddIn();
				var startup = sln.GetProjectByUniqueName(sln.GetStartupProjectName());
				if (startup == null)
					throw new Exception("Could not find startup project: " + sln.GetStartupProjectName());

				var psFile = startup.GetSettingsFile(null);
				var startupSettings = ProjectSettingsLoader.LoadStartupProjectSettings(psFile);
				var linux = startupSettings.Project as LinuxProjectSubsystemSettings;
				if (linux == null)
					throw new Exception("Startup project is not a Linux project");
				var debug = startupSettings.Debug as DirectDebugSubsystemSettingsBase;
				if (debug == null)
					throw new Exception("Not a directly debugged project");

				var gdbSettings = debug.LaunchGDBSettings;

				// The deployment host is preferred and the resolved build host alias is the
				// fallback. Hosts are compared by host name only; a mismatch falls through to the
				// default settings.
				var hostToMatch = linux.DeploymentHost ?? ServiceLocator.d.GetStatusTracker().ResolveAlias(linux.BuildHost, true);
				if (hostToMatch?.HostName == m_Factory.CommandAction.RemoteHost.HostName)
				{
					var mode = ServiceLocator.d.p1().Common.Debug.UseProjectSettingsWhenAttaching;
					bool reuse = mode == VisualGDBSettings.YesNoAsk.Yes;
					if (mode == VisualGDBSettings.YesNoAsk.Ask)
					{
						bool ask = false;
						reuse = (AdvancedMessageBox.Show("Do you want to inherit path mappings and other settings from " + System.IO.Path.GetFileNameWithoutExtension(startup.GetUniqueName()) + "?", AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref ask, new[] { System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No }) == System.Windows.Forms.DialogResult.Yes);
						// When "do not show again" is ticked, the answer is saved as Yes or No, so
						// later attaches skip the prompt.
						if (ask)
						{
							ServiceLocator.d.p1().Common.Debug.UseProjectSettingsWhenAttaching = reuse ? VisualGDBSettings.YesNoAsk.Yes : VisualGDBSettings.YesNoAsk.No;
							ServiceLocator.d.p1().Save();
						}
					}

					if (reuse)
					{
						// Replaces the loaded startup settings' launch parameters with
						// attach-by-PID parameters, copying the GDB exe, environment and host
						// override. Fields that exist only on richer parameter types come through
						// as null when absent, and the server port falls back to 2000.
						debug.LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersAttach
						{
							AttachMode = VisualGDBProjectHelpers.AutoAttachMode.AttachByPID,
							AutoAttachPID = m_Pid,
							DebuggedProgram = (gdbSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXE)?.DebuggedProgram,
							GDBEnvironment = gdbSettings.GDBEnvironment,
							GDBExe = gdbSettings.GDBExe,
							GDBServerOverride = (gdbSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerOverride,
							GDBServerPort = (gdbSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerPort ?? 2000,
							RemoteHostOverride = gdbSettings.RemoteHostOverride,
						};
						// Stopping on launch turns on running GDB under sudo, but only for remote
						// debug settings.
						if (m_Factory.StopOnLaunch && debug is RemoteDebugSubsystemSettings rd)
							rd.RunGDBUnderSudo = true;

						return new GdbLaunchOptions(LaunchConfigFactory.h(startup, startupSettings)) { CookedSettings = startupSettings };
					}
				}
			}

		}
		catch (Exception ex)
		{
			Diagnostics2.Log.h(ex, "Failed to load startup project settings");
		}

		// Fallback settings: the command action's host is the build host, the target exe is the
		// absolute target path, and a fixed default GCC toolchain is used.
		settings = new VisualGDBProjectSettings2
		{
			Project = new LinuxProjectSubsystemSettings { BuildHost = m_Factory.CommandAction.RemoteHost },
			Build = new DummyBuildSubsystemSettings { AbsoluteTargetPath = m_TargetExe, ToolchainID = new BSPEngine.ToolchainKey() { ID = "com.dravidor.toolchain.default-gcc" } },
			Debug = new RemoteDebugSubsystemSettings { RunGDBUnderSudo = m_Factory.StopOnLaunch }
		};
		(settings.Debug as DirectDebugSubsystemSettingsBase).LaunchGDBSettings = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(m_Factory.CommandAction, VisualGDBProjectHelpers.SessionStartMode.AttachToPID);
		settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
		var launchOptions = new GdbLaunchOptions(null) { CookedSettings = settings };
		// Only this fallback path registers PerformPostAttachActions; the reuse path returns
		// earlier without it.
		launchOptions.a = new AttachCallback(PerformPostAttachActions);
		return launchOptions;
	}

	private void PerformPostAttachActions(DebugState state)
	{
		string error;
		// If attaching to m_Pid fails, an error is reported, with GDB's message included when it
		// is non-empty and a generic text otherwise.
		if (!((ProcessAttacher)(ComScope)(object)state).e1(m_Pid, out error, false))
		{
			if (!string.IsNullOrEmpty(error))
			{
				ErrorReporter2.q("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions.", new object[] { error });
				return;
			}
			ErrorReporter2.q("Cannot attach to the process. Please ensure that you have sufficient security permissions.", new object[0]);
		}
	}
}

internal partial class TestHostSession : GdbDebugProgram, ITestHostSession
{
	private readonly string m_Name;
	private readonly TestHostCallbacks m_Callbacks;
	private readonly bool m_Synchronous;
	/// <summary>
	/// The channel is opened only in synchronous mode and stays null otherwise, so each use goes
	/// through ?. calls.
	/// </summary>
	private ProcessHostChannel m_TestHost;
	/// <summary>
	/// Set by the callbacks when reading the details fails; GetRunDetails rethrows it before
	/// waiting.
	/// </summary>
	private Exception m_Exception;

	public TestHostSession(CustomDebugPort port, System.Diagnostics.Process testHostProcess, string exe, bool synchronous = false)
		: base(port)
	{
		m_Name = "Test host";
		processInfo = new ProgramInfo(m_Name, testHostProcess.Id);
		m_Callbacks = new TestHostCallbacks(exe);
		m_Synchronous = synchronous;
		if (synchronous)
		{
			// Opens the channel to the test host by its PID and writes the exe path, followed by a
			// NUL byte, at offset 0.
			m_TestHost = ServiceLocator.OpenTestHostChannel(testHostProcess.Id);
			m_TestHost?.Write(0, System.Text.Encoding.ASCII.GetBytes(exe + "\0"), 0, -1);
		}
	}

	/// <summary>
	/// A stored failure is thrown first. Otherwise this waits up to timeoutMs and returns null if
	/// no details have arrived.
	/// </summary>
	public TestRunDetails GetRunDetails(int timeoutMs)
	{
		if (m_Exception != null)
			throw m_Exception;
		return m_Callbacks.WaitForRunDetails(timeoutMs);
	}

	public override int Detach()
	{
		try
		{
			// Overwrites the channel with zeros of its full size. Errors are swallowed so that
			// disposal and the base Detach still run.
			m_TestHost?.Write(0, new byte[m_TestHost?.Size ?? 0], 0, -1);
		}
		catch
		{
		}
		m_TestHost?.Dispose();
		m_TestHost = null;
		return base.Detach();
	}

	protected override string ProcessName { get { return m_Name; } }

	/// <summary>
	/// Registration is deferred: the callbacks either call RegisterBaseHandlers at once, when the
	/// details or an error are already known, or keep this session as pending.
	/// </summary>
	public override void RegisterHandlers()
	{
		m_Callbacks.ReleaseSession(this);
	}

	private void RegisterBaseHandlers()
	{
		base.RegisterHandlers();
	}

	public void BeginGetRunDetails(CompletionCallback callback)
	{
		// Synchronous sessions skip the quick poll. Asynchronous ones wait 100 ms and call back
		// immediately when the details are ready.
		var details = m_Synchronous ? null : GetRunDetails(100);

		if (details != null)
		{
			callback(BuildLaunchOptions(details), null);
			return;
		}

		// The current dispatcher is captured so that the completion runs on the calling thread.
		// The background wait uses the configured setup timeout, null details become an exception,
		// and failures reach the callback as its second argument.
		var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
		ServiceLocator.RunBackgroundOpWithInvokedCompleter<TestRunDetails>(dispatcher, () => GetRunDetails(ServiceLocator.d.p1().Common.Test.TestProcessSetupTimeout),
			details2 => callback(BuildLaunchOptions(details2) ?? throw new Exception("The test host process did not send the test run details"), null), (ex) => callback(null, ex), null);
	}

	private DebugSession BuildLaunchOptions(TestRunDetails provider)
	{
		if (provider == null)
			throw new Exception("The test host process did not send the test run details");

		// Project info and the settings file come from the received details, which are also
		// attached to the launch options.
		var launchOptions = new GdbLaunchOptions(provider.ProjectInfo) { MainSettingsFile = new ProjectSettingsFileInfo(provider.SettingsFile) };
		launchOptions.b = provider;
		return new GdbDebugSession(launchOptions, DebugSession.GetProjectSettings(launchOptions));
	}

	private class TestHostCallbacks
	{
		private string m_Output;
		private ByteReader m_ChannelReader;
		/// <summary>
		/// Set once reading ends, on success or failure, so WaitForRunDetails stops waiting in both
		/// cases.
		/// </summary>
		private readonly System.Threading.ManualResetEvent m_DetailsParsed;
		private readonly TestHostPipe m_Pipe;
		private string m_Details;
		/// <summary>
		/// Holds a session whose RegisterHandlers arrived before the details; it is released when
		/// they arrive.
		/// </summary>
		private TestHostSession m_PendingSession;
		private volatile Exception m_Error;

		public string Output { get { return m_Output; } private set { m_Output = value; } }
		public ByteReader ChannelReader { get { return m_ChannelReader; } private set { m_ChannelReader = value; } }

		public TestHostCallbacks(string unixPath)
		{
			m_DetailsParsed = new System.Threading.ManualResetEvent(false);
			// AcceptFurtherConnections is false, so only one connection to the pipe at this path
			// is expected.
			m_Pipe = new TestHostPipe(unixPath, new TestHostPipe.ReadHandler(OnDataReceived), false) { AcceptFurtherConnections = false };
		}

		void ReadTestHostDetails(ByteReader reader)
		{
			try
			{
				// Example: chunks "abc" then "d\0xy" accumulate to "abcd\0xy", the NUL is found at
				// index 4, and the tail is cut, leaving "abcd". A zero-length read also ends the
				// loop and keeps all bytes read so far.
				var oldData = new List<byte>();
				byte[] buffer = new byte[1024];
				for (;;)
				{
					int length = reader.c(buffer, buffer.Length);
					if (length == 0)
						break;
					oldData.AddRange(buffer.Take(length));
					int eol = oldData.IndexOf(0);
					if (eol == -1)
						continue;
					oldData.RemoveRange(eol, oldData.Count - eol);
					break;
				}
				string details = System.Text.Encoding.UTF8.GetString(oldData.ToArray(), 0, oldData.Count);
				ChannelReader = reader;
				m_Details = details;
			}
			catch (Exception ex)
			{
				// The error is kept for a session that is not pending yet, and marshalled through u1
				// to the pending session, so GetRunDetails rethrows it.
				m_Error = ex;
				ServiceLocator.u1(new Action(() =>
				{
					try
					{
						if (m_PendingSession != null)
						{
							m_PendingSession.m_Exception = ex;
							ReleaseSession(m_PendingSession);
						}
					}
					catch { }
				}), false);
				return;
			}
			finally
			{
				m_DetailsParsed.Set();
			}
			// Queued only on success, because the catch returns before reaching it.
			ServiceLocator.u1(new Action(OnDetailsReceived), false);
		}

		public void ReleaseSession(TestHostSession session)
		{
			// While neither the details nor an error is known, the session is parked and the call
			// returns. A repeated call replaces the pending session.
			if (m_Details == null && m_Error == null && m_PendingSession?.m_Exception == null)
			{
				m_PendingSession = session;
				return;
			}
			try
			{
				// The pipe is disposed once the outcome is known; failures while disposing are
				// ignored.
				m_Pipe.Dispose();
			}
			catch { }
			m_PendingSession = null;
			session.RegisterBaseHandlers();
		}

		public TestRunDetails WaitForRunDetails(int timeout)
		{
			if (m_Details == null && timeout > 0)
				m_DetailsParsed.WaitOne(timeout);
			if (m_Details == null && m_Error != null)
				throw m_Error;
			if (m_Details == null)
				return null;
			// The first trimmed line becomes one argument and every later line is trimmed into the
			// array. Example: "a\n b \nc" gives "a" and ["b","c"]; a trailing newline adds an
			// empty last element.
			var lines = m_Details.Split('\n');
			return new TestRunDetails(ChannelReader, lines[0].Trim(), lines.Skip(1).Select(l => l.Trim()).ToArray());
		}

		private void OnDataReceived(ByteReader reader)
		{
			ReadTestHostDetails(reader);
		}

		/// <summary>
		/// Releases the session only if RegisterHandlers already parked it; exceptions are
		/// swallowed.
		/// </summary>
		private void OnDetailsReceived()
		{
			try
			{
				if (m_PendingSession != null)
					ReleaseSession(m_PendingSession);
			}
			catch { }
		}
	}
}
