using System;
using System.Collections.Generic;
using System.Threading;
using VisualTTY;
using ZalmeZa.Commands;

/// <summary>
/// The package's pool of SSH sessions: the connection factory that the debug ports and the kernel
/// host open remote targets through. On top of the factory it keeps the PTY timing from the
/// settings (f): a remote process is opened no sooner than the minimal delay after the previous
/// one, plus the extra delay, as a workaround for SSH servers that fail quick PTY requests.
/// </summary>
public class SessionNotifier : ConnectionFactory
{
	/// <summary>The PTY request timing (minimal spacing b, extra delay a), in milliseconds.</summary>
	public SshOptions.SshTimingOptions f { get => Options; set => Options = value; }

	readonly object m_RequestLock = new object();
	DateTime m_LastRequest = DateTime.MinValue;

	public SessionNotifier(bool commandLine, bool isInTeamMode, bool autoStartService)
		: base(commandLine, isInTeamMode, autoStartService)
	{
	}

	/// <summary>Closes the pooled sessions that have been idle for longer than the given number of minutes.</summary>
	public void s(int idleTimeMinutes)
	{
		CleanupIdleConnections(idleTimeMinutes);
	}

	/// <summary>The saved SSH connections (profiles), which a port name without a user is matched against.</summary>
	public ConnectionStore GetVisualTTYConnectionProvider()
	{
		return ConnectionStore;
	}

	/// <summary>
	/// Opens a target on the given host (a pooled SSH session, or the local machine when no host
	/// is given) to run processes on, keeping the PTY request timing. Dispose the result to give
	/// the session back to the pool.
	/// </summary>
	public TargetController OpenRemoteProcess(RemoteHostSettings host, RemoteProcessMode mode, ISSHTargetConnectionManagerDelegate connectionHandler)
	{
		WaitForPtySlot();
		return OpenTarget(host, (AccessFlags8)(int)mode, connectionHandler);
	}

	void WaitForPtySlot()
	{
		var timing = f ?? new SshOptions.SshTimingOptions();
		lock (m_RequestLock)
		{
			int wait = 0;
			if (timing.b > 0 && m_LastRequest != DateTime.MinValue)
			{
				double sinceLast = (DateTime.Now - m_LastRequest).TotalMilliseconds;
				if (sinceLast < timing.b)
					wait = (int)(timing.b - sinceLast);
			}
			wait += Math.Max(0, timing.a);
			if (wait > 0)
				Thread.Sleep(wait);
			m_LastRequest = DateTime.Now;
		}
	}
}
