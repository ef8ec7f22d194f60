using System;
using System.Collections.Generic;

/// <summary>
/// The monitors of projects whose sources live on a virtual (remote) file system. The SSH target
/// factory's service thread calls RunVfsMonitorPolling about every 100 ms; each registered monitor
/// then checks its file system for changes.
/// </summary>
internal static class VkVfsProject
{
	static readonly List<Action> _Monitors = new List<Action>();

	/// <summary>Adds a poll action; disposing the returned object removes it again.</summary>
	public static IDisposable RegisterMonitor(Action poll)
	{
		lock (_Monitors)
			_Monitors.Add(poll);
		return new Registration(poll);
	}

	/// <summary>
	/// Runs every registered poll action once. A failing monitor is logged and does not stop the
	/// others.
	/// </summary>
	public static void RunVfsMonitorPolling()
	{
		Action[] monitors;
		lock (_Monitors)
			monitors = _Monitors.ToArray();
		foreach (var poll in monitors)
		{
			try
			{
				poll();
			}
			catch (Exception ex)
			{
				Logger.Default.LogException(ex, "VFS monitor failed");
			}
		}
	}

	sealed class Registration : IDisposable
	{
		Action _Poll;

		public Registration(Action poll)
		{
			_Poll = poll;
		}

		public void Dispose()
		{
			if (_Poll == null)
				return;
			lock (_Monitors)
				_Monitors.Remove(_Poll);
			_Poll = null;
		}
	}
}
