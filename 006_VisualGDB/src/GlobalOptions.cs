using System;
using System.Runtime.InteropServices;

/// <summary>
/// The options the code engine applies to an index (SourceIndex.ApplyOptions hands them to the
/// engine by reference): parsing flags, background worker threads and the preamble cache.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct GlobalOptions
{
	public ParseFlags Flags;
	public ThreadingOptions Threading;
	public CacheOptions Cache;

	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct ThreadingOptions
	{
		/// <summary>Background worker threads; 0 does all work on the calling thread.</summary>
		public int WorkerCount;
	}

	/// <summary>
	/// Default flags, one worker per processor and the default cache.
	/// </summary>
	public static GlobalOptions Default => new GlobalOptions
	{
		Flags = ParseFlags.Default,
		Threading = new ThreadingOptions { WorkerCount = Environment.ProcessorCount },
		Cache = CacheOptions.Default,
	};

	static GlobalOptions _Current = Default;

	/// <summary>
	/// The options last applied to an index (the defaults before any); a copy, so changing it
	/// changes nothing until it is applied.
	/// </summary>
	public static GlobalOptions Current
	{
		get { return _Current; }
		internal set { _Current = value; }
	}
}
