using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using VisualGDB.Backend;

/// <summary>
/// A target inside one installed Linux subsystem distribution: commands run through wsl.exe,
/// and files move through the Windows paths under which the distribution's files are seen.
/// </summary>
class LxssTargetBackend : ICommandContext, IDisposable
{
	/// <summary>
	/// Gets a process's raw output and then its exit code (null when it has none).
	/// </summary>
	public interface IOutputHandler
	{
		void OnDataReceived(byte[] data);
		void OnExit(int? exitCode);
	}

	public readonly ISourceMapper Instance;
	readonly List<ProcessHandle> started = new List<ProcessHandle>();

	public LxssTargetBackend(ISourceMapper instance)
	{
		Instance = instance ?? throw new ArgumentNullException("instance");
	}

	/// <summary>
	/// A process running in the distribution. Reading starts at Start, so handlers added before
	/// it see all of the output; Closed comes after the last output.
	/// </summary>
	public class ProcessHandle : ISshChannel
	{
		readonly Process process;
		readonly ManualResetEvent exited = new ManualResetEvent(false);
		int exitCode = -1;

		public event DataReceivedHandler DataReceived;
		public event DataReceivedHandler ErrorDataReceived;
		public event EventCallback Closed;
		public bool RedirectStderr { get; set; }

