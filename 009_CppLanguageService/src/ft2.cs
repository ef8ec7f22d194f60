using System;

/// <summary>
/// How often a code database read remote files and listed remote directories, and how long it
/// took (in 100 ns ticks).
/// </summary>
[Serializable]
public struct ft2
{
	/// <summary>The number of file downloads.</summary>
	public ulong a;
	/// <summary>The time spent downloading, in ticks.</summary>
	public ulong b;
	/// <summary>The time spent listing directories, in ticks.</summary>
	public ulong c;
	/// <summary>The number of directory listings.</summary>
	public ulong d;
}
