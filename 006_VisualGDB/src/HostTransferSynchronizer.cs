using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Lets one source transfer at a time run against each remote host, so that two builds or
/// deployments do not copy into the same directories at once. A transfer holds its host from
/// Acquire until the returned object is disposed.
/// </summary>
public class HostTransferSynchronizer
{
	readonly Dictionary<string, string> _Busy = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Waits until no other transfer holds hostName (null or empty: the local machine), then
	/// holds it. The wait ends with OperationCanceledException once cancel is set; description
	/// names the transfer in the log while another one waits for it.
	/// </summary>
	public IDisposable Acquire(string hostName, WaitHandle cancel, string description)
	{
		string key = hostName ?? "";
		bool reported = false;
		lock (_Busy)
		{
			while (_Busy.TryGetValue(key, out var holder))
			{
				if (!reported)
				{
					Logger.Default.WriteLine("Waiting for another transfer to " + (key == "" ? "the local machine" : key) + " to complete: " + holder);
					reported = true;
				}
				Monitor.Wait(_Busy, 100);
				if (cancel != null && cancel.WaitOne(0))
					throw new OperationCanceledException();
			}
			_Busy[key] = description ?? "";
		}
		return new Hold(this, key);
	}

	void Release(string key)
	{
		lock (_Busy)
		{
			_Busy.Remove(key);
			Monitor.PulseAll(_Busy);
		}
	}

	sealed class Hold : IDisposable
	{
		HostTransferSynchronizer _Owner;
		readonly string _Key;

		public Hold(HostTransferSynchronizer owner, string key)
		{
			_Owner = owner;
			_Key = key;
		}

		public void Dispose()
		{
			var owner = Interlocked.Exchange(ref _Owner, null);
			owner?.Release(_Key);
		}
	}
}
