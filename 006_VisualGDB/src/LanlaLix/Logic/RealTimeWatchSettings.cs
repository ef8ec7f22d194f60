namespace LanlaLix.Logic
{
	/// <summary>
	/// Real-time watch settings of the dynamic analysis page: what the instrumented image records.
	/// </summary>
	public class RealTimeWatchSettings
	{
		public bool SupportFunctionInstrumentation;
		public bool SupportRTOSAnalysis;
		public bool MeasureOverhead;
	}
}
