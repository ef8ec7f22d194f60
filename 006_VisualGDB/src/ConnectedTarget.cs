using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDBExtensibility;
using VisualTTY;
using ZalmeZa.Commands;
using VisualGDB.Backend;

/// <summary>
/// A signed-in SSH session to a saved connection: runs commands and moves files on the host
/// through shell commands. The connection pool hands it out through SshTargetReference.
/// </summary>
class ConnectedTarget : ICommandContext, IDisposable
{
	public readonly SshConnectionWorker Connection;
	public readonly SSHConnectionSettings SshSettings;
	readonly HostWideSettingsStore settingsStore;
	HostWideSettingsStore.HostSettings? hostSettings;

	/// <summary>
	/// Commands never prompt here (sudo runs with -n), so batch mode needs nothing else.
	/// </summary>
	public ConnectedTarget(SshConnectionWorker connection, SSHConnectionSettings settings, bool isBatchMode, HostWideSettingsStore settingsStore)
	{
		Connection = connection ?? throw new ArgumentNullException("connection");
		SshSettings = settings;
		this.settingsStore = settingsStore;
	}

	public bool UsesSsh => true;

	/// <summary>
	/// Read from the host-wide settings on first use and kept until Reset.
	/// </summary>
	public HostWideSettingsStore.HostSettings HostSettings
	{
		get
		{
			if (hostSettings == null)
				hostSettings = settingsStore.GetSettings(SshSettings?.HostName);
			return hostSettings.Value;
		}
	}

	/// <summary>
	/// The host's temporary directory from the host-wide settings.
	/// </summary>
	public string ToolName => HostSettings.TemporaryDirectory ?? HostWideSettingsStore.DefaultTempDirectory;

	public ExpectedEnvironmentStyle Style => Connection.EnvironmentStyle;

	/// <summary>
	/// False once the session has dropped, so the pool opens a new one.
	/// </summary>
	public bool Validate() => Connection.IsAuthenticated;

	/// <summary>
	/// Drops the kept host settings, so changes to them are seen.
	/// </summary>
	public void Reset() => hostSettings = null;

	public void Dispose() => Connection.Dispose();

	/// <summary>
	/// Hosts have no sync hooks configured in the host-wide settings, so commands are never
	/// replaced by one here.
	/// </summary>
	public IDescribable GetHost(string name) => null;

	internal static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

	/// <summary>
	/// Builds the shell line: changes to the directory, sets the variables, then runs the
	/// command, through sudo when the flags ask for it.
	/// </summary>
	internal static string BuildCommandLine(string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var sb = new StringBuilder();
		if (!string.IsNullOrEmpty(directory))
			sb.Append("cd " + Quote(directory) + " && ");
		if ((flags & CommandFlags.UseSUDO) != 0)
			sb.Append("sudo -n ");
		if (environment != null && environment.Records.Count > 0)
			sb.Append("env " + string.Join(" ", environment.Records.Select(r => Quote(r.VariableName + "=" + r.Value))) + " ");
		sb.Append(command);
		if (!string.IsNullOrEmpty(arguments))
			sb.Append(" " + arguments);
		return sb.ToString();
	}

