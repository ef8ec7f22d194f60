using System;
using System.IO;
using System.Text;
using System.Threading;
using Renci.SshNet;

namespace SSH
{
	/// <summary>
	/// A channel of an SSH session as the terminal program uses it: an interactive shell on a
	/// pseudo-terminal, or a remote command. Once started (ExchangeStreamsOnChannel or
	/// ConnectChannel), a thread of its own hands the output to StdoutHandler and
	/// ChannelDataReceived as it arrives, then reports the exit status and ChannelClosed. A
	/// command channel that is not started can instead be read through Stdout.
	/// </summary>
	public class Channel : SshChannelBase, ISshChannel
	{
		/// <summary>Gets output: the channel, the data and its range, and the stream (0 output, 1 errors).</summary>
		public delegate void DataHandler(Channel sender, byte[] data, int offset, int length, int streamIndex);

		readonly SshConnectionWorker _Session;
		readonly ShellStream _Shell;
		readonly SshCommand _Command;
		IAsyncResult _Running;
		Stream _Input;
		int _Started;
		volatile bool _Disposed;
		readonly ColorFilter _Filter = new ColorFilter();

		public DataHandler StdoutHandler;
		/// <summary>Gets the exit status once the channel ends (-1 when the remote side gave none).</summary>
		public Action<int> ExitStatusHandler;
		public event DataReceivedHandler ChannelDataReceived;
		public event EventCallback ChannelClosed;

		internal Channel(SshConnectionWorker session, ShellStream shell)
			: base(session)
		{
			_Session = session;
			_Shell = shell;
			_Session?.ChannelOpened();
		}

		internal Channel(SshConnectionWorker session, SshCommand command, bool start)
			: base(session)
		{
			_Session = session;
			_Command = command;
			_Session?.ChannelOpened();
			if (start)
				_Running = command.BeginExecute();
		}

		/// <summary>Which colors the output may use.</summary>
		public TerminalColorMode ColorMode { get; private set; }

		public void SetColorMode(TerminalColorMode mode) => ColorMode = mode;

		/// <summary>The same as SetColorMode.</summary>
		public void SetStream(TerminalColorMode mode) => SetColorMode(mode);

		/// <summary>The exit status once the channel has ended; null before.</summary>
		public int? ExitStatus { get; private set; }

		/// <summary>What is written here reaches the remote side's standard input (the shell's keyboard).</summary>
		public Stream In
		{
			get
			{
				if (_Shell != null)
					return new CountingStream(_Shell, _Session);
				lock (this)
				{
					if (_Input == null)
					{
						if (_Running == null)
							_Running = _Command.BeginExecute();
						_Input = new CountingStream(_Command.CreateInputStream(), _Session);
					}
					return _Input;
				}
			}
		}

		/// <summary>
		/// The command's output, for reading it directly; the command starts if it has not. Not for
		/// a channel whose output goes to the handlers.
		/// </summary>
		public Stream Stdout
		{
			get
			{
				if (_Shell != null)
					return _Shell;
				lock (this)
				{
					if (_Running == null)
						_Running = _Command.BeginExecute();
				}
				return _Command.OutputStream;
			}
		}

		/// <summary>Starts handing the output to the handlers (once); false does nothing.</summary>
		public void ExchangeStreamsOnChannel(bool start)
		{
			if (!start || Interlocked.Exchange(ref _Started, 1) != 0)
				return;
			lock (this)
			{
				if (_Command != null && _Running == null)
					_Running = _Command.BeginExecute();
			}
			if (_Command != null)
			{
				var stderr = new Thread(() => Pump(_Command.ExtendedOutputStream, 1)) { IsBackground = true, Name = "SSH channel errors" };
				stderr.Start();
				new Thread(() =>
				{
					Pump(_Command.OutputStream, 0);
					stderr.Join();
					int status = -1;
					try
					{
						_Command.EndExecute(_Running);
						status = _Command.ExitStatus ?? -1;
					}
					catch
					{
					}
					Finish(status);
				}) { IsBackground = true, Name = "SSH channel" }.Start();
			}
			else
			{
				new Thread(() =>
				{
					Pump(_Shell, 0);
					Finish(0);
				}) { IsBackground = true, Name = "SSH shell" }.Start();
			}
		}

		/// <summary>The same as ExchangeStreamsOnChannel.</summary>
		public void ConnectChannel(bool start) => ExchangeStreamsOnChannel(start);

