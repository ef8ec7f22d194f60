
/*
 * Carries raw overhead figures: optional check and reporting values, totals, and formatted
 * overhead time.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class RawOverheadReport
	{
		public int? CheckOverhead;
		public int? ReportingOverhead;
		public long TotalOverhead;
		public long TotalAppTime;
		public string TotalOverheadTime;
	}
}
