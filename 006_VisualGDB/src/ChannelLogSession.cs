using System.IO;

/// <summary>
/// A remote command that a link of the terminal started (the command of a dialog, such as a
/// folder listing): its output lines, its error text and its exit code, available once it has
/// ended. The channel's errors are expected apart from its output (RedirectStderr).
/// </summary>
public class ChannelLogSession : CommandLogSession
{
	readonly ISshChannel _Channel;

	public ChannelLogSession(ISshChannel channel)
	{
		_Channel = channel;
		channel.DataReceived += OnData;
		channel.ErrorDataReceived += (sender, data, offset, count, streamIndex) => OnData(sender, data, offset, count, 1);
		channel.Closed += s => OnEnded();
		// The handlers are attached, so the channel may start passing its output.
		channel.IsListening = true;
	}

	public override int Count => _Channel.ExitCode;

	protected override Stream Input => _Channel.InputStream;

	public override void Dispose()
	{
		_Channel.Dispose();
	}
}
