using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// A value an RTOS profile takes from the debug information of the analyzed image when it is
	/// instrumented.
	/// </summary>
	[XmlInclude(typeof(DebugInfoFieldOffsetBinding))]
	public abstract class DebugInfoBinding
	{
		/// <summary>
		/// The offset of a field inside a structure, e.g. of the stack pointer in a thread
		/// control block; ResolvedOffset is filled from the debug information.
		/// </summary>
		public class DebugInfoFieldOffsetBinding : DebugInfoBinding
		{
			public string StructName;
			public string Field;

			[XmlIgnore]
			public int ResolvedOffset;
		}
	}
}
