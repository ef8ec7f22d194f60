namespace BSPEngine
{
	/// <summary>
	/// A section of the target ELF file that is loaded into the device's memory.
	/// </summary>
	public struct ELFSectionInfo
	{
		public string Name;
		public ulong Address;
		public ulong Size;
	}
}
