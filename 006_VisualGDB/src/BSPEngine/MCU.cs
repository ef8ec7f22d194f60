namespace BSPEngine
{
	/// <summary>
	/// One device a BSP supports, as BSP.xml lists it.
	/// </summary>
	public class MCU
	{
		public string ID;
		public string UserFriendlyName;
		public string FamilyID;
		public ToolFlags CompilationFlags;
		public string[] AdditionalSourceFiles;
		public string[] AdditionalHeaderFiles;
		public SysVarEntry[] AdditionalSystemVars;
		/// <summary>
		/// The register list of the device, relative to the BSP folder.
		/// </summary>
		public string MCUDefinitionFile;
		public ulong FLASHBase;
		public ulong FLASHSize;
		public ulong RAMBase;
		public ulong RAMSize;
		public string MainFunctionName;
		public string[] SymbolsRequiredByLinkerScript;
		public string[] AdditionalTestProgramLines;
		public KeilExtension KeilExtension;

		internal MCU MemberwiseCloneMCU() => (MCU)MemberwiseClone();
	}
}
