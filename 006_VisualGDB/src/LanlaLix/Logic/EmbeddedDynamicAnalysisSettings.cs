namespace LanlaLix.Logic
{
	/// <summary>
	/// The dynamic analysis settings of an embedded project: real-time watch, stack bounds
	/// checking, the functions to instrument and the RTOS analysis features.
	/// </summary>
	public class EmbeddedDynamicAnalysisSettings
	{
		public RealTimeWatchSettings RealTimeWatch;
		public StackVerifierSettings StackVerifier;
		public InstrumentedFunctionSettings InstrumentedFunctions;
		public RTOSFeatureSetting[] RTOSFeatures;
	}
}
