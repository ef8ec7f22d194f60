/*
 * Runs external command lines as progress-reporting tasks inside the host's task context. RunTasks
 * walks TaskItem values, skipping, running and optionally following up each one through
 * RunCommand, which gathers output lines and the exit code. RunCommandWithProgress and
 * RunCommandOrThrow run a single command through a ProcessOutputCollector that signals when the
 * pipe closes. A non-zero exit code becomes a ToolStartupException, which HandleTaskError turns
 * into a cancellation with no retry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend;

/// <summary>
/// One step for RunTasks. Command may be null, and then only OnStart runs. SkipCondition returning
/// true skips the step. CommandFactory supplies follow-up commands after a non-zero exit.
/// </summary>
public struct TaskItem {
	public readonly CommandLineAction Command;
	public readonly string Name;
	public System.Action<IBuildTask> OnStart;
	public Func<IBuildTask, bool> SkipCondition;
	public Func<int, string[], CommandLineAction[]> CommandFactory;
	public TaskItem(string name, CommandLineAction command) {
		Command = command;
		Name = name;
		OnStart = null;
		SkipCondition = null;
		CommandFactory = null;
	}

	public override string ToString() {
		return Name;
	}
}

class ProcessTaskRunner {
	static TaskResult RunCommand(CommandLineAction command, IBuildTask context, Action<string, IBuildTask> onProgress, IScopedLog log) {
		List<string> lines = new List<string>();
		// Each line goes to the task log, the returned output, the progress handler (null lines
		// excluded) and the optional scoped log.
		var callback = new ProjectActionRunner.CommandExecutionCallback((line, type) => {
			context.AppendLogLine(line);
			lines.Add(line);

			if (line != null)
				onProgress?.Invoke(line, context);

			log?.Write(line);
		}, false);

		context.AppendLogLine(command.CommandLine);

		using (var runner = new AsyncCommandRunner(command, callback, ProjectInfo2.FindAgentExecutable(false), true, null, false)) {
			context.Aborted += () => runner.TryOpen();

			runner.Start();
			// Blocks until the callback's finished event is set; the lines and exitCode are read
			// only after this.
			callback.finishedEvent.WaitOne();
		}

		return new TaskResult { Output = lines.ToArray(), ExitCode = callback.exitCode };
	}

	public static void RunTasks(IEnumerable<TaskItem> tasks, string title, string errorMessage, bool activateOutputPane = true, Action<string, IBuildTask> onProgress = null, HelpLauncher.HelpTopic? helpTopic = null) {
		IScopedLog log = null;
		if (activateOutputPane)
			log = HostHelpers.DefaultContext.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.Build, HostHelpers.DefaultContext.AppSettings.Embedded.Other.ActivateOutputPaneWhenProgramming);

		// tasks is enumerated twice, once in the loop and once for the name list passed to
		// Execute, so it must yield the same items in the same order both times.
		HostHelpers.DefaultContext.Execute<int>(context => {
			foreach (var task in tasks) {
				context.ReportTaskProgress(-1, -1, null);

				if (task.SkipCondition?.Invoke(context) ?? false) {   //The task filtered out itself
					context.SkipCurrentTask();
					continue;
				}

				if (task.Command != null) {
					var result = RunCommand(task.Command, context, onProgress, log);
					// After a failure, CommandFactory gets the exit code and output and may return
					// follow-up commands. These run in order until one fails, and the last result
					// decides the task. Example: the first command exits 1 and the factory returns
					// two commands that both exit 0, so the task succeeds.
					if (result.ExitCode != 0 && task.CommandFactory != null) {
						var newTasks = HostHelpers.InvokeWithResult<CommandLineAction[]>(() => task.CommandFactory(result.ExitCode, result.Output));
						foreach (var newTask in newTasks.EnsureNotNull()) {
							result = RunCommand(newTask, context, onProgress, log);
							if (result.ExitCode != 0)
								break;
						}
					}

					if (result.ExitCode != 0) {
						context.ReportTaskCompletion(false);
						context.ReportTaskProgress(0, 1, null);
						// The exception names the task's own command even when a follow-up command
						// is the one that failed.
						throw new ToolStartupException(task.Command, null, errorMessage, result.Output, result.ExitCode, helpTopic);
					}
				}
				// OnStart runs only after the command, if there is one, has succeeded; for a task
				// with no command it is the whole step.
				task.OnStart?.Invoke(context);
				context.ReportTaskCompletion(true);
			}

			return 0;

		}, title, HandleTaskError, tasks.ArraySelect(t => t.Name));
	}

	public static void RunCommandWithProgress(CommandLineAction command, string title, string errorMessage, HelpLauncher.HelpTopic? helpTopic = null) {
		HostHelpers.DefaultContext.Execute<int>(context => {
			RunCommandOrThrow(command, context, errorMessage, helpTopic);
			return 0;
		}, title, HandleTaskError, new string[] { title });
	}

	public static void RunCommandOrThrow(CommandLineAction action, IBuildTask context, string errorMessage, HelpLauncher.HelpTopic? helpTopic = null) {
		// PYTHONUNBUFFERED=1 makes Python children flush output line by line. The record is added
		// to the caller's action, creating an environment if there is none, and it is added again
		// on each call.
		if (action.Environment == null)
			action.Environment = new ModifiedEnvirionment();
		action.Environment.Records.Add(new ModifiedEnvirionment.Record("PYTHONUNBUFFERED", "1"));

		ProcessOutputCollector collector = new ProcessOutputCollector(context);
		context.AppendLogLine(action.ToString());
		context.ReportTaskProgress(-1, -1, null);
		Logger.Instance.FixCommandAction(action, null);

		AsyncCommandRunner runner = new AsyncCommandRunner(action, collector, null, false, null, false);
		runner.Start();

		// Polls every 100 ms so that an abort of the context is noticed while the process runs. On
		// abort the runner is disposed and the call ends in OperationCanceledException.
		while (!collector.Finished.WaitOne(100)) {
			if (context.IsAborted) {
				runner.Dispose();
				throw new OperationCanceledException();
			}
		}

		var ecode = collector.ExitCode;

		// A null exit code also counts as failure and is reported as -1.
		if (ecode != 0) {
			context.ReportTaskCompletion(false);
			throw new ToolStartupException(action, null, errorMessage, collector.GetLines(), ecode ?? -1, helpTopic);
		} else
			context.ReportTaskCompletion(true);
	}

	/// <summary>
	/// Shows the error, then cancels the whole operation for a ToolStartupException instead of
	/// retrying. Any other exception sets retry to true.
	/// </summary>
	private static void HandleTaskError(Exception e, ref bool retry) {
		MessageDialogs.HandleException(e);
		if (e is ToolStartupException) {
			retry = false;
			throw new OperationCanceledException();
		}

		retry = true;
	}

	/// <summary>
	/// Collects output for RunCommandOrThrow. m_Lines is locked so GetLines can copy it while lines
	/// are still being added. Finished is set once the pipe closes.
	/// </summary>
	class ProcessOutputCollector : ControllerBase {
		IBuildTask m_Context;
		int? m_ExitCode;
		public int? ExitCode { get { return m_ExitCode; } private set { m_ExitCode = value; } }
		public ManualResetEvent Finished = new ManualResetEvent(false);
		List<string> m_Lines = new List<string>();
		public ProcessOutputCollector(IBuildTask context) {
			m_Context = context;
		}
		public void OnTextReceived(IConnection sender, ReceiveSource source, string line) {
			m_Context.AppendLogLine(line);
			lock (m_Lines)
				m_Lines.Add(line);
		}

		public void OnPipeClosed(IConnection sender, int? exitCode) {
			// ExitCode is stored before Finished is set, so the thread that wakes on Finished
			// reads the final value.
			this.ExitCode = exitCode;
			this.Finished.Set();
		}

		public string[] GetLines() {
			lock (m_Lines)
				return m_Lines.ToArray();
		}
	}

	private struct TaskResult {
		public string[] Output;
		public int ExitCode;
	}
}
