using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// How the target learns which RTOS objects to report.
	/// </summary>
	[XmlInclude(typeof(TableBasedSelection))]
	public abstract class RTOSObjectSelectionMode
	{
		/// <summary>
		/// The target reports the objects whose addresses are stored in a slot vector;
		/// SlotCountExpression names the variable holding the number of used slots.
		/// </summary>
		public class TableBasedSelection : RTOSObjectSelectionMode
		{
			public string SlotVectorExpression;
			public string SlotCountExpression;
		}
	}
}
