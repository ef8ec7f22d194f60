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

		public PropertyGroup()
		{
		}

		/// <summary>
		/// A group with the name, ID and collapsed state of <paramref name="template"/> but no
		/// entries yet; callers add the entries they take over.
		/// </summary>
		public PropertyGroup(PropertyGroup template)
		{
			Name = template.Name;
			UniqueID = template.UniqueID;
			CollapsedByDefault = template.CollapsedByDefault;
		}

		public override string ToString() => Name ?? UniqueID;
	}
}
