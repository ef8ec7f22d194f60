namespace VisualGDB.Backend.Subsystems.Project
{
	public struct ExtraMemoryDefinition
	{
		public string Name;
		public ulong Address;
		public ulong Size;
		public ExtraMemoryType Type;
		public bool ContainsText;
		public bool ContainsData;
		public bool ContainsBSS;
		public bool GenerateBinFile;
		public bool PreserveUnusedSymbols;
		public bool NoAutoLoad;

		public string MakeSectionName(string baseName)
		{
			// For example, Name "CCM" and baseName ".text" give ".ccm_text".
			return "." + Name?.ToLower() + "_" + baseName?.TrimStart('.');
		}

		public bool ContainsAddress(ulong addr)
		{
			// The range is half-open, so the end address is outside it. The offset is compared
			// with Size, so a range reaching the top of ulong does not wrap around.
			return addr >= Address && addr - Address < Size;
		}

		public BSPEngine.MCUMemory ToMCUMemory()
		{
			return new BSPEngine.MCUMemory() { Address = Address, Size = Size, Name = Name };
		}
	}
}
