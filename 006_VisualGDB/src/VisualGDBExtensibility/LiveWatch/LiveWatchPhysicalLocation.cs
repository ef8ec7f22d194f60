namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Where a watched variable lives: its address in memory and its definition in the source.
	/// </summary>
	public struct LiveWatchPhysicalLocation
	{
		public ulong? Address;
		public string File;
		public int ZeroBasedLine;

		public LiveWatchPhysicalLocation(ulong? address, string file, int zeroBasedLine)
		{
			Address = address;
			File = file;
			ZeroBasedLine = zeroBasedLine;
		}
	}
}
