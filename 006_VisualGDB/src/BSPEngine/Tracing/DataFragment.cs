namespace BSPEngine.Tracing
{
	/// <summary>
	/// A slice of a buffer received from a tracepoint: Length bytes of Buffer starting at Offset.
	/// </summary>
	public struct DataFragment
	{
		public byte[] Buffer;
		public int Offset;
		public int Length;

		public DataFragment(byte[] buffer, int offset, int length)
		{
			Buffer = buffer;
			Offset = offset;
			Length = length;
		}
	}
}
