/*
 * Lists each section's default address, an anchor symbol and that symbol's offset, from which
 * relocated section addresses are computed.
 */
using System.Collections.Generic;

namespace VisualGDB.LinuxKernel
{
	public class RelocatableKernelInfo
	{
		public List<Section> Sections = new List<Section>();

		public class Section
		{
			public string Name;
			public ulong DefaultAddress;
			public string Symbol;
			public ulong SymbolOffsetInSection;
		}
	}
}
