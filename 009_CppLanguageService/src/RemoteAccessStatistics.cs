using System;

/// <summary>
/// How often a code database read remote files and listed remote directories, and how long it
/// took (in 100 ns ticks).
/// </summary>
[Serializable]
public struct RemoteAccessStatistics
{
	/// <summary>The number of file downloads.</summary>
	public ulong DownloadCount;
	/// <summary>The time spent downloading, in ticks.</summary>
	public ulong DownloadTime;
	/// <summary>The time spent listing directories, in ticks.</summary>
	public ulong ListingTime;
	/// <summary>The number of directory listings.</summary>
	public ulong ListingCount;
}
