using System;
using System.IO;

/// <summary>
/// A command or shell channel opened over an SSH session. DataReceived carries its standard
/// output; with RedirectStderr set, standard error comes through ErrorDataReceived instead of
/// being mixed in. Closed fires once when the remote side ends the channel.
/// </summary>
public interface ISshChannel : IDisposable
{
	event DataReceivedHandler DataReceived;
	event DataReceivedHandler ErrorDataReceived;
	event EventCallback Closed;
	bool RedirectStderr { get; set; }
	Stream InputStream { get; }
	/// <summary>
	/// Standard output to read and standard input to write as one stream; made on first use, and
	/// from then on the output goes to it as well as to DataReceived.
	/// </summary>
	ChannelDataStream DataStream { get; }
	/// <summary>
	/// Ends the remote command's standard input, so that it sees end of file.
	/// </summary>
	void CloseInput();
	void WaitForExit();
	/// <summary>
	/// While set, output is passed to DataReceived as it arrives; a caller attaches its handlers
	/// first and then sets it.
	/// </summary>
	bool IsListening { get; set; }
	int ExitCode { get; }
}
