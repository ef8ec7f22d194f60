using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// The settings a BSP, MCU, framework or toolchain lets a project choose, in groups.
	/// </summary>
	public class PropertyList
	{
		public List<PropertyGroup> PropertyGroups = new List<PropertyGroup>();

		/// <summary>
		/// The value each setting has when the user chose nothing, by variable name (the group's
		/// UniqueID followed by the entry's). $$NAME$$ references in string defaults are expanded
		/// from variables when they are given. Settings with no default are left out.
		/// </summary>
		public Dictionary<string, string> GetDefaultPropertyValues(Dictionary<string, string> variables = null)
		{
			var result = new Dictionary<string, string>();
			foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
			{
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
				{
					string value = GetDefaultValue(entry);
					if (value == null || entry.UniqueID == null)
						continue;
					if (variables != null)
						value = LoadedBSP.ConfiguredMCU.Expand(value, variables);
					result[(group.UniqueID ?? "") + entry.UniqueID] = value;
				}
			}
			return result;
		}

		static string GetDefaultValue(PropertyEntry entry)
		{
			switch (entry)
			{
				case PropertyEntry.String s:
					return s.DefaultValue;
				case PropertyEntry.Integral i:
					return i.DefaultValue.ToString();
				case PropertyEntry.Boolean b:
					return (b.DefaultValue ? b.ValueForTrue : b.ValueForFalse) ?? "";
				case PropertyEntry.Enumerated e:
					if (e.SuggestionList == null || e.DefaultEntryIndex < 0 || e.DefaultEntryIndex >= e.SuggestionList.Length)
						return null;
					return e.SuggestionList[e.DefaultEntryIndex].InternalValue;
				default:
					return null;
			}
		}

		/// <summary>
		/// Adds the groups of another list after this one's; a group whose UniqueID this list
		/// already has gets the other's entries that it lacks. A null list adds nothing.
		/// </summary>
		public void Import(PropertyList other)
		{
			if (other?.PropertyGroups == null)
				return;
			if (PropertyGroups == null)
				PropertyGroups = new List<PropertyGroup>();
			foreach (var group in other.PropertyGroups)
			{
				var existing = PropertyGroups.FirstOrDefault(g => g.UniqueID == group.UniqueID);
				if (existing == null)
				{
					PropertyGroups.Add(new PropertyGroup { Name = group.Name, UniqueID = group.UniqueID, CollapsedByDefault = group.CollapsedByDefault, Properties = new List<PropertyEntry>(group.Properties ?? new List<PropertyEntry>()) });
					continue;
				}
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
					if (!existing.Properties.Any(p => p.UniqueID == entry.UniqueID))
						existing.Properties.Add(entry);
			}
		}

		/// <summary>
		/// The setting whose variable name (group UniqueID followed by entry UniqueID) is id; null
		/// when the list has none.
		/// </summary>
		public PropertyEntry FindPropertyEntryByUniqueID(string id)
		{
			foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
					if ((group.UniqueID ?? "") + entry.UniqueID == id)
						return entry;
			return null;
		}
	}
}
