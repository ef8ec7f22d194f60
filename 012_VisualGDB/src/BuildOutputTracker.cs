using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.ProjectEngine;
using ZalmeZa.Commands;

/// <summary>
/// The build outputs the add-in opened for build log requests (the session host's
/// CreateTrackedWatch): each one writes to an output pane and stays registered under its request
/// (project file and kind of operation) until it is disposed, so the kernel host can find the
/// output of a request that is still running (e).
/// </summary>
internal class BuildOutputTracker
{
	readonly object _Lock = new object();
	readonly Dictionary<string, TrackedOutput> _Outputs = new Dictionary<string, TrackedOutput>(StringComparer.OrdinalIgnoreCase);

	static string KeyOf(BuildLogRequest request)
	{
		return request.RequestType + "|" + (request.ProjectFile ?? "");
	}

	/// <summary>
	/// Opens an output for the request that writes to the pane; it replaces an earlier output of
	/// the same request as the one the request resolves to.
	/// </summary>
	public ICommandOutput CreateWatch(BuildLogRequest request, IScopedLog pane)
	{
		if (pane == null)
			throw new ArgumentNullException(nameof(pane));
		var output = new TrackedOutput(this, request, pane);
		lock (_Lock)
			_Outputs[KeyOf(request)] = output;
		return output;
	}

	/// <summary>The open output of the request, or null when none is open.</summary>
	public ServiceItem FindOutput(BuildLogRequest request)
	{
		lock (_Lock)
			return _Outputs.TryGetValue(KeyOf(request), out var output) ? output : null;
	}

	void Remove(TrackedOutput output)
	{
		lock (_Lock)
		{
			string key = KeyOf(output.Request);
			if (_Outputs.TryGetValue(key, out var current) && current == output)
				_Outputs.Remove(key);
		}
	}

	/// <summary>
	/// One tracked output: its lines go to the pane and are kept (Text) until Clear; it is also the
	/// build output sink (Context) that build steps write to.
	/// </summary>
	internal class TrackedOutput : ICommandOutput, IBuildOutputSink, ServiceItem
	{
		readonly BuildOutputTracker _Owner;
		readonly IScopedLog _Pane;
		readonly StringBuilder _Text = new StringBuilder();
		readonly ManualResetEvent _Completed = new ManualResetEvent(false);
		bool _Disposed;

		public readonly BuildLogRequest Request;

		/// <summary>The kind of build the steps reported last (SetBuildMode), and whether it can be cancelled.</summary>
		public VirtualProjectBuildType? BuildType { get; private set; }
		public bool CanCancel { get; private set; }

		public TrackedOutput(BuildOutputTracker owner, BuildLogRequest request, IScopedLog pane)
		{
			_Owner = owner;
			Request = request;
			_Pane = pane;
		}

		/// <summary>All text written since the output was opened or last cleared.</summary>
		public string Text
		{
			get { lock (_Text) return _Text.ToString(); }
		}

		public IBuildOutputSink Context => this;

		void WriteLineInternal(string line)
		{
			lock (_Text)
				_Text.AppendLine(line);
			_Pane.Write(line);
		}

		public void Write(string text, bool isError = false, CommandLineAction action = null)
		{
			if (action != null)
				WriteLineInternal("> " + action.CommandLine);
			foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
				WriteLineInternal(isError ? "error: " + line : line);
		}

		/// <summary>The message, then the exception: in full with showDetails, otherwise its message only.</summary>
		public void WriteError(Exception exception, string message, bool showDetails, BuildScopeBase scope = null)
		{
			if (!string.IsNullOrEmpty(message))
				Write(message, true);
			if (exception != null)
				Write(showDetails ? exception.ToString() : exception.Message, true);
		}

		/// <summary>Forgets the kept text; what the pane shows stays.</summary>
		public void Clear()
		{
			lock (_Text)
				_Text.Clear();
		}

		public void Log(string message)
		{
			Write(message);
		}

		/// <summary>
		/// Runs a local command line, its output going to this output; the handle waits for it
		/// when disposed and removes files the command left behind. Remote commands run through the
		/// project's action runner, which has the connection to the host.
		/// </summary>
		public ITemporaryHandle Execute(CommandLineAction action, string title = null)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));
			if (action.IsRemote)
				throw new InvalidOperationException("A build output runs local commands only; " + action.CommandLine + " is to run on " + action.UserFriendlyComputerName);

			if (!string.IsNullOrEmpty(title))
				WriteLineInternal(title);
			WriteLineInternal("> " + action.CommandLine);

			var psi = new ProcessStartInfo(action.Command, action.Arguments ?? "")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			if (!string.IsNullOrEmpty(action.WorkingDirectory))
				psi.WorkingDirectory = action.WorkingDirectory;

			var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
			process.OutputDataReceived += (s, e) => { if (e.Data != null) WriteLineInternal(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) Write(e.Data, true); };
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return new RunHandle(this, process);
		}

		class RunHandle : ITemporaryHandle
		{
			readonly TrackedOutput _Output;
			readonly Process _Process;

			public RunHandle(TrackedOutput output, Process process)
			{
				_Output = output;
				_Process = process;
			}

			/// <summary>Deletes a file the command made; a read-only one only with force.</summary>
			public void Remove(string path, bool force = false)
			{
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
					return;
				var attributes = File.GetAttributes(path);
				if ((attributes & FileAttributes.ReadOnly) != 0)
				{
					if (!force)
						return;
					File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
				}
				File.Delete(path);
			}

			public void Dispose()
			{
				_Process.WaitForExit();
				_Output.WriteLineInternal(string.Format("Command exited with code {0}", _Process.ExitCode));
				_Process.Dispose();
			}
		}

		void IBuildOutputSink.WriteLine(string s, OutputLineType type)
		{
			Write(s, type == OutputLineType.Error || type == OutputLineType.RawStderr);
		}

		void IBuildOutputSink.RunCommand(string command, CommandLineAction action)
		{
			WriteLineInternal("> " + (action?.CommandLine ?? command));
		}

		EventWaitHandle IBuildOutputSink.GetCompletionHandle()
		{
			return _Completed;
		}

		void IBuildOutputSink.SetBuildMode(VirtualProjectBuildType buildType, bool canCancel)
		{
			BuildType = buildType;
			CanCancel = canCancel;
		}

		/// <summary>Unregisters the output, flushes the pane and signals the completion handle.</summary>
		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_Owner.Remove(this);
			_Pane.Flush();
			_Completed.Set();
		}
	}
}