		public ProcessHandle(ISourceMapper instance, string commandLine, CommandFlags flags)
		{
			// Everything after "-e" is passed to the distribution as it is, so the shell line is
			// one argument with its double quotes escaped for the Windows command line.
			string user = (flags & CommandFlags.UseSUDO) != 0 ? " -u root" : "";
			process = new Process
			{
				StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "wsl.exe"), "-d \"" + instance.Name + "\"" + user + " -e sh -c \"" + commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}
			};
		}

		bool started;

		/// <summary>The process's output is passed on from Start; setting this starts a process not started yet.</summary>
		public bool IsListening
		{
			get => started;
			set
			{
				if (value && !started)
					Start();
			}
		}

		public void Start()
		{
			started = true;
			process.Start();
			var stderr = new Thread(() => Pump(process.StandardError.BaseStream, true)) { IsBackground = true };
			stderr.Start();
			new Thread(() =>
			{
				Pump(process.StandardOutput.BaseStream, false);
				stderr.Join();
				process.WaitForExit();
				exitCode = process.ExitCode;
				exited.Set();
				Closed?.Invoke(this);
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Standard error goes to ErrorDataReceived with RedirectStderr set, otherwise to
		/// DataReceived with stream index 1.
		/// </summary>
		void Pump(Stream stream, bool isStderr)
		{
			var buffer = new byte[65536];
			for (int done; (done = stream.Read(buffer, 0, buffer.Length)) > 0;)
			{
				if (isStderr && RedirectStderr)
					ErrorDataReceived?.Invoke(this, buffer, 0, done, 1);
				else
					DataReceived?.Invoke(this, buffer, 0, done, isStderr ? 1 : 0);
			}
		}

		public Stream InputStream => process.StandardInput.BaseStream;

		public void CloseInput() => process.StandardInput.Close();

		ChannelDataStream dataStream;

		/// <summary>Made before Start, it sees all of the output.</summary>
		public ChannelDataStream DataStream
		{
			get
			{
				lock (process)
					return dataStream ?? (dataStream = new ChannelDataStream(this));
			}
		}

		public void WaitForExit() => exited.WaitOne();

		public int ExitCode => exitCode;

		public bool HasExited => exited.WaitOne(0);

		/// <summary>
		/// Ends the process; false when it has already exited.
		/// </summary>
		public bool Interrupt()
		{
			if (exited.WaitOne(0))
				return false;
			try
			{
				process.Kill();
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		public void Dispose()
		{
			Interrupt();
			process.Dispose();
		}
	}

	/// <summary>
	/// Runs a command in the distribution, passing its standard output to the handler.
	/// </summary>
	public static ProcessHandle StartProcess(ISourceMapper instance, string command, string arguments, CommandFlags flags, IOutputHandler handler)
	{
		var handle = new ProcessHandle(instance, string.IsNullOrEmpty(arguments) ? command : command + " " + arguments, flags);
		handle.RedirectStderr = true;
		handle.DataReceived += (s, data, offset, count, index) =>
		{
			var copy = new byte[count];
			Array.Copy(data, offset, copy, 0, count);
			handler.OnDataReceived(copy);
		};
		handle.Closed += s => handler.OnExit(handle.ExitCode);
		handle.Start();
		return handle;
	}

	public string ToolName => HostWideSettingsStore.DefaultTempDirectory;

	public ExpectedEnvironmentStyle Style => ExpectedEnvironmentStyle.UnixStyleVars;

	/// <summary>
	/// Nothing is kept between commands.
	/// </summary>
	public void Reset()
	{
	}

	/// <summary>
	/// Ends the processes started through this target that still run.
	/// </summary>
	public void Dispose()
	{
		lock (started)
		{
			foreach (var handle in started)
				handle.Interrupt();
			started.Clear();
		}
	}

	ProcessHandle Track(ProcessHandle handle)
	{
		lock (started)
		{
			started.RemoveAll(h => h.HasExited);
			started.Add(handle);
		}
		return handle;
	}

	/// <summary>
	/// The Windows path of a Linux path; throws for one the distribution cannot show.
	/// </summary>
	string ToWindowsPath(string linuxPath) => Instance.WSLPathToWindows(linuxPath) ?? throw new Exception("Invalid LXSS path: " + linuxPath);

	/// <summary>
	/// Copies the files to their Linux paths (below folder, unless it is null), creating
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
			for (int i = 0; i < all.Count; i++)
			{
				string dest = ToWindowsPath(folder == null ? all[i].RemotePath : folder.TrimEnd('/') + "/" + all[i].RemotePath);
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				if (all[i] is LocalUploadFile local)
				{
					try
					{
						File.Copy(local.localPath, dest, true);
					}
					catch (Exception ex)
					{
						errorHandler?.Invoke(local.localPath, ex);
						if (output == null)
							throw;
						output("Failed to copy " + local.localPath + ":" + ex.Message, VisualGDB.Backend.OutputLineType.Error);
					}
				}
				else
					File.WriteAllBytes(dest, ((FileEntry2)all[i]).Data);
				progress?.Invoke(i + 1, all.Count, 0, 0);
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	public bool TryExecute(string remotePath, string localPath, out string error, SimpleProgressHandler progress = null)
	{
		try
		{
			File.Copy(ToWindowsPath(remotePath), localPath, true);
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
		var error = new StringBuilder();
		using (var handle = new ProcessHandle(Instance, ConnectedTarget.BuildCommandLine(script, arguments, directory, null, CommandFlags.None), CommandFlags.None))
		{
			handle.RedirectStderr = true;
			handle.DataReceived += (s, data, offset, count, index) => output.Write(data, offset, count);
			handle.ErrorDataReceived += (s, data, offset, count, index) => { lock (error) error.Append(Encoding.UTF8.GetString(data, offset, count)); };
			handle.Start();
			handle.CloseInput();
			handle.WaitForExit();
			result = Encoding.UTF8.GetString(output.ToArray());
			foreach (var line in result.Split('\n'))
				outputHandler?.Invoke(line.TrimEnd('\r'), VisualGDB.Backend.OutputLineType.Raw);
			if (handle.ExitCode != 0)
				outputHandler?.Invoke(error.ToString().Trim(), VisualGDB.Backend.OutputLineType.Error);
			return handle.ExitCode == 0;
		}
	}

	public IConnection StartProcess(ControllerBase controller, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var handle = Track(new ProcessHandle(Instance, ConnectedTarget.BuildCommandLine(command, arguments, directory, environment, flags & ~CommandFlags.UseSUDO), flags));
		var pipe = new ConnectedTarget.CommandPipe(controller, null);
		pipe.Start(handle, handle.Interrupt);
		handle.Start();
		return pipe;
	}

	public ISession LaunchCommand(IPipeEventListener listener, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var handle = Track(new ProcessHandle(Instance, ConnectedTarget.BuildCommandLine(command, arguments, directory, environment, flags & ~CommandFlags.UseSUDO), flags));
		var pipe = new ConnectedTarget.CommandPipe(null, listener);
		pipe.Start(handle, handle.Interrupt);
		handle.Start();
		return pipe;
	}

	public ISession CreateSession(IPipeEventListener listener, string command) => LaunchCommand(listener, command, null, null, null, CommandFlags.None);

	/// <summary>
	/// Processes started through wsl.exe here have no terminal, so no console path can be given.
	/// </summary>
	public ISession CreateCommand(IPipeEventListener listener, out string error)
	{
		error = "The Linux subsystem target " + Instance + " cannot open a terminal";
		return null;
	}

	/// <summary>
	/// Reads the first maxSize bytes of the file; throws when it has fewer.
	/// </summary>
	public byte[] ExportBytes(string path, int maxSize)
	{
		byte[] result = new byte[maxSize];
		using (var stream = File.Open(ToWindowsPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
			if (stream.Read(result, 0, maxSize) != maxSize)
				throw new Exception("Cannot read file header from " + path);
		return result;
	}
}
