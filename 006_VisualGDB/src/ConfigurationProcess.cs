using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// One run of a project's configure step in the background: the subclass starts the build
/// command that writes the code model, the process collects the command's output, and when the
/// command ends the subclass reads the code model into target groups. Listeners of
/// <see cref="Updated"/> get one final event with the groups or the error. A subclass that finds
/// the command must simply run again (for example after creating a file the tool wanted) throws
/// <see cref="RerunRequiredException"/> from <see cref="LoadCodeModel"/>; the command is then run once more.
/// </summary>
internal abstract class ConfigurationProcess : IDisposable
{
	/// <summary>What a configure run reports.</summary>
	public class ConfigureProcessEventArgs : EventArgs
	{
		/// <summary>True for the last event of a run; the process is done after it.</summary>
		public bool IsFinal;

		/// <summary>The code model; null when the run failed or was cancelled.</summary>
		public TargetGroup[] Groups;

		/// <summary>A file the user should look at, such as the script that failed; usually null.</summary>
		public ChildItemNode FileToShow;

		/// <summary>Why the run failed; null on success.</summary>
		public Exception Error;
	}

	/// <summary>Build-wide settings of a configuration that the environment of its commands depends on.</summary>
	public class PerConfigurationSettings
	{
		/// <summary>
		/// The tool paths the commands run with. A build folder made with other paths is stale and
		/// gets deleted.
		/// </summary>
		public string EnvironmentPath;
	}

	/// <summary>A command started by <see cref="CreateBuildCommand"/>, which the process can stop.</summary>
	public abstract class RunningCommand : IDisposable
	{
		/// <summary>Stops the command if it still runs; its exit is then reported as usual.</summary>
		public abstract void Abort();

		public virtual void Dispose()
		{
		}
	}

	/// <summary>A command run on this computer by an <see cref="AsyncCommandRunner"/>.</summary>
	public class LocalRunningCommand : RunningCommand
	{
		private readonly AsyncCommandRunner runner;

		public LocalRunningCommand(AsyncCommandRunner runner)
		{
			this.runner = runner;
		}

		public override void Abort()
		{
			runner?.Dispose();
		}

		public override void Dispose()
		{
			runner?.Dispose();
		}
	}

	/// <summary>Thrown by <see cref="LoadCodeModel"/> when the command has to run once more.</summary>
	public class RerunRequiredException : Exception
	{
		public RerunRequiredException()
			: base("The configure command has to be run again")
		{
		}
	}

	/// <summary>Collects the output lines of the command and signals its exit.</summary>
	private class OutputCollector : ControllerBase
	{
		public readonly List<string> Lines = new List<string>();
		public readonly ManualResetEvent Exited = new ManualResetEvent(false);
		public int? ExitCode;

		public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
		{
			lock (Lines)
			{
				Lines.Add(line);
			}
		}

		public void OnPipeClosed(IConnection connection, int? exitCode)
		{
			ExitCode = exitCode;
			Exited.Set();
		}
	}

	/// <summary>The build context of the run: its folders, toolchain and command transformer.</summary>
	protected readonly ProjectContext4 Context;

	/// <summary>Where the run writes its messages; may be null.</summary>
	protected readonly ICommandOutput Output;

	/// <summary>The project's own log; may be null.</summary>
	protected readonly IScopedLog Log;

	/// <summary>An object of the owner handed over to the subclass; not used by the process itself.</summary>
	protected readonly object Host;

	private readonly object sync = new object();
	private Thread worker;
	private RunningCommand runningCommand;
	private OutputCollector runningCollector;
	private bool cancelled, disposed;
	private Action afterCancel;

	protected ConfigurationProcess(ProjectContext4 context, IScopedLog log, ICommandOutput output, object host, object reserved)
	{
		Context = context;
		Log = log;
		Output = output;
		Host = host;
	}

	/// <summary>Raised from the worker thread; handlers move to the UI thread themselves.</summary>
	public event EventHandler<ConfigureProcessEventArgs> Updated;

	public event EventHandler<ConfigureProcessEventArgs> r
	{
		add => Updated += value;
		remove => Updated -= value;
	}

	/// <summary>Starts the command that writes the code model, with <paramref name="controller"/> receiving its output and exit.</summary>
	protected abstract RunningCommand CreateBuildCommand(ControllerBase controller);

