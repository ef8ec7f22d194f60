namespace VisualGDB.WPF
{
	/// <summary>
	/// A point of a graph as the graph viewer shows it under the cursor: its value, the label of
	/// its time, and the time between two points.
	/// </summary>
	public interface XValueWrapper
	{
		object AsNumber { get; }
		string TimeLabel { get; }
		/// <summary>
		/// Milliseconds from the other point to this one; NaN when the two cannot be compared.
		/// </summary>
		double MillisecondsElapsedFrom(XValueWrapper val);
	}
}
