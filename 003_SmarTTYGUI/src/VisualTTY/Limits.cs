namespace VisualTTY
{
	/// <summary>
	/// The range of a scroll bar: values from Min to Max, of which Page are visible at a time.
	/// </summary>
	public struct Limits
	{
		public int Min;
		public int Max;
		public int Page;

		/// <summary>
		/// The largest meaningful page: the whole range. A longer page would only make the thumb
		/// larger than the track.
		/// </summary>
		public int PageMaximumValue => Max < Min ? 1 : Max - Min + 1;
	}
}
