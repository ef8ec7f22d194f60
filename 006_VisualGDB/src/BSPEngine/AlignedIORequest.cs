namespace BSPEngine
{
	/// <summary>
	/// One block of a live memory read or write: WordCount words of WordSize bytes at Address,
	/// taken from or put into Buffer at BufferOffset. The evaluator sets WordsDone, and
	/// ErrorDetails when it stops short.
	/// </summary>
	public class AlignedIORequest
	{
		public ulong Address;
		public LiveMemoryIODirection Direction;
		public int WordSize;
		public int WordCount;
		public byte[] Buffer;
		public int BufferOffset;
		public int WordsDone;
		public string ErrorDetails;
		/// <summary>
		/// Lets the owner of the request find it again when it completes.
		/// </summary>
		public object Tag;
	}
}
