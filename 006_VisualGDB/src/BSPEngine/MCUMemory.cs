namespace BSPEngine
{
	/// <summary>
	/// A memory region of a device (FLASH, RAM, ...).
	/// </summary>
	public class MCUMemory
	{
		public string Name;
		public ulong Address;
		public ulong Size;

		public override string ToString() => $"{Name} (0x{Address:x8}, {Size} bytes)";
	}
}
