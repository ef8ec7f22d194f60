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
		public PropertyList ConfigurableProperties;
		public ulong FLASHBase;
		public ulong FLASHSize;
		public ulong RAMBase;
		public ulong RAMSize;
		public string MainFunctionName;
		public string[] SymbolsRequiredByLinkerScript;
		public string[] AdditionalTestProgramLines;
		public KeilExtension KeilExtension;
		/// <summary>
		/// The device's memories when the BSP lists them; otherwise they follow from the FLASH and RAM
		/// fields.
		/// </summary>
		public AdvancedMemoryMap MemoryMap;
		/// <summary>
		/// Where the device is shown in the device tree, e.g. "ST/STM32F4".
		/// </summary>
		public string HierarchicalPath;
		/// <summary>
		/// Known faults of the device that projects must work around; null when the BSP lists none.
		/// </summary>
		public MCUBugs Bugs;

		/// <summary>
		/// MemoryMap when it lists regions; else FLASH and RAM made from their base and size (a size
		/// of 0 leaves that region out); null when nothing is known.
		/// </summary>
		public AdvancedMemoryMap GetEffectiveMemoryMap()
		{
			if (MemoryMap?.Memories != null && MemoryMap.Memories.Length > 0)
				return MemoryMap;
			var memories = new System.Collections.Generic.List<MCUMemory>();
			if (FLASHSize != 0)
				memories.Add(new MCUMemory { Name = "FLASH", Address = FLASHBase, Size = FLASHSize });
			if (RAMSize != 0)
				memories.Add(new MCUMemory { Name = "SRAM", Address = RAMBase, Size = RAMSize });
			return memories.Count == 0 ? null : new AdvancedMemoryMap { Memories = memories.ToArray() };
		}

		internal MCU MemberwiseCloneMCU() => (MCU)MemberwiseClone();
	}
}
