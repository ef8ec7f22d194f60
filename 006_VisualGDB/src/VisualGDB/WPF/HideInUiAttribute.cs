using System;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Marks an enum value that lists of choices (EnumValueFetcher) leave out.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class HideInUiAttribute : Attribute
	{
	}
}
