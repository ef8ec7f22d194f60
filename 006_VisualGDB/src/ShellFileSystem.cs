/*
 * Carries out file operations on a remote host by running shell commands through the command
 * context, mainly stat, touch, mkdir, rm and test, plus a detected listing command. Each operation
 * is a ShellCommandBase whose Compute starts the process and collects lines from OnTextReceived.
 * It then blocks until OnPipeClosed stores the exit code, disposes the connection, checks the code
 * and parses the output. Paths are double-quoted with shell escaping. The listing dialect is
 * detected on the first ListDirectory and then cached on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

class ShellFileSystem : IRemoteFileOps
{
	private readonly ICommandContext context;
	/// <summary>
	/// Marks the one stat output line to parse, so extra output lines such as warnings are skipped.
	/// </summary>
	private const string StatLinePrefix = "com.dravidor.statline";
	/// <summary>
	/// Null until the first listing; it becomes Unknown if detection throws, so detection is not
	/// retried.
	/// </summary>
	private RemoteDirectoryReader.ShellDialect? dialect;

	public bool IsLocal
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// Returns default(RemoteSession) when the context is not an IHostConnectionInfo or any link in
	/// the chain is null.
	/// </summary>
	public RemoteSession Connection
	{
		get
		{
			RemoteSession? session = (context as IHostConnectionInfo)?.HostName?.Provider;
			return session.GetValueOrDefault();
		}
	}

	public ShellFileSystem(ICommandContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Escapes the four characters that stay special inside POSIX double quotes; null becomes "".
	/// Example: a$b"c becomes "a\$b\"c".
	/// </summary>
	private static string Quote(string path)
	{
		var ret = new StringBuilder("\"");
		foreach (var ch in path ?? "")
		{
			if (ch == '\"' || ch == '\\' || ch == '$' || ch == '`')
				ret.Append('\\');
			ret.Append(ch);
		}
		ret.Append('\"');
		return ret.ToString();
	}

	private DelegateShellCommand<T> CreateCommand<T>(string command, string arguments, Func<IShellCommandContext, List<string>, T> parser)
	{
		return new DelegateShellCommand<T>(this, command, arguments, null, parser);
	}

	private DelegateShellCommand<Unit> CreateVoidCommand(string command, string arguments)
	{
		return new DelegateShellCommand<Unit>(this, command, arguments, null, RunVoid);
	}

	private ExitCodeCheckCommand CreateTestCommand(string command, string arguments)
	{
		return new ExitCodeCheckCommand(this, command, arguments, null);
	}

	public IAsyncOperation2<FileSnapshot> StatFile(string filename)
	{
		// -L follows symbolic links; %s is the size and %Y the modification time in seconds since
		// the epoch. A line "<prefix> 1024 86400" gives size 1024 and a time one day after
		// UnixEpoch.
		return CreateCommand("stat", Quote(filename) + " -L -c \"com.dravidor.statline %s %Y\"", ParseStat);
	}

	public IAsyncOperation2<Unit> SetFileTime(string filename, DateTime value)
	{
		// The time is sent as whole seconds, matching the precision HasSameModifiedTime compares.
		return CreateVoidCommand("touch", string.Format("-d @{0} {1}", (int)(value - FileSnapshot.UnixEpoch).TotalSeconds, Quote(filename)));
	}

	public IAsyncOperation2<Unit> CreateDirectory(string name)
	{
		return CreateVoidCommand("mkdir", "-p " + Quote(name));
	}

	public IAsyncOperation2<Unit> DeleteDirectory(string name)
	{
		// -rf makes a missing directory succeed, like the local version.
		return CreateVoidCommand("rm", "-rf " + Quote(name));
	}

	public IAsyncOperation2<Unit> DeleteFile(string filename)
	{
		// Without -f, a missing file makes rm exit nonzero, and Compute throws
		// ShellCommandException.
		return CreateVoidCommand("rm", Quote(filename));
	}

	public IAsyncOperation2<bool> CheckFileExists(string filename)
	{
		// The exit status of test is the result: 0 gives true, anything else gives false.
		return CreateTestCommand("test", "-f " + Quote(filename));
	}

	public IAsyncOperation2<bool> CheckDirectoryExists(string name)
	{
		return CreateTestCommand("test", "-d " + Quote(name));
	}

	public IAsyncOperation2<RemoteDirectoryReader.StatEntry[]> ListDirectory(string path, AccessFlags6 flags)
	{
		return new ListFilesCommand(this, path, (flags & AccessFlags6.Recursive) != 0);
	}

	private static Unit RunVoid(IShellCommandContext context, List<string> lines)
	{
		return default(Unit);
	}

	/// <summary>
	/// Takes the first line of exactly three space-separated parts whose first part is the prefix
	/// and whose other two parse as numbers. If no line qualifies, it fails as unrecognized output.
	/// </summary>
	private static FileSnapshot ParseStat(IShellCommandContext context, List<string> lines)
	{
		foreach (var line in lines)
		{
			string[] parts = line?.Split(new char[] { ' ' });
			long size, seconds;
			if (parts != null && parts.Length == 3 && parts[0] == StatLinePrefix && long.TryParse(parts[1], out size) && long.TryParse(parts[2], out seconds))
				return new FileSnapshot(size, FileSnapshot.UnixEpoch.AddSeconds(seconds));
		}
		// CreateException throws by itself; this throw only satisfies the compiler's rule that
		// every path must return or throw.
		throw context.CreateException();
	}

	public class ShellCommandException : Exception
	{
		public readonly CommandLineAction Command;
		public readonly List<string> Output;
		public readonly int? ExitCode;

		/// <summary>
		/// unrecognizedOutput chooses between an output-format message and an exit-code message;
		/// ExitCode may be null.
		/// </summary>
		public ShellCommandException(CommandLineAction command, List<string> output, int? exitCode, bool unrecognizedOutput)
			: base(unrecognizedOutput ? "Unrecognized output from '" + command.Command + " " + command.Arguments + "'" : string.Format("'{0} {1}' exited with code {2}", command.Command, command.Arguments, exitCode))
		{
			Command = command;
			Output = output;
			ExitCode = exitCode;
		}
	}

	/// <summary>
	/// Also acts as the process controller: the context calls OnTextReceived and OnPipeClosed on
	/// this object.
	/// </summary>
	private abstract class ShellCommandBase<T> : IAsyncOperation2<T>, ControllerBase, IShellCommandContext
	{
		protected readonly ShellFileSystem shell;
		private CommandLineAction command;
		private readonly CommandFlags flags;
		private IConnection connection;
		private readonly ManualResetEvent exitEvent = new ManualResetEvent(false);
		private List<string> output = new List<string>();

		protected abstract T ParseOutput(List<string> lines);

		protected bool IsRunning { get; private set; }

		public event Action<ReceiveSource, string> Notified;

		protected int? ExitCode { get; private set; }

		protected ShellCommandBase(ShellFileSystem shell, string command, string arguments = null, string workingDirectory = null, CommandFlags flags = CommandFlags.None)
		{
			this.shell = shell;
			this.command = new CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = workingDirectory };
			this.flags = flags;
		}

		public void Initialize()
		{
			IsRunning = true;
			// Every subclass here passes CommandFlags.None, so no terminal is opened for these
			// commands.
			if ((flags & CommandFlags.EnableTerminalEmulation) != 0)
				connection?.TryOpen();
		}

		protected virtual void AdjustCommandLine2(ref CommandLineAction command)
		{
		}

		/// <summary>
		/// Order matters: the command line is finalized, the process is started and awaited, and
		/// the connection is disposed even if waiting throws. Only then is the exit code checked
		/// and the output parsed.
		/// </summary>
		public T Compute()
		{
			AdjustCommandLine2(ref command);
			try
			{
				connection = shell.context.StartProcess(this, command.Command, command.Arguments, command.WorkingDirectory, null, flags);
				// Waits until OnPipeClosed has stored the exit code.
				exitEvent.WaitOne();
			}
			finally
			{
				connection?.Dispose();
				connection = null;
			}
			CheckExitCode(ExitCode);
			return ParseOutput(output);
		}

		/// <summary>
		/// A null exit code also fails, because null != 0 is true.
		/// </summary>
		protected virtual void CheckExitCode(int? exitCode)
		{
			if (exitCode != 0)
				throw new ShellCommandException(command, output, exitCode, false);
		}

		public ShellCommandException CreateException()
		{
			throw new ShellCommandException(command, output, ExitCode, true);
		}

		public void OnTextReceived(IConnection sender, ReceiveSource source, string line)
		{
			// Listeners see each line before it is stored for parsing.
			Notified?.Invoke(source, line);
			output.Add(line);
		}

		public void OnPipeClosed(IConnection sender, int? exitCode)
		{
			ExitCode = exitCode;
			exitEvent.Set();
		}
	}

	private class DelegateShellCommand<T> : ShellCommandBase<T>
	{
		private Func<IShellCommandContext, List<string>, T> parser;

		public DelegateShellCommand(ShellFileSystem shell, string command, string arguments, string workingDirectory, Func<IShellCommandContext, List<string>, T> parser)
			: base(shell, command, arguments, workingDirectory, CommandFlags.None)
		{
			this.parser = parser;
		}

		protected override T ParseOutput(List<string> lines)
		{
			return parser(this, lines);
		}
	}

	/// <summary>
	/// Turns the exit code into a bool instead of an error, so a nonzero or missing code just means
	/// false.
	/// </summary>
	private class ExitCodeCheckCommand : ShellCommandBase<bool>
	{
		public ExitCodeCheckCommand(ShellFileSystem shell, string command, string arguments, string workingDirectory)
			: base(shell, command, arguments, workingDirectory, CommandFlags.None)
		{
		}

		protected override void CheckExitCode(int? exitCode)
		{
		}

		protected override bool ParseOutput(List<string> lines)
		{
			return ExitCode == 0;
		}
	}

	/// <summary>
	/// Starts with an empty command; AdjustCommandLine2 replaces it with the dialect-specific
	/// listing command before the process starts.
	/// </summary>
	private class ListFilesCommand : ShellCommandBase<RemoteDirectoryReader.StatEntry[]>
	{
		private RemoteDirectoryReader reader;
		private string path;
		private readonly bool recursive;

		public ListFilesCommand(ShellFileSystem shell, string path, bool recursive)
			: base(shell, "", null, null, CommandFlags.None)
		{
			this.path = path;
			this.recursive = recursive;
		}

		protected override void AdjustCommandLine2(ref CommandLineAction command)
		{
			if (!shell.dialect.HasValue)
			{
				try
				{
					// Detection runs probe commands through RunCommand in the current directory,
					// before the main command starts.
					shell.dialect = RemoteDirectoryReader.DetectDialect(new RemoteDirectoryReader.CommandRunner(RunCommand), ".");
				}
				catch
				{
					shell.dialect = RemoteDirectoryReader.ShellDialect.Unknown;
				}
			}
			reader = new RemoteDirectoryReader(shell.dialect.Value, shell.Connection);
			command = new CommandLineAction { Command = reader.BuildListCommand(path, recursive) };
		}

		/// <summary>
		/// Runs one probe command line through the same context, waits for it, and disposes both
		/// the process and the capture before returning.
		/// </summary>
		private IEnumerable<string> RunCommand(string commandLine)
		{
			using (var capture = new TargetController.CommandCapture(true))
			using (shell.context.StartProcess(capture, null, commandLine, null, null, CommandFlags.None))
			{
				capture.Wait();
				if (capture.Count != 0)
					return null;
				return capture.stdout;
			}
		}

		protected override RemoteDirectoryReader.StatEntry[] ParseOutput(List<string> lines)
		{
			if (reader == null)
				throw new Exception("AdjustCommandLine() hasn't been called");
			// Lines for which ParseStatLine gives no name, such as headers or blank lines, are
			// dropped.
			return lines.Select(reader.ParseStatLine).Where(e => e.Name != null).ToArray();
		}
	}

	/// <summary>
	/// Lets parser delegates report unrecognized output without access to the command's private
	/// state.
	/// </summary>
	private interface IShellCommandContext
	{
		ShellCommandException CreateException();
	}
}
