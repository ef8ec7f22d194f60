namespace LanlaLix
{
	/// <summary>
	/// How an embedded target is profiled: by sampling or by instrumented functions.
	/// </summary>
	public class EmbeddedProfilingSettings
	{
		public class SamplingSettings
		{
			/// <summary>
			/// False starts the target with sampling paused.
			/// </summary>
			public bool StartImmediately;
			/// <summary>
			/// Samples per second; 0 lets the profiler choose the rate.
			/// </summary>
			public int SamplingRate;
		}

		public class InstrumentationSettings
		{
			/// <summary>
			/// Functions below this cost are folded in the report; 0 keeps the target's own
			/// threshold.
			/// </summary>
			public ulong ReportingThreshold;
		}

		public SamplingSettings Sampling;
		public InstrumentationSettings Instrumentation;
	}
}
