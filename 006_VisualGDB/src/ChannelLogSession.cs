using System.Collections.Generic;
using System.Text;
using System.Threading;

/// <summary>
/// A remote command that a link of the terminal started (the command of a dialog, such as a
/// folder listing): its output lines, its error text and its exit code, available once it has
/// ended. The channel's errors are expected apart from its output (RedirectStderr).
/// </summary>
public class ChannelLogSession : ILogSession
{
	readonly ISshChannel _Channel;
	readonly ManualResetEvent _Done = new ManualResetEvent(false);
	readonly Utf8Decoder _Output = new Utf8Decoder(), _Errors = new Utf8Decoder();
	readonly StringBuilder _OutputText = new StringBuilder(), _ErrorText = new StringBuilder();

	public ChannelLogSession(ISshChannel channel)
	{
		_Channel = channel;
		channel.DataReceived += OnData;
		channel.ErrorDataReceived += OnErrors;
		channel.Closed += s => _Done.Set();
		// The handlers are attached, so the channel may start passing its output.
		channel.IsListening = true;
	}

	void OnData(object sender, byte[] data, int offset, int count, int streamIndex)
	{
		lock (this)
		{
			if (streamIndex == 0)
				_OutputText.Append(_Output.Decode(data, offset, count));
			else
				_ErrorText.Append(_Errors.Decode(data, offset, count));
		}
	}

	void OnErrors(object sender, byte[] data, int offset, int count, int streamIndex)
	{
		lock (this)
			_ErrorText.Append(_Errors.Decode(data, offset, count));
	}

	/// <summary>Waits up to the time in milliseconds (-1 for as long as it takes) for the command to end; true when it has.</summary>
	public bool TryWrite(int timeout) => _Done.WaitOne(timeout);

	/// <summary>The exit code once the command has ended.</summary>
	public int Count => _Channel.ExitCode;

	/// <summary>The output lines so far.</summary>
	public List<string> Entries
	{
		get
		{
			string text;
			lock (this)
				text = _OutputText.ToString();
			var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
			if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
				lines.RemoveAt(lines.Count - 1);
			return lines;
		}
	}

	/// <summary>The error output so far.</summary>
	public string FilePath
	{
		get
		{
			lock (this)
				return _ErrorText.ToString().Trim();
		}
	}

	/// <summary>Writes the text to the command's standard input.</summary>
	public void Append(string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text ?? "");
		_Channel.InputStream.Write(bytes, 0, bytes.Length);
	}

	public void Dispose()
	{
		_Channel.Dispose();
	}
}
