namespace BSPEngine
{
	/// <summary>
	/// How a batch of block-aligned memory requests is carried out on the target.
	/// </summary>
	public enum AlignedIOMode
	{
		/// <summary>As the memory evaluator prefers.</summary>
		Default,
	}
}
