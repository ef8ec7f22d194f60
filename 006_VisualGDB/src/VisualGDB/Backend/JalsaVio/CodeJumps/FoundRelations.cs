using System;

namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	/// <summary>
	/// The result of a code-jump search that relates one entity to others: the entities that lead
	/// to it (sources, e.g. callers) and the ones it leads to (targets, e.g. callees).
	/// </summary>
	public class FoundRelations
	{
		public enum IconType
		{
			Generic,
			Function,
			Variable,
			Type,
		}

		/// <summary>
		/// One entity in the result, shown by name with an icon for its kind.
		/// </summary>
		public class Entity
		{
			/// <summary>The entity's unique name as the database knows it.</summary>
			public string ID { get; }
			public string DisplayName { get; }
			public IconType Icon { get; set; }

			public Entity(string id, string displayName)
			{
				ID = id;
				DisplayName = displayName;
			}

			public override string ToString()
			{
				return DisplayName ?? ID;
			}
		}

		public Entity[] Sources { get; }
		public Entity[] Targets { get; }
		/// <summary>The entity the search was made for, shown between sources and targets.</summary>
		public Entity Subject { get; }
		/// <summary>The caption, e.g. "2 callers, 3 callees".</summary>
		public string Label { get; }
		/// <summary>Whether the sources and targets are captioned.</summary>
		public bool ShowsLabels { get; }

		public FoundRelations(Entity[] sources, Entity[] targets, Entity subject, string label, bool showsLabels)
		{
			Sources = sources ?? new Entity[0];
			Targets = targets ?? new Entity[0];
			Subject = subject;
			Label = label;
			ShowsLabels = showsLabels;
		}
	}
}
