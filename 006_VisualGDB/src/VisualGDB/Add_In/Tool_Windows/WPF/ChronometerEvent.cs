namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// One stop of the debugged program recorded by the chronometer: when it happened and where.
	/// </summary>
	public class ChronometerEvent
	{
		public ulong Timestamp { get; set; }
		/// <summary>
		/// The source file of the stop as the debugger reports it; null when unknown.
		/// </summary>
		public string FilePath { get; set; }
		/// <summary>
		/// One-based line of the stop.
		/// </summary>
		public int Line { get; set; }
	}
}
