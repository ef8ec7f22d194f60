namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// One timeframe of a trace (a run of the traced program between restarts) that annotations
	/// can be shown for.
	/// </summary>
	public class TimeframeItem
	{
		public TimeframeItem(int value, string name)
		{
			Value = value;
			Name = name;
		}

		public int Value { get; }
		public string Name { get; }

		public override string ToString() => Name;
	}
}