		void Pump(Stream stream, int streamIndex)
		{
			var buffer = new byte[65536];
			try
			{
				for (int done; !_Disposed && (done = stream.Read(buffer, 0, buffer.Length)) > 0;)
				{
					_Session?.CountReceived(done);
					byte[] data = buffer;
					int length = done;
					if (streamIndex == 0 && ColorMode == TerminalColorMode.Default)
						data = _Filter.Process(buffer, done, out length);
					StdoutHandler?.Invoke(this, data, 0, length, streamIndex);
					if (streamIndex == 1 && RedirectStderr)
						_ErrorDataReceived?.Invoke(this, data, 0, length, streamIndex);
					else
						ChannelDataReceived?.Invoke(this, data, 0, length, streamIndex);
				}
			}
			catch (ObjectDisposedException)
			{
			}
			catch (IOException)
			{
			}
			catch (Renci.SshNet.Common.SshException)
			{
				// A channel that breaks ends like one whose output has ended.
			}
		}

		void Finish(int status)
		{
			ExitStatus = status;
			_Exited.Set();
			if (_Disposed)
				return;
			ExitStatusHandler?.Invoke(status);
			ChannelClosed?.Invoke(this);
		}

		/// <summary>Tells the remote side the terminal's new size in characters (and pixels, 0 if unknown).</summary>
		public void ResizeTerminal(int columns, int rows, int width, int height)
		{
			if (_Shell == null || columns <= 0 || rows <= 0)
				return;
			try
			{
				_Shell.ChangeWindowSize((uint)columns, (uint)rows, (uint)Math.Max(0, width), (uint)Math.Max(0, height));
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>The same as ResizeTerminal.</summary>
		public void WindowChange(int columns, int rows, int width, int height) => ResizeTerminal(columns, rows, width, height);

		#region ISshChannel

		readonly ManualResetEvent _Exited = new ManualResetEvent(false);
		DataReceivedHandler _ErrorDataReceived;
		ChannelDataStream _DataStream;
		bool _IsListening;

		event DataReceivedHandler ISshChannel.DataReceived
		{
			add => ChannelDataReceived += value;
			remove => ChannelDataReceived -= value;
		}

		/// <summary>The command's errors, when RedirectStderr is set; otherwise they come with the output (stream 1).</summary>
		event DataReceivedHandler ISshChannel.ErrorDataReceived
		{
			add => _ErrorDataReceived += value;
			remove => _ErrorDataReceived -= value;
		}

		event EventCallback ISshChannel.Closed
		{
			add => ChannelClosed += value;
			remove => ChannelClosed -= value;
		}

		public bool RedirectStderr { get; set; }

		Stream ISshChannel.InputStream => In;

		public ChannelDataStream DataStream => _DataStream ?? (_DataStream = new ChannelDataStream(this));

		/// <summary>
		/// Set once the handlers are attached: the output starts going to them
		/// (ExchangeStreamsOnChannel).
		/// </summary>
		public bool IsListening
		{
			get => _IsListening;
			set
			{
				_IsListening = value;
				if (value)
					ExchangeStreamsOnChannel(true);
			}
		}

		/// <summary>
		/// Ends the remote side's input: a command's standard input is closed; a shell gets the
		/// end-of-file key (Ctrl-D).
		/// </summary>
		public void CloseInput()
		{
			if (_Command != null)
				In.Dispose();
			else
				In.Write(new byte[] { 4 }, 0, 1);
		}

		/// <summary>Returns once the channel has ended (or been disposed).</summary>
		public void WaitForExit() => _Exited.WaitOne();

		/// <summary>The exit code once the channel has ended; -1 before or when the remote side gave none.</summary>
		public int ExitCode => ExitStatus ?? -1;

		#endregion

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_Session?.ChannelReleased();
			_Exited.Set();
			try
			{
				_Shell?.Dispose();
				if (_Command != null)
				{
					if (_Running != null && !_Running.IsCompleted)
						_Command.CancelAsync(false, 500);
					_Command.Dispose();
				}
			}
			catch
			{
				// The session may be gone already.
			}
		}

		/// <summary>Counts what is written as sent over the session.</summary>
		class CountingStream : Stream
		{
			readonly Stream _Inner;
			readonly SshConnectionWorker _Session;

			public CountingStream(Stream inner, SshConnectionWorker session)
			{
				_Inner = inner;
				_Session = session;
			}

			public override bool CanRead => false;
			public override bool CanSeek => false;
			public override bool CanWrite => true;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override void Flush() => _Inner.Flush();
			public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();

			public override void Write(byte[] buffer, int offset, int count)
			{
				_Inner.Write(buffer, offset, count);
				_Inner.Flush();
				_Session?.CountSent(count);
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && !(_Inner is ShellStream))
					_Inner.Dispose();
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Turns the escape sequences for 256 and 24-bit colors into the nearest of the 16 ANSI
		/// colors; a sequence split between two blocks of output is completed with the next one.
		/// </summary>
		class ColorFilter
		{
			byte[] _Pending = new byte[0];

			public byte[] Process(byte[] data, int count, out int length)
			{
				byte[] input = data;
				int total = count;
				if (_Pending.Length > 0)
				{
					input = new byte[_Pending.Length + count];
					Array.Copy(_Pending, input, _Pending.Length);
					Array.Copy(data, 0, input, _Pending.Length, count);
					total = input.Length;
					_Pending = new byte[0];
				}

				var output = new MemoryStream(total);
				int i = 0;
				while (i < total)
				{
					if (input[i] == 0x1b)
					{
						if (i + 1 >= total)
							break;
						if (input[i + 1] == '[')
						{
							int end = i + 2;
							while (end < total && input[end] >= 0x20 && input[end] < 0x40)
								end++;
							if (end >= total)
								break;
							if (input[end] == 'm')
							{
								string parameters = Encoding.ASCII.GetString(input, i + 2, end - i - 2);
								var converted = Encoding.ASCII.GetBytes("\x1b[" + ConvertParameters(parameters) + "m");
								output.Write(converted, 0, converted.Length);
							}
							else
								output.Write(input, i, end - i + 1);
							i = end + 1;
							continue;
						}
					}
					output.WriteByte(input[i]);
					i++;
				}

				if (i < total)
				{
					_Pending = new byte[total - i];
					Array.Copy(input, i, _Pending, 0, _Pending.Length);
				}
				length = (int)output.Length;
				return output.GetBuffer();
			}

			static string ConvertParameters(string parameters)
			{
				var parts = parameters.Split(';');
				var result = new StringBuilder();
				for (int i = 0; i < parts.Length; i++)
				{
					string part = parts[i];
					if ((part == "38" || part == "48") && i + 1 < parts.Length)
					{
						bool background = part == "48";
						int color = -1;
						if (parts[i + 1] == "5" && i + 2 < parts.Length && int.TryParse(parts[i + 2], out int index))
						{
							color = NearestOf256(index);
							i += 2;
						}
						else if (parts[i + 1] == "2" && i + 4 < parts.Length && int.TryParse(parts[i + 2], out int r) && int.TryParse(parts[i + 3], out int g) && int.TryParse(parts[i + 4], out int b))
						{
							color = NearestAnsi(r, g, b);
							i += 4;
						}
						if (color < 0)
							continue;
						Append(result, (color < 8 ? (background ? 40 : 30) : (background ? 100 : 90)) + color % 8);
						continue;
					}
					if (result.Length > 0)
						result.Append(';');
					result.Append(part);
				}
				return result.ToString();
			}

			static void Append(StringBuilder result, int code)
			{
				if (result.Length > 0)
					result.Append(';');
				result.Append(code);
			}

			static readonly int[,] Ansi =
			{
				{ 0, 0, 0 }, { 205, 0, 0 }, { 0, 205, 0 }, { 205, 205, 0 }, { 0, 0, 238 }, { 205, 0, 205 }, { 0, 205, 205 }, { 229, 229, 229 },
				{ 127, 127, 127 }, { 255, 0, 0 }, { 0, 255, 0 }, { 255, 255, 0 }, { 92, 92, 255 }, { 255, 0, 255 }, { 0, 255, 255 }, { 255, 255, 255 },
			};

			static int NearestOf256(int index)
			{
				if (index < 16)
					return Math.Max(0, index);
				if (index < 232)
				{
					index -= 16;
					int[] steps = { 0, 95, 135, 175, 215, 255 };
					return NearestAnsi(steps[index / 36], steps[index / 6 % 6], steps[index % 6]);
				}
				int gray = 8 + (Math.Min(index, 255) - 232) * 10;
				return NearestAnsi(gray, gray, gray);
			}

			static int NearestAnsi(int r, int g, int b)
			{
				int best = 0;
				long bestDistance = long.MaxValue;
				for (int i = 0; i < 16; i++)
				{
					long dr = r - Ansi[i, 0], dg = g - Ansi[i, 1], db = b - Ansi[i, 2];
					long distance = dr * dr + dg * dg + db * db;
					if (distance < bestDistance)
					{
						bestDistance = distance;
						best = i;
					}
				}
				return best;
			}
		}
	}
}
