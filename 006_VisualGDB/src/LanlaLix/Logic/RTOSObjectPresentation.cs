using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// One way an RTOS object can be shown. When Expression is set, it is formatted with the
	/// object's address and evaluated; the form applies if the result is Value or one of
	/// OtherValues. A form without an expression always applies.
	/// </summary>
	[XmlInclude(typeof(QueuePresentation))]
	[XmlInclude(typeof(OwnedResourcePresentation))]
	public abstract class RTOSObjectPresentation
	{
		public string Expression;
		public string Value;
		public string[] OtherValues;

		/// <summary>
		/// A queue or semaphore whose fill level is traced; ValueFormat formats the level.
		/// </summary>
		public class QueuePresentation : RTOSObjectPresentation
		{
			public string Label;
			public string ValueFormat;
		}

		/// <summary>
		/// A mutex-like resource whose owning thread is traced.
		/// </summary>
		public class OwnedResourcePresentation : RTOSObjectPresentation
		{
			/// <summary>
			/// Set for RTOSes whose hooks report release where others report take.
			/// </summary>
			public bool SwapTakeAndRelease;
		}
	}
}
