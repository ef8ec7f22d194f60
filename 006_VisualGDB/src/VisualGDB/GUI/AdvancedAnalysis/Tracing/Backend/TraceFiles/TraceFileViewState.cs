using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// The view state saved at the end of a trace file: its title, the viewing preferences, the
	/// user's notes on single events and the data handler's state.
	/// </summary>
	public class TraceFileViewState : TraceDataViewState
	{
		public string Title;
		public TraceViewingPreferences Preferences;

		[XmlIgnore]
		public readonly Dictionary<int, TraceEventDescription> EventDescriptionDictionary = new Dictionary<int, TraceEventDescription>();

		/// <summary>
		/// The event notes as stored in XML, ordered by event index; setting it replaces the
		/// dictionary's contents.
		/// </summary>
		public TraceEventDescription[] EventDescriptions
		{
			get => EventDescriptionDictionary.Values.OrderBy(d => d.EventIndex).ToArray();
			set
			{
				EventDescriptionDictionary.Clear();
				foreach (var description in value ?? new TraceEventDescription[0])
				{
					if (description != null)
						EventDescriptionDictionary[description.EventIndex] = description;
				}
			}
		}
	}
}
