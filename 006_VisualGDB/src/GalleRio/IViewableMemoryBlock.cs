namespace GalleRio
{
	public interface IViewableMemoryBlock
	{
		string Name { get; }
		long Size { get; }
		/// <summary>
		/// May return fewer than count bytes; mask marks which buffer bytes were read.
		/// </summary>
		int Read(long dataOffset, byte[] buffer, bool[] mask, int offset, int count); //Returns the number of bytes actually read
		int AddressSizeInBytes { get; }
	}
}
