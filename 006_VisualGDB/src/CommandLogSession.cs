using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// A remote command run for a dialog (such as a folder listing): its output lines, its error text
/// and its exit code, available once it has ended. The channel it runs on passes its data to
/// OnData (stream 0 is the output, any other the errors) and its end to OnEnded.
/// </summary>
public abstract class CommandLogSession : ILogSession
{
	readonly ManualResetEvent _Done = new ManualResetEvent(false);
	readonly Utf8Decoder _Output = new Utf8Decoder(), _Errors = new Utf8Decoder();
	readonly StringBuilder _OutputText = new StringBuilder(), _ErrorText = new StringBuilder();

	protected void OnData(object sender, byte[] data, int offset, int count, int streamIndex)
	{
		lock (this)
		{
			if (streamIndex == 0)
				_OutputText.Append(_Output.Decode(data, offset, count));
			else
				_ErrorText.Append(_Errors.Decode(data, offset, count));
		}
	}

	protected void OnEnded() => _Done.Set();

	/// <summary>Waits up to the time in milliseconds (-1 for as long as it takes) for the command to end; true when it has.</summary>
	public bool TryWrite(int timeout) => _Done.WaitOne(timeout);

	/// <summary>The exit code once the command has ended.</summary>
	public abstract int Count { get; }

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

	/// <summary>The command's standard input.</summary>
	protected abstract Stream Input { get; }

	/// <summary>Writes the text to the command's standard input.</summary>
	public void Append(string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text ?? "");
		Input.Write(bytes, 0, bytes.Length);
	}

	public abstract void Dispose();
}
