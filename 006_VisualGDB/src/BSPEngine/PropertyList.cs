using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// The settings a BSP, MCU, framework or toolchain lets a project choose, in groups.
	/// </summary>
	public class PropertyList
	{
		public List<PropertyGroup> PropertyGroups = new List<PropertyGroup>();

		/// <summary>
		/// The default value of every setting, keyed by its variable name (the group's UniqueID
		/// followed by the entry's). Entries without a default are left out.
		/// </summary>
		public Dictionary<string, string> GetDefaultPropertyValues()
		{
			var result = new Dictionary<string, string>();
			foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
			{
				if (group?.Properties == null)
					continue;
				foreach (var entry in group.Properties)
				{
					string value = entry?.GetDefaultValue();
					if (value != null)
						result[group.UniqueID + entry.UniqueID] = value;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the settings of another list to this one. A group whose UniqueID this list already
		/// has takes the other group's entries that it lacks; other groups are added as they are.
		/// </summary>
		public void Import(PropertyList other)
		{
			if (other?.PropertyGroups == null)
				return;
			if (PropertyGroups == null)
				PropertyGroups = new List<PropertyGroup>();

			foreach (var group in other.PropertyGroups)
			{
				if (group == null)
					continue;
				var existing = PropertyGroups.Find(g => g.UniqueID == group.UniqueID);
				if (existing == null)
				{
					PropertyGroups.Add(group);
					continue;
				}
				if (existing.Properties == null)
					existing.Properties = new List<PropertyEntry>();
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
				{
					if (!existing.Properties.Exists(e => e.UniqueID == entry.UniqueID))
						existing.Properties.Add(entry);
				}
			}
		}
	}
}
