using System;
using System.Collections.Generic;

/// <summary>
/// Gives the names of RTOS threads by the address of their control block, so that timelines can
/// show who owns a mutex instead of a raw address. Names come from the lookup the owner
/// supplies (one that reads the thread's name from the target, say) and are cached; an address
/// the lookup cannot name is remembered as unknown.
/// </summary>
public class ThreadNameResolver
{
	readonly Func<uint, string> _Lookup;
	readonly Dictionary<uint, string> _Names = new Dictionary<uint, string>();

	public ThreadNameResolver(Func<uint, string> lookup)
	{
		_Lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
	}

	/// <summary>
	/// Returns false (and a null name) when the thread at that address has no known name. A
	/// lookup that throws counts as not knowing the name.
	/// </summary>
	public bool TryGetName(uint threadAddress, out string name)
	{
		lock (_Names)
		{
			if (_Names.TryGetValue(threadAddress, out name))
				return name != null;
		}

		try
		{
			name = _Lookup(threadAddress);
		}
		catch
		{
			name = null;
		}
		if (string.IsNullOrEmpty(name))
			name = null;

		lock (_Names)
			_Names[threadAddress] = name;
		return name != null;
	}
}
