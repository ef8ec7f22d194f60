using System;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// One setting of a PropertyGroup. The kinds below are the ones definition files may use.
	/// </summary>
	[XmlInclude(typeof(String))]
	[XmlInclude(typeof(Integral))]
	[XmlInclude(typeof(Boolean))]
	[XmlInclude(typeof(Enumerated))]
	public abstract class PropertyEntry
	{
		public string Name;
		public string UniqueID;
		public string Description;

		/// <summary>
		/// The derived kinds, for loading files whose entries are written with xsi:type.
		/// </summary>
		public static readonly Type[] EntryTypes = { typeof(String), typeof(Integral), typeof(Boolean), typeof(Enumerated) };

		public override string ToString() => Name ?? UniqueID;

		/// <summary>
		/// The text the setting's variable gets when the user has not chosen a value; null when
		/// the entry has none.
		/// </summary>
		public abstract string GetDefaultValue();

		/// <summary>
		/// The texts a search in the property list looks at: the name, the ID and the
		/// description (missing ones left out).
		/// </summary>
		public virtual System.Collections.Generic.List<string> GetSearchableFields()
		{
			var fields = new System.Collections.Generic.List<string>();
			foreach (var field in new[] { Name, UniqueID, Description })
				if (field != null)
					fields.Add(field);
			return fields;
		}

		public class String : PropertyEntry
		{
			public string DefaultValue;

			public override string GetDefaultValue() => DefaultValue;
		}

		public class Integral : PropertyEntry
		{
			public int DefaultValue;
			public int MinValue;
			public int MaxValue;
			/// <summary>The step of the editor's up/down buttons; 0 counts as 1.</summary>
			public int Increment;

			public override string GetDefaultValue() => DefaultValue.ToString();
		}

		/// <summary>
		/// A check box; its variable becomes ValueForTrue or ValueForFalse.
		/// </summary>
		public class Boolean : PropertyEntry
		{
			public bool DefaultValue;
			public string ValueForTrue;
			public string ValueForFalse;

			public override string GetDefaultValue() => DefaultValue ? ValueForTrue : ValueForFalse;
		}

		/// <summary>
		/// A choice of listed values; with AllowFreeEntry other text may be typed too.
		/// </summary>
		public class Enumerated : PropertyEntry
		{
			public class Suggestion
			{
				public string InternalValue;
				public string UserFriendlyName;

				public override string ToString() => UserFriendlyName ?? InternalValue;
			}

			public Suggestion[] SuggestionList;
			public int DefaultEntryIndex;
			public bool AllowFreeEntry;
			/// <summary>
			/// The option prefix written in front of the chosen value (e.g. "-mcpu="); null when the
			/// value is written as it is.
			/// </summary>
			public string GNUPrefix;

			/// <summary>
			/// The internal value of the suggestion at DefaultEntryIndex; null when the index is
			/// outside the list.
			/// </summary>
			public override string GetDefaultValue()
			{
				if (SuggestionList == null || DefaultEntryIndex < 0 || DefaultEntryIndex >= SuggestionList.Length)
					return null;
				return SuggestionList[DefaultEntryIndex]?.InternalValue;
			}
		}
	}
}
