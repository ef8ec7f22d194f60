/*
 * Defines an abstract realtime watch request and four nested ways to identify the watched item,
 * each deriving Text from its own field. The XmlInclude attributes let XmlSerializer handle these
 * subclasses through a RealtimeWatchRequest-typed reference.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	[System.Xml.Serialization.XmlInclude(typeof(ByRawSymbolName))]
	[System.Xml.Serialization.XmlInclude(typeof(ByName))]
	[System.Xml.Serialization.XmlInclude(typeof(ByClangID))]
	[System.Xml.Serialization.XmlInclude(typeof(ByThreadName))]
	abstract public class RealtimeWatchRequest : AdvancedWatchRequest
	{
		/// <summary>
		/// Requests start unpaused unless this is set.
		/// </summary>
		public bool IsPaused = false;

		abstract override public string Text { get; }

		/// <summary>
		/// Passes null to the base constructor and gives each subclass's implicit parameterless
		/// constructor a base, which XmlSerializer needs.
		/// </summary>
		protected RealtimeWatchRequest() : base(null) { }
		public class ByRawSymbolName : RealtimeWatchRequest
		{
			public string RawSymbolName;
			public string DemangledName;
			/// <summary>
			/// Shows DemangledName rather than RawSymbolName, so Text is null when only the raw
			/// name is set.
			/// </summary>
			override public string Text { get { return DemangledName; } }

		}
		public class ByName : RealtimeWatchRequest
		{
			public string Name;
			override public string Text { get { return Name; } }

		}
		public class ByThreadName : RealtimeWatchRequest
		{
			public string Name;
			override public string Text { get { return Name; } }

		}
		public class ByClangID : RealtimeWatchRequest
		{
			public string ClangGlobalID;
			public string DemangledName;
			override public string Text { get { return DemangledName; } }

		}
	}
}
