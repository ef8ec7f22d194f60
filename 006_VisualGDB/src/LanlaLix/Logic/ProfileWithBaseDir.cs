namespace LanlaLix.Logic
{
	public class ProfileWithBaseDir
	{
		[System.Xml.Serialization.XmlIgnore]
		public string BaseDirectory;
	}

	public class EmbeddedRTOSProfile : ProfileWithBaseDir
	{
		public string UniqueID; 
		public string Name;
		public string IdleThreadName;
		public int AutoDetectPriority;
		public ELFSymbolReference[] RequiredSymbols;
		public ELFSymbolReference[] NonInstrumentedSymbols; 
		public string ThreadPlugin;
		public ELFHook[] AnalysisHooks;
		public string AnalysisSetupHint;
		public AnalysisFeature[] AnalysisFeatures;
        public DebugInfoBinding[] DebugInfoBindings;

        public AnalysisFeature CallProfilingRequirements;
		public AnalysisFeature StackGuardRequirements;
		public AnalysisFeature CallRecordingRequirements; 
		public int[] SupportedMachineIDs;
	}
	public class LiveWatchPlugin : ProfileWithBaseDir
	{
		public string UniqueID;
		public string PluginModule;
		public string PluginClass;
		public string[] RequiredSymbols;     //if symbol isn't found in the target the plugin won't be used
		public string[] IncompatibleSymbols; //the plugin won't be used if any of these symbols are found in the target
		public int[] SupportedMachineIDs;
	}
}
