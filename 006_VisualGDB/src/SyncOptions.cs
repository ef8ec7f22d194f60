/// <summary>
/// Channel buffer and timeout settings; Default is 1 MiB and 1000 ms.
/// </summary>
public struct SyncOptions
{
	public int BufferSize;

	public int TimeoutMs;

	public bool IsRecursive;

	public static SyncOptions Default = new SyncOptions
	{
		BufferSize = 1048576,
		TimeoutMs = 1000
	};
}
