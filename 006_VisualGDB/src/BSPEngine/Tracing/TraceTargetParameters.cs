namespace BSPEngine.Tracing
{
	/// <summary>
	/// What the tracing code needs to know of the target: the size of a pointer in bytes and the
	/// longest string it copies when a string has no length of its own.
	/// </summary>
	public class TraceTargetParameters
	{
		public int PointerSize;
		public int MaxStringSize;
	}
}
