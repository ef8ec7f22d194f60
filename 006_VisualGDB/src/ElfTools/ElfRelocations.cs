namespace ElfTools
{
	/// <summary>
	/// Relocation type numbers of the ARM ELF ABI.
	/// </summary>
	public static class ElfRelocations
	{
		public enum ARMRelocationType
		{
			R_ARM_ABS32 = 2,
			R_ARM_ABS32_NOI = 55,
		}
	}
}
