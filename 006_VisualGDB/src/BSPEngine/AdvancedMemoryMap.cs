using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// The memory regions of a device, as an MCU definition or a memory list file gives them.
	/// </summary>
	public class AdvancedMemoryMap
	{
		public MCUMemory[] Memories;

		/// <summary>
		/// A new map with the extra regions after these ones; null extra gives a copy.
		/// </summary>
		public AdvancedMemoryMap Concat(IEnumerable<MCUMemory> extra)
		{
			return new AdvancedMemoryMap { Memories = (Memories ?? new MCUMemory[0]).Concat(extra ?? new MCUMemory[0]).ToArray() };
		}
	}
}
