using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// A remote command run for a dialog (such as a folder listing): its output lines, its error
	/// text and its exit code, available once it has ended.
	/// </summary>
	class SSHAsyncJob : ILogSession
	{
		readonly SSH.Channel _Channel;
		readonly ManualResetEvent _Done = new ManualResetEvent(false);
		readonly Utf8Decoder _Output = new Utf8Decoder(), _Errors = new Utf8Decoder();
		readonly StringBuilder _OutputText = new StringBuilder(), _ErrorText = new StringBuilder();
		int _ExitCode;

		public SSHAsyncJob(SSH.Channel channel)
		{
			_Channel = channel;
			channel.ChannelDataReceived += Channel_DataReceived;
			channel.ExitStatusHandler = status => _ExitCode = status;
			channel.ChannelClosed += s => _Done.Set();
			channel.ConnectChannel(true);
		}

		void Channel_DataReceived(object sender, byte[] data, int offset, int count, int streamIndex)
		{
			lock (this)
			{
				if (streamIndex == 0)
					_OutputText.Append(_Output.Decode(data, offset, count));
				else
					_ErrorText.Append(_Errors.Decode(data, offset, count));
			}
		}

		/// <summary>Waits up to the time in milliseconds (-1 for as long as it takes) for the command to end; true when it has.</summary>
		public bool TryWrite(int timeout) => _Done.WaitOne(timeout);

		/// <summary>The exit code once the command has ended.</summary>
		public int Count => _ExitCode;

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
			_Channel.In.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			_Channel.Dispose();
		}
	}
}
