/*
 * Immutable time range given by Start and Size. Limit is their unchecked sum, so it wraps on ulong
 * overflow, and a Size of zero counts as empty.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public struct RealTimeSpan
	{
		public readonly ulong Start;
		public readonly ulong Size;

		public ulong Limit
		{
			get { return Start + Size; }
		}

		public RealTimeSpan(ulong start, ulong size)
		{
			Start = start;
			Size = size;
		}

		public bool IsEmpty
		{
			get { return Size == 0; }
		}
	}
}
