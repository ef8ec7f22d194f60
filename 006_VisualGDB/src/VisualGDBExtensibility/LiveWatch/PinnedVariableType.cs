/*
 * Says whether a pinned variable holds a single value or an array.
 */
namespace VisualGDBExtensibility.LiveWatch
{
	public enum PinnedVariableType
	{
		Scalar,
		Array,
	}
}
