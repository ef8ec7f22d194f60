namespace VisualGDB.WPF
{
	/// <summary>
	/// A graph of values taken over time: each snapshot is a value at a time (the X axis). The
	/// points are kept in time order like any point series.
	/// </summary>
	public class ClockGraph : PointSeries
	{
		/// <summary>
		/// Adds the value taken at the given time.
		/// </summary>
		public void AddSnapshot(double time, double value)
		{
			Add(time, value);
		}
	}
}