	/// <summary>Reads the code model the command wrote; <paramref name="output"/> holds the command's output lines.</summary>
	protected abstract TargetGroup[] LoadCodeModel(IEnumerable<string> output);

	/// <summary>Starts the run on a background thread. A process runs once.</summary>
	public void Start()
	{
		lock (sync)
		{
			if (worker != null)
			{
				throw new InvalidOperationException("The configuration process has already been started");
			}
			worker = new Thread(Run) { IsBackground = true, Name = "Configuration process" };
		}
		worker.Start();
	}

	/// <summary>
	/// Stops the run. <paramref name="whenStopped"/> is called once the command has exited and
	/// the worker is done, from the worker thread, or right away if the run has already ended
	/// or never started. No more events are raised.
	/// </summary>
	public void Cancel(Action whenStopped)
	{
		bool runNow;
		lock (sync)
		{
			cancelled = true;
			runNow = worker == null || !worker.IsAlive;
			if (!runNow)
			{
				afterCancel = whenStopped;
			}
			runningCommand?.Abort();
			runningCollector?.Exited.Set();
		}
		if (runNow)
		{
			whenStopped?.Invoke();
		}
	}

	private void Run()
	{
		ConfigureProcessEventArgs result = new ConfigureProcessEventArgs { IsFinal = true };
		try
		{
			// A restart is allowed once, so a subclass that keeps asking cannot loop forever.
			for (int attempt = 0; ; attempt++)
			{
				OutputCollector collector = new OutputCollector();
				RunningCommand command;
				lock (sync)
				{
					if (cancelled)
					{
						throw new OperationCanceledException();
					}
					runningCollector = collector;
					command = runningCommand = CreateBuildCommand(collector);
				}
				try
				{
					collector.Exited.WaitOne();
				}
				finally
				{
					lock (sync)
					{
						runningCommand = null;
						runningCollector = null;
					}
					command?.Dispose();
				}
				if (cancelled)
				{
					throw new OperationCanceledException();
				}
				try
				{
					string[] lines;
					lock (collector.Lines)
					{
						lines = collector.Lines.ToArray();
					}
					// A failed command may still have written a usable model, so the model is
					// read first and the exit code only names the failure if reading fails too.
					try
					{
						result.Groups = LoadCodeModel(lines);
					}
					catch (RerunRequiredException)
					{
						throw;
					}
					catch (Exception ex) when (collector.ExitCode.HasValue && collector.ExitCode.Value != 0)
					{
						throw new Exception("The configure command exited with code " + collector.ExitCode.Value, ex);
					}
					break;
				}
				catch (RerunRequiredException) when (attempt == 0)
				{
					Log?.Write("Running the configure command again...");
				}
			}
		}
		catch (Exception ex)
		{
			result.Groups = null;
			result.Error = ex;
		}
		Action callback;
		lock (sync)
		{
			callback = afterCancel;
			afterCancel = null;
		}
		if (cancelled)
		{
			callback?.Invoke();
			return;
		}
		if (result.Error != null && !(result.Error is OperationCanceledException))
		{
			Output?.Write("Configuration failed: " + result.Error.Message, true);
		}
		Updated?.Invoke(this, result);
	}

	/// <summary>
	/// Deletes <paramref name="folder"/> with everything in it, retrying while files are still
	/// locked (by a build that is just ending, an editor or a virus scanner) until
	/// <paramref name="timeoutSeconds"/> pass; the last failure is thrown then. A missing folder
	/// is not an error.
	/// </summary>
	public static void ClearFolder(string folder, double timeoutSeconds)
	{
		DateTime deadline = DateTime.Now.AddSeconds(timeoutSeconds);
		while (true)
		{
			try
			{
				if (Directory.Exists(folder))
				{
					foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
					{
						// Read-only files would stop Directory.Delete.
						File.SetAttributes(file, FileAttributes.Normal);
					}
					Directory.Delete(folder, true);
				}
				return;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				if (DateTime.Now >= deadline)
				{
					throw;
				}
				Thread.Sleep(100);
			}
		}
	}

	/// <summary>Stops the command without a callback and raises no more events.</summary>
	public void Dispose()
	{
		lock (sync)
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			cancelled = true;
			afterCancel = null;
			runningCommand?.Abort();
			runningCollector?.Exited.Set();
		}
		Updated = null;
	}
}
