using System.IO;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// A remote command run for a dialog (such as a folder listing) on an SSH channel.
	/// </summary>
	class SSHAsyncJob : CommandLogSession
	{
		readonly SSH.Channel _Channel;
		int _ExitCode;

		public SSHAsyncJob(SSH.Channel channel)
		{
			_Channel = channel;
			channel.ChannelDataReceived += OnData;
			channel.ExitStatusHandler = status => _ExitCode = status;
			channel.ChannelClosed += s => OnEnded();
			channel.ConnectChannel(true);
		}

		public override int Count => _ExitCode;

		protected override Stream Input => _Channel.In;

		public override void Dispose()
		{
			_Channel.Dispose();
		}
	}
}
