using System;
using System.Collections.Generic;

/// <summary>
/// The debug session as the extension interfaces hand it out (IGDBSession), and its stops told to
/// handlers that want the session itself as the sender.
/// </summary>
public partial class DebugSession : IGDBSession
{
	readonly Dictionary<EventHandler, EventHandler<StopEventArgs>> _StopRelays = new Dictionary<EventHandler, EventHandler<StopEventArgs>>();

	/// <summary>Raised each time the debugged program stops; the sender is this session.</summary>
	public event EventHandler ProgramStopped
	{
		add
		{
			if (value == null)
				return;
			EventHandler<StopEventArgs> relay = (s, e) => value(this, e);
			lock (_StopRelays)
			{
				if (_StopRelays.ContainsKey(value))
					return;
				_StopRelays[value] = relay;
			}
			o_2(relay);
		}
		remove
		{
			if (value == null)
				return;
			EventHandler<StopEventArgs> relay;
			lock (_StopRelays)
			{
				if (!_StopRelays.TryGetValue(value, out relay))
					return;
				_StopRelays.Remove(value);
			}
			t1_2(relay);
		}
	}
}
