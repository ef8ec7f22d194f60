using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// One way an RTOS object can be shown in the real-time watch (stored with the RTOS object
	/// definitions).
	/// </summary>
	[XmlInclude(typeof(QueuePresentation))]
	[XmlInclude(typeof(OwnedResourcePresentation))]
	public abstract class RTOSObjectPresentation
	{
		/// <summary>Name of the data source shown for the object.</summary>
		public string Label;

		/// <summary>The number of items in a queue over time; ValueFormat formats each value (e.g. "{0} items").</summary>
		public class QueuePresentation : RTOSObjectPresentation
		{
			public string ValueFormat;
		}

		/// <summary>Which thread holds a mutex or semaphore over time.</summary>
		public class OwnedResourcePresentation : RTOSObjectPresentation
		{
			/// <summary>The RTOS reports take and release events the other way round.</summary>
			public bool SwapTakeAndRelease;
		}
	}
}
