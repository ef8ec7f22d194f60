// Stand-in for the SSH session wrapper (a managed layer over a native SSH library) that the
// project's session classes derive from; that library is not in this tree. This one runs over
// SSH.NET. SSH.NET opens its own socket, so the socket handed to the constructor is only used to
// learn the remote end and is then closed; it has no native session handle (h2 stays zero).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet;
using VisualGDBExtensibility;

public class RemoteFileSystem : IDisposable
{
	public delegate T LIBSSH2Action<T>();

	/// <summary>
	/// What is known of the remote end of a session.
	/// </summary>
	public class HostInfo
	{
		public string HostName;
		public int Port;
		public string ServerVersion;
	}

	/// <summary>
	/// Counts session activity; a pass of the work queues that leaves it unchanged did nothing.
	/// </summary>
	protected class ActivityCounter
	{
		public long a;
	}

	protected IntPtr h2;
	/// <summary>X11 forwarding is allowed while this is set.</summary>
	protected bool o2;
	/// <summary>Work queues served by the owner's worker thread; guarded by locking the list.</summary>
	protected readonly List<IThreadWorkQueue> l3 = new List<IThreadWorkQueue>();
	protected readonly ActivityCounter d2 = new ActivityCounter();
	/// <summary>Set when the queue list changed during a pass, so the pass is started again.</summary>
	protected bool f3;
	/// <summary>Signalled to wake the worker thread early.</summary>
	protected readonly AutoResetEvent o4 = new AutoResetEvent(false);

	readonly object sessionLock = new object();
	readonly string host;
	readonly int port;
	SshClient client;
	string proxyHost, proxyUser, proxyPassword;
	int proxyPort;
	int connectionAttempts;
	string userName;
	volatile bool disposed;
	int activeChannels;

	/// <summary>Channels (commands and shells) opened on the session and not yet disposed.</summary>
	public int ActiveChannels => Volatile.Read(ref activeChannels);

	/// <summary>Counts a channel opened on the session; ChannelReleased undoes it when the channel is disposed.</summary>
	protected internal void ChannelOpened() => Interlocked.Increment(ref activeChannels);

	protected internal void ChannelReleased() => Interlocked.Decrement(ref activeChannels);

	public ExpectedEnvironmentStyle EnvironmentStyle;
	/// <summary>Zero sends no keep-alive messages.</summary>
	public TimeSpan KeepaliveInterval;

	public RemoteFileSystem(Socket socket, string host, int port, bool option)
	{
		this.host = host;
		this.port = port;
		o2 = option;
		socket?.Close();
	}

	/// <summary>
	/// Makes later sign-ins go through an HTTP CONNECT proxy; a null user means no proxy sign-in.
	/// </summary>
	public void UseHttpProxy(string host, int port, string user, string password)
	{
		proxyHost = host;
		proxyPort = port;
		proxyUser = user;
		proxyPassword = password;
	}

	public int ConnectionAttempts => connectionAttempts;

	public HostInfo RemoteInfo => new HostInfo { HostName = host, Port = port, ServerVersion = client?.ConnectionInfo?.ServerVersion };

	/// <summary>
	/// The account the session signed in as, for the command lines built for it.
	/// </summary>
	public RemoteSession Provider => new RemoteSession { UserName = IsAuthenticated ? userName : null };

	/// <summary>
	/// Text put before a file command so that it runs as root: empty unless the session asks for
	/// sudo and is not root already. The command that follows, up to the end of the command line,
	/// is handed to a root shell on its standard input, so a compound command runs whole.
	/// </summary>
	public static string GetSudoPrefix(RemoteSession session)
	{
		if (!session.UseSudo || session.UserName == "root")
			return "";
		return "sudo -n sh -s <<'END_OF_SUDO_COMMAND'\n";
	}