	public ISshChannel RunCommand(string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
		=> Connection.StartCommand(BuildCommandLine(command, arguments, directory, environment, flags));

	public IConnection StartProcess(ControllerBase controller, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var pipe = new CommandPipe(controller, null);
		var channel = Connection.StartCommand(BuildCommandLine(command, arguments, directory, environment, flags));
		pipe.Start(channel, channel.Interrupt);
		return pipe;
	}

	public ISession LaunchCommand(IPipeEventListener listener, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var pipe = new CommandPipe(null, listener);
		var channel = Connection.StartCommand(BuildCommandLine(command, arguments, directory, environment, flags));
		pipe.Start(channel, channel.Interrupt);
		return pipe;
	}

	public ISession CreateSession(IPipeEventListener listener, string command) => LaunchCommand(listener, command, null, null, null, CommandFlags.None);

	/// <summary>
	/// Command sessions over this connection have no terminal, so no console path can be given.
	/// </summary>
	public ISession CreateCommand(IPipeEventListener listener, out string error)
	{
		error = "The SSH connection to " + SshSettings + " cannot open a terminal";
		return null;
	}

	/// <summary>
	/// Runs a command to completion, feeding it input when given; throws when it fails.
	/// </summary>
	void RunOrThrow(string commandLine, Stream input, Stream output)
	{
		using (var channel = Connection.StartCommand(commandLine))
		{
			var error = new StringBuilder();
			channel.RedirectStderr = true;
			channel.ErrorDataReceived += (s, data, offset, count, index) => { lock (error) error.Append(Encoding.UTF8.GetString(data, offset, count)); };
			if (output != null)
				channel.DataReceived += (s, data, offset, count, index) => output.Write(data, offset, count);
			input?.CopyTo(channel.InputStream);
			channel.CloseInput();
			channel.WaitForExit();
			if (channel.ExitCode != 0)
				throw new Exception(commandLine + " failed: " + error.ToString().Trim());
		}
	}

	/// <summary>
	/// Uploads each file to the folder (or to its own path when folder is null), creating
	/// missing folders. A failed local file goes to errorHandler and then to output; without
	/// output it fails the whole call, which returns false.
	/// </summary>
	public bool ExecuteTool(string folder, IEnumerable<LocalUploadFile> files, IEnumerable<FileEntry2> entries, OutputLineHandler2 output, TransferProgressHandler progress, ErrorHandler errorHandler = null)
	{
		var all = new List<QueuedUploadedFile>();
		if (files != null)
			all.AddRange(files);
		if (entries != null)
			all.AddRange(entries);
		try
		{
			long total = all.Sum(f => f.Size), done = 0;
			for (int i = 0; i < all.Count; i++)
			{
				string path = folder == null ? all[i].RemotePath : folder.TrimEnd('/') + "/" + all[i].RemotePath;
				int slash = path.LastIndexOf('/');
				string mkdir = slash > 0 ? "mkdir -p " + Quote(path.Substring(0, slash)) + " && " : "";
				try
				{
					using (Stream data = all[i] is LocalUploadFile local ? (Stream)File.OpenRead(local.localPath) : new MemoryStream(((FileEntry2)all[i]).Data))
						RunOrThrow(mkdir + "cat > " + Quote(path), data, null);
				}
				catch (Exception ex) when (all[i] is LocalUploadFile local)
				{
					errorHandler?.Invoke(local.localPath, ex);
					if (output == null)
						throw;
					output("Failed to copy " + local.localPath + ":" + ex.Message, VisualGDB.Backend.OutputLineType.Error);
				}
				done += all[i].Size;
				progress?.Invoke(i + 1, all.Count, done, total);
			}
			return true;
		}
		catch (Exception ex)
		{
			output?.Invoke(ex.Message, VisualGDB.Backend.OutputLineType.Error);
			return false;
		}
	}

	/// <summary>
	/// Downloads a remote file. On failure the message is in error and the local file may be
	/// partly written.
	/// </summary>
	public bool TryExecute(string remotePath, string localPath, out string error, SimpleProgressHandler progress = null)
	{
		try
		{
			using (var file = File.Create(localPath))
				RunOrThrow("cat " + Quote(remotePath), null, file);
			long size = new FileInfo(localPath).Length;
			progress?.Invoke(size, size);
			error = null;
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Runs a script with its arguments; result holds its standard output, and every line also
	/// goes to outputHandler. False when it exits with an error.
	/// </summary>
	public bool TryResolve(string script, string arguments, string directory, out string result, OutputLineHandler2 outputHandler)
	{
		var output = new MemoryStream();
		try
		{
			RunOrThrow(BuildCommandLine(script, arguments, directory, null, CommandFlags.None), null, output);
			result = Encoding.UTF8.GetString(output.ToArray());
			foreach (var line in result.Split('\n'))
				outputHandler?.Invoke(line.TrimEnd('\r'), VisualGDB.Backend.OutputLineType.Raw);
			return true;
		}
		catch (Exception ex)
		{
			result = Encoding.UTF8.GetString(output.ToArray());
			outputHandler?.Invoke(ex.Message, VisualGDB.Backend.OutputLineType.Error);
			return false;
		}
	}

	/// <summary>
	/// Reads the first maxSize bytes of a remote file; throws when it has fewer.
	/// </summary>
	public byte[] ExportBytes(string path, int maxSize)
	{
		var output = new MemoryStream();
		RunOrThrow("head -c " + maxSize + " " + Quote(path), null, output);
		if (output.Length != maxSize)
			throw new Exception("Cannot read file header from " + path);
		return output.ToArray();
	}

	/// <summary>
	/// A running command that reports whole lines (without line ends) to a controller or a
	/// listener, then its exit code. Text sent to it goes to its standard input.
	/// </summary>
	internal class CommandPipe : IConnection, ISession
	{
		readonly ControllerBase controller;
		readonly IPipeEventListener listener;
		readonly string[] partial = { "", "" };
		ISshChannel channel;
		Func<bool> interrupt;

		/// <summary>The channel the command runs in; null until Start.</summary>
		public ISshChannel Channel => channel;

		public CommandPipe(ControllerBase controller, IPipeEventListener listener)
		{
			this.controller = controller;
			this.listener = listener;
		}

		/// <summary>
		/// interrupt asks the command to stop and tells whether it was still running.
		/// </summary>
		public void Start(ISshChannel channel, Func<bool> interrupt)
		{
			this.channel = channel;
			this.interrupt = interrupt;
			listener?.PipeCreated(this);
			channel.RedirectStderr = true;
			channel.ErrorDataReceived += (s, data, offset, count, index) => OnData(ReceiveSource.Stderr2, Encoding.UTF8.GetString(data, offset, count));
			channel.Closed += s => OnClosed();
			// Output is read from here on, so the handlers above see all of it.
			channel.DataReceived += (s, data, offset, count, index) => OnData(ReceiveSource.Stdout, Encoding.UTF8.GetString(data, offset, count));
		}

		void OnData(ReceiveSource source, string text)
		{
			var lines = new List<string>();
			lock (partial)
			{
				int index = source == ReceiveSource.Stdout ? 0 : 1;
				string buffer = partial[index] + text;
				int start = 0;
				for (int end; (end = buffer.IndexOf('\n', start)) != -1; start = end + 1)
					lines.Add(buffer.Substring(start, end - start).TrimEnd('\r'));
				partial[index] = buffer.Substring(start);
			}
			foreach (var line in lines)
				Report(source, line);
		}

		void Report(ReceiveSource source, string line)
		{
			controller?.OnTextReceived(this, source, line);
			listener?.TextReceived(line, source);
		}

		int closed;

		/// <summary>
		/// Flushes unfinished last lines, then reports the exit code once.
		/// </summary>
		void OnClosed()
		{
			if (System.Threading.Interlocked.Exchange(ref closed, 1) != 0)
				return;
			string[] rest;
			lock (partial)
			{
				rest = (string[])partial.Clone();
				partial[0] = partial[1] = "";
			}
			if (rest[0] != "")
				Report(ReceiveSource.Stdout, rest[0]);
			if (rest[1] != "")
				Report(ReceiveSource.Stderr2, rest[1]);
			int? exitCode = channel.ExitCode == -1 ? (int?)null : channel.ExitCode;
			controller?.OnPipeClosed(this, exitCode);
			listener?.PipeClosed(exitCode);
		}

		public bool IsOpen => closed == 0;
		public bool IsConnected => closed == 0;
		public bool IsReady => closed == 0;

		public void Send(string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			channel.InputStream.Write(bytes, 0, bytes.Length);
			channel.InputStream.Flush();
		}

		public void Configure(string text) => Send(text);

		/// <summary>
		/// Interrupts the command; false when it has already ended.
		/// </summary>
		public bool TryOpen() => interrupt();

		public bool TryConnect() => interrupt();

		/// <summary>
		/// Ends the command's standard input.
		/// </summary>
		public void Close() => channel.CloseInput();

		public void Dispose() => channel.Dispose();
	}
}
