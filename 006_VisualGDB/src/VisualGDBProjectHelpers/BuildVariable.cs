/*
 * A named build setting whose per-user value, when set, overrides the saved one.
 */
using System.Xml.Serialization;

namespace VisualGDBProjectHelpers
{
	public class BuildVariable
	{
		public string Label, Description, Value, Name;
		public bool PromoteToEnvironment;

		[XmlIgnore]
		public string PerUserValue;

		[XmlIgnore]
		public bool IsRedefinedForCurrentUser { get { return PerUserValue != null && PerUserValue != Value; } }

		[XmlIgnore]
		public string EffectiveValue { get { return PerUserValue ?? Value; } }

		public BuildVariable Clone()
		{
			// A shallow copy suffices because every field is a string or a bool.
			return (BuildVariable) MemberwiseClone();
		}
	}
}