	/// <summary>
	/// Text put before a command so that it runs with the variable set to value (unset when value
	/// is null). Dollar signs are kept, so a value may name other variables, as in $PATH:/opt/bin.
	/// </summary>
	public static string GetModifiedEnvironmentExecCommand(RemoteSession session, string name, string value)
	{
		if (value == null)
			return "unset " + name + " && ";
		return "export " + name + "=\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`") + "\" && ";
	}

	public bool IsAuthenticated => client?.IsConnected == true;

	public bool NeedsKeepalive => KeepaliveInterval > TimeSpan.Zero && IsAuthenticated;

	/// <summary>
	/// Signs in as userName. A key file is tried before the password; acceptHostKey gets the
	/// host key's SHA-256 fingerprint and refuses the connection by returning false. Throws when
	/// no method is given or the server refuses them all.
	/// </summary>
	public void Authenticate(string userName, string password, string keyFile, string passphrase, Func<string, bool> acceptHostKey)
	{
		var methods = new List<AuthenticationMethod>();
		if (!string.IsNullOrEmpty(keyFile))
			methods.Add(new PrivateKeyAuthenticationMethod(userName, passphrase == null ? new PrivateKeyFile(keyFile) : new PrivateKeyFile(keyFile, passphrase)));
		if (password != null)
			methods.Add(new PasswordAuthenticationMethod(userName, password));
		if (methods.Count == 0)
			throw new Exception("No password or key file was given for " + userName + "@" + host);

		lock (sessionLock)
		{
			if (disposed)
				throw new ObjectDisposedException("RemoteFileSystem");
			connectionAttempts++;
			this.userName = userName;
			var info = proxyHost == null ? new ConnectionInfo(host, port, userName, methods.ToArray())
				: new ConnectionInfo(host, port, userName, ProxyTypes.Http, proxyHost, proxyPort, proxyUser, proxyPassword, methods.ToArray());
			var c = new SshClient(info);
			c.ErrorOccurred += (s, e) =>
			{
				if (!disposed && client == c)
					ConnectionLost?.Invoke(this, EventArgs.Empty);
			};
			Interlocked.Exchange(ref client, c)?.Dispose();
			if (acceptHostKey != null)
				c.HostKeyReceived += (s, e) => e.CanTrust = acceptHostKey(e.FingerPrintSHA256);
			c.Connect();
			if (disposed)
			{
				c.Dispose();
				throw new OperationCanceledException();
			}
			d2.a++;
		}
	}

	/// <summary>
	/// Runs a command to completion and returns its exit code, or -1 when the server reports none.
	/// </summary>
	public int RunCommand(string commandText, out string stdout, out string stderr)
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		using (var cmd = c.CreateCommand(commandText))
		{
			stdout = cmd.Execute();
			stderr = cmd.Error;
			Interlocked.Increment(ref d2.a);
			return cmd.ExitStatus ?? -1;
		}
	}

	/// <summary>
	/// Starts a command whose standard input, output and error stay open to the caller.
	/// </summary>
	public SshCommandChannel StartCommand(string commandText)
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		ChannelOpened();
		return new SshCommandChannel(c.CreateCommand(commandText)) { Released = ChannelReleased };
	}

	/// <summary>
	/// Starts a command with the variables of the environment set for it. With Unsorted output
	/// its errors come through DataReceived (as stream 1) as they arrive; otherwise through
	/// ErrorDataReceived.
	/// </summary>
	public ISshChannel StartCommand(string commandText, ZalmeZa.Commands.ExpandedEnvironment environment, SortOrder2 outputOrder)
	{
		var channel = StartCommand(WithEnvironment(commandText, environment));
		channel.RedirectStderr = outputOrder != SortOrder2.Unsorted;
		return channel;
	}

	static string Quote(string text) => "'" + (text ?? "").Replace("'", "'\\''") + "'";

	static string WithEnvironment(string commandText, ZalmeZa.Commands.ExpandedEnvironment environment)
	{
		if (environment?.Records == null || environment.Records.Count == 0)
			return commandText;
		var assignments = new List<string>();
		foreach (var record in environment.Records)
			assignments.Add(Quote(record.VariableName + "=" + record.Value));
		return "env " + string.Join(" ", assignments) + " " + commandText;
	}

	/// <summary>
	/// Runs a command to completion and returns its output lines; input, when given, is written to
	/// its standard input. With nullOnFailure a command that exits with an error gives null.
	/// </summary>
	public List<string> RunCommand(string commandText, bool nullOnFailure, string input)
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		using (var cmd = c.CreateCommand(commandText))
		{
			var running = cmd.BeginExecute();
			if (input != null)
			{
				using (var stdin = cmd.CreateInputStream())
				{
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
					stdin.Write(bytes, 0, bytes.Length);
				}
			}
			string stdout = cmd.EndExecute(running);
			Interlocked.Increment(ref d2.a);
			if (nullOnFailure && (cmd.ExitStatus ?? -1) != 0)
				return null;
			var lines = new List<string>((stdout ?? "").Split('\n'));
			for (int i = 0; i < lines.Count; i++)
				lines[i] = lines[i].TrimEnd('\r');
			if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
				lines.RemoveAt(lines.Count - 1);
			return lines;
		}
	}

	/// <summary>
	/// Opens the remote file for reading; the stream's Length is the file's size.
	/// </summary>
	public SshChannelEvents OpenRead(string remotePath)
	{
		IntPtr channel = ScpReceive(remotePath, out long size);
		return new SshChannelEvents(this, channel, true, size);
	}

	/// <summary>
	/// Opens the remote file for writing (it is created, or emptied when it exists); length is
	/// the size that will be written. A time other than the default becomes the file's
	/// modification time and a mode (as chmod takes it) its permissions, once it is written.
	/// </summary>
	public SshChannelStream CreateFile(string remotePath, long length, DateTime modificationTime, string mode)
	{
		string quoted = Quote(remotePath);
		string commandText = "cat > " + quoted;
		if (modificationTime != default(DateTime))
			commandText += " && touch -d @" + new DateTimeOffset(modificationTime.ToUniversalTime()).ToUnixTimeSeconds() + " " + quoted;
		if (mode != null)
			commandText += " && chmod " + Quote(mode) + " " + quoted;
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		return new SshChannelStream(this, LibSsh2.Add(new LibSsh2.Channel(c.CreateCommand(commandText))), false, length);
	}

	DateTime lastKeepalive;

	/// <summary>
	/// Sends a keep-alive message once KeepaliveInterval has passed since the last one, as the
	/// native library does, so callers may call it often; with no interval set it sends none.
	/// </summary>
	public void SendKeepalive()
	{
		if (KeepaliveInterval <= TimeSpan.Zero || DateTime.UtcNow - lastKeepalive < KeepaliveInterval)
			return;
		lastKeepalive = DateTime.UtcNow;
		client?.SendKeepAlive();
	}

	/// <summary>Raised (on a thread of SSH.NET's) when the signed-in connection fails.</summary>
	public event EventHandler ConnectionLost;

	/// <summary>
	/// Opens an interactive shell on a pseudo-terminal of the given type and size (in characters).
	/// </summary>
	public ShellStream StartShell(string terminalName, int columns, int rows)
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		return c.CreateShellStream(terminalName ?? "xterm", (uint)Math.Max(1, columns), (uint)Math.Max(1, rows), 0, 0, 65536);
	}

	/// <summary>
	/// Opens an interactive shell on a pseudo-terminal of the type (such as xterm) as a channel:
	/// its output comes through DataReceived once it listens, what is written to its input is typed
	/// into the shell. The variables of the environment are set in the shell first.
	/// </summary>
	public ISshChannel StartShellChannel(ZalmeZa.Commands.ExpandedEnvironment environment, string terminalType, SortOrder2 outputOrder)
	{
		var channel = new SshShellChannel(StartShell(terminalType, 80, 24)) { RedirectStderr = outputOrder != SortOrder2.Unsorted };
		if (environment?.Records != null)
			foreach (var record in environment.Records)
			{
				byte[] line = System.Text.Encoding.UTF8.GetBytes("export " + record.VariableName + "=" + Quote(record.Value) + "\n");
				channel.InputStream.Write(line, 0, line.Length);
			}
		return channel;
	}

	/// <summary>
	/// A remote command that has not been started yet (its caller starts it and reads its output).
	/// </summary>
	public SshCommand CreateCommand(string commandText)
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		return c.CreateCommand(commandText);
	}

	/// <summary>
	/// Opens a file on the remote host for reading (over SFTP, on a connection made with the
	/// session's credentials); disposing the stream closes that connection.
	/// </summary>
	public Stream OpenRemoteFileReadStream(string path)
	{
		SftpClient sftp = ConnectSftp();
		try
		{
			return new SftpOwnedStream(sftp.OpenRead(path), sftp, null, default(DateTime));
		}
		catch
		{
			sftp.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Creates (or truncates) a file on the remote host for writing over SFTP. The expected length
	/// is only a hint; a modification time other than the default is set on the file when the
	/// stream is closed.
	/// </summary>
	public Stream CreateRemoteFileWriteStream(string path, long expectedLength, DateTime modificationTime, object options)
	{
		SftpClient sftp = ConnectSftp();
		try
		{
			return new SftpOwnedStream(sftp.Create(path), sftp, path, modificationTime);
		}
		catch
		{
			sftp.Dispose();
			throw;
		}
	}

	SftpClient ConnectSftp()
	{
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		var sftp = new SftpClient(c.ConnectionInfo);
		sftp.Connect();
		return sftp;
	}

	/// <summary>A remote file's stream that closes its SFTP connection (and sets the file's time) when disposed.</summary>
	class SftpOwnedStream : StreamWrapperBase
	{
		readonly SftpClient _Sftp;
		readonly string _Path;
		readonly DateTime _ModificationTime;

		public SftpOwnedStream(Stream stream, SftpClient sftp, string path, DateTime modificationTime)
			: base(stream, true)
		{
			_Sftp = sftp;
			_Path = path;
			_ModificationTime = modificationTime;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				if (_Path != null && _ModificationTime != default(DateTime))
					_Sftp.SetLastWriteTime(_Path, _ModificationTime);
				_Sftp.Dispose();
			}
		}
	}

	/// <summary>
	/// Runs the action while no other thread uses the session. An action that answers -37 (it
	/// would block) returns after a short wait for activity, as the native wrapper waits for its
	/// socket, so callers that retry at once do not spin.
	/// </summary>
	protected T m1<T>(LIBSSH2Action<T> action)
	{
		T result;
		lock (sessionLock)
		{
			if (disposed)
				throw new OperationCanceledException();
			result = action();
		}
		if (result is int code && code == LibSsh2.ErrorEagain)
			o4.WaitOne(10);
		return result;
	}

	/// <summary>
	/// Runs the action while no other thread uses the session.
	/// </summary>
	public T Execute<T>(LIBSSH2Action<T> action) => m1(action);

	/// <summary>
	/// Opens a channel that reads the remote file and gives its size. Throws when the file
	/// cannot be read.
	/// </summary>
	public IntPtr ScpReceive(string remotePath, out long size)
	{
		string quoted = "'" + remotePath.Replace("'", "'\\''") + "'";
		if (RunCommand("test -f " + quoted + " && test -r " + quoted + " && stat -L -c %s " + quoted, out string stdout, out string stderr) != 0
			|| !long.TryParse(stdout.Trim(), out size))
			throw new IOException("Cannot read " + remotePath + (string.IsNullOrWhiteSpace(stderr) ? "" : ": " + stderr.Trim()));
		SshClient c = client ?? throw new InvalidOperationException("The SSH session is not signed in");
		Interlocked.Increment(ref d2.a);
		return LibSsh2.Add(new LibSsh2.Channel(c.CreateCommand("cat " + quoted)));
	}

	/// <summary>
	/// Waits for data of the channel and takes up to count bytes; 0 at its end, a negative
	/// native error code on failure. Only stream 0 (standard output) is kept.
	/// </summary>
	public int ChannelRead(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		LibSsh2.Channel c = LibSsh2.Find(channel);
		if (c == null || streamId != 0)
			return LibSsh2.ErrorBadUse;
		int done = c.Read(buffer, offset, count, true);
		if (done > 0)
			Interlocked.Increment(ref d2.a);
		return done;
	}

	/// <summary>
	/// Like ChannelRead into the whole buffer, but answers -37 at once while no data is there.
	/// </summary>
	public int ChannelReadNonBlocking(IntPtr channel, int streamId, byte[] buffer)
	{
		LibSsh2.Channel c = LibSsh2.Find(channel);
		if (c == null || streamId != 0)
			return LibSsh2.ErrorBadUse;
		return c.Read(buffer, 0, buffer.Length, false);
	}

	public int ChannelWrite(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		LibSsh2.Channel c = LibSsh2.Find(channel);
		if (c == null || streamId != 0)
			return LibSsh2.ErrorBadUse;
		int done = c.Write(buffer, offset, count);
		if (done > 0)
			Interlocked.Increment(ref d2.a);
		return done;
	}

	/// <summary>
	/// Frees the channel and sets the handle to zero.
	/// </summary>
	public void FreeChannel(ref IntPtr channel)
	{
		LibSsh2.Remove(channel)?.Free();
		channel = IntPtr.Zero;
	}

	/// <summary>
	/// Puts the queue among those the worker thread serves and wakes it; the result is what
	/// UnregisterListener takes.
	/// </summary>
	public object RegisterListener(IThreadWorkQueue queue)
	{
		lock (l3)
		{
			l3.Add(queue);
			f3 = true;
		}
		o4.Set();
		return queue;
	}

	public void UnregisterListener(object registration)
	{
		lock (l3)
		{
			l3.Remove((IThreadWorkQueue)registration);
			f3 = true;
		}
	}

	/// <summary>
	/// Does not wait for the session lock, so a sign-in in progress on another thread fails at
	/// once.
	/// </summary>
	public virtual void Dispose()
	{
		disposed = true;
		Interlocked.Exchange(ref client, null)?.Dispose();
		o4.Set();
	}
}
