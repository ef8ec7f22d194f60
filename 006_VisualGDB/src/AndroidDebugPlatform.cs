using System;
using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// The Android side of a debug launch: the gdbserver started on the device through adb, whose
/// console output (LogReader) is kept so that a failed launch can show it. A failed launch is
/// described by a LaunchErrorInfo that the launch error form displays.
/// </summary>
internal class AndroidDebugPlatform
{
	/// <summary>The gdbserver started on the device; null before it has been started.</summary>
	public IExternalToolInstance LogReader { get; private set; }

	public AndroidDebugPlatform(IExternalToolInstance gdbServer)
	{
		LogReader = gdbServer;
	}

	/// <summary>
	/// What went wrong while launching: the exception that ended the launch and the logs of the
	/// tools involved, each of them null when the launch did not get that far.
	/// </summary>
	public class LaunchErrorInfo
	{
		public Exception exception;
		public List<string> ADBLog;
		public List<string> GDBLog;
		public AndroidDebugPlatform gdbServerSession;

		public LaunchErrorInfo(Exception exception)
		{
			this.exception = exception;
		}
	}
}
