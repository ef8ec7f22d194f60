/*
 * Describes an annotation for layout: a type key, a priority within that type, a sort order and an
 * initial height. CreateInstance builds its WPF element.
 */
using System.Windows;

namespace VisualGDB.Backend.Annotations.Public
{
	public interface ICodeAnnotation
	{
		object TypeKey { get; }
		int InTypePriority { get; }
		int SortOrder { get; }
		double InitialHeight { get; }
		FrameworkElement CreateInstance();
	}
}
