/*
 * Identifies the target of a real-time watch as one of four request kinds: a raw symbol, a plain
 * name, a thread name or a Clang global ID. The XmlInclude attributes let XmlSerializer write and
 * read any of these kinds through the abstract base type.
 */
using System.Windows;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	[System.Xml.Serialization.XmlInclude(typeof(ByRawSymbolName))]
	[System.Xml.Serialization.XmlInclude(typeof(ByName))]
	[System.Xml.Serialization.XmlInclude(typeof(ByClangID))]
	[System.Xml.Serialization.XmlInclude(typeof(ByThreadName))]
	public abstract class RealtimeWatchRequest
	{
		public abstract string UserFriendlyName { get; }

		public class ByRawSymbolName : RealtimeWatchRequest
		{
			public string RawSymbolName;
			public string DemangledName;
			/// <summary>
			/// Both symbol-based kinds show DemangledName, so a request with only its raw symbol or
			/// ID set has a null display name.
			/// </summary>
			public override string UserFriendlyName { get { return DemangledName; } }
		}

		public class ByName : RealtimeWatchRequest
		{
			public string Name;
			public override string UserFriendlyName { get { return Name; } }
		}

		public class ByThreadName : RealtimeWatchRequest
		{
			public string Name;
			public override string UserFriendlyName { get { return Name; } }
		}

		public class ByClangID : RealtimeWatchRequest
		{
			public string ClangGlobalID;
			public string DemangledName;
			public override string UserFriendlyName { get { return DemangledName; } }
		}
	}
}
