using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// How the target learns which RTOS objects are being watched (stored with the RTOS object
	/// definitions).
	/// </summary>
	[XmlInclude(typeof(TableBasedSelection))]
	public abstract class RTOSObjectSelectionMode
	{
		/// <summary>
		/// Watched objects are listed in a table in the target's memory: their addresses go into
		/// free slots of SlotVectorExpression and the number of used slots into
		/// SlotCountExpression.
		/// </summary>
		public class TableBasedSelection : RTOSObjectSelectionMode
		{
			public string SlotVectorExpression;
			public string SlotCountExpression;
		}
	}
}
