/*
 * Describes source file categories by filter name, item type, extensions and icon. XmlIgnore keeps
 * the icon index and priority out of XML serialization, so they are set only at runtime.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	public class SourceFileCategories
	{
		public class SourceFileCategory
		{
			public string FilterName;
			public string ItemTypeName;
			public string Extensions;
			public string Icon;

			[XmlIgnore] internal int AssignedIconIndex;
			[XmlIgnore] internal int Priority;
			internal static SourceFileCategory MakeFallbackCategory(int assignedIconIndex)
			{
				// Extensions and Icon stay null, and Priority takes int.MaxValue, the largest int
				// value.
				return new SourceFileCategory { FilterName = "Other Files", ItemTypeName = "File", AssignedIconIndex = assignedIconIndex, Priority = int.MaxValue };
			}
		}

		public SourceFileCategory[] Categories;
	}
}
