namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers
{
	/// <summary>
	/// The row of one tracepoint; its counters are refreshed while the row is on screen.
	/// </summary>
	public class TracepointWrapper : TracepointNodeBase
	{
		public TracepointWrapper(ITracepointNodeHost host, ITracepointInfo2 tracepoint)
			: base(host, tracepoint.Label)
		{
			Tracepoint = tracepoint;
		}

		public ITracepointInfo2 Tracepoint { get; }

		public int EventCount => Tracepoint.EventCount;
		public long DataCollected => Tracepoint.DataCollected;

		/// <summary>
		/// Re-reads the label and counters of the tracepoint.
		/// </summary>
		public void RaisePeriodicUpdateEvents()
		{
			if (Text != Tracepoint.Label)
				Text = Tracepoint.Label;
			RaisePropertyChanged(nameof(EventCount));
			RaisePropertyChanged(nameof(DataCollected));
		}
	}
}
