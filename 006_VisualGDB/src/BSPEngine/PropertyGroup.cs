using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// A group of settings. A setting's variable name is the group's UniqueID followed by the
	/// entry's UniqueID.
	/// </summary>
	public class PropertyGroup
	{
		public string Name;
		public string UniqueID;
		public bool CollapsedByDefault;
		public List<PropertyEntry> Properties = new List<PropertyEntry>();

		public override string ToString() => Name ?? UniqueID;
	}
}
