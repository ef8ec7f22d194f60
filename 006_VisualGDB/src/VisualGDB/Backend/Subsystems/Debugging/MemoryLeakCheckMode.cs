/*
 * Lists the leak-check levels under lowercase names, so their ToString text is lowercase too.
 */
using ZalmeZa;
using VisualGDB.Backend;

namespace VisualGDB.Backend.Subsystems.Debugging
{	
	public enum MemoryLeakCheckMode
	{
		no,
		summary,
		yes,
		full,
	};
}
