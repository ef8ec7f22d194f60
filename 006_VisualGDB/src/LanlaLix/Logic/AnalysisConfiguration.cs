using GalleRio;

namespace LanlaLix.Logic
{
	/// <summary>
	/// Describes one dynamic analysis feature, the hooks it needs and the RTOS objects it analyzes.
	/// </summary>
	public struct AnalysisFeature
	{
		public string ID;
		public string UserFriendlyName;
		public bool EnabledByDefault;
		public string[] RequiredHooks;
		/// <summary>
		/// FeatureFlag and ActiveFeatureFlag are kept as separate bit values, so a feature can be
		/// known without being active.
		/// </summary>
		public uint FeatureFlag;
		public uint ActiveFeatureFlag;
		public RTOSObject[] AnalyzedObjects;
	}

	public enum StackVerifierMode
	{
		/// <summary>Each real-time task has a stackwatch that covers up to the next stack of the next task.</summary>
		Auto,
		/// <summary>Similar to Auto, but stack size is explicitly specified</summary>
		ExplicitSize,
		/// <summary>Not just stack size is explicitly specified, but a stack base as well (e.g. for interrupts, fibers, etc.)</summary>
		ExplicitBaseAndSize,
		/// <summary>Settings are managed by the application (typically because the stacks were allocated dynamically)</summary>
		Programmatic
	}

	/// <summary>
	/// Every value other than Hookable names the reason a function cannot be hooked.
	/// </summary>
	public enum HookabilityStatus { Hookable, UnhookableEntryPoint, UnhookableNoRelocations, UnhookableReservedName, UnhookableNonThumb }

	public struct ELFSymbolReference
	{
		public string SymbolName;
	}

	/// <summary>
	/// Aggregates all dynamic analysis settings; RTOSFeatures holds per-feature switches keyed by
	/// feature ID.
	/// </summary>
	public struct EmbeddedDynamicAnalysisSettings
	{
		public StackVerifierSettings StackVerifier;
		public RealTimeWatchSettings RealTimeWatch;
		public InstrumentedFunctionSettings InstrumentedFunctions;
		public RTOSFeatureSetting[] RTOSFeatures;
	}
}
