/*
 * Chooses whether annotations are aligned to function starts, using the explicit values 0 and 1.
 */
namespace VisualGDB.Backend.Annotations.Public
{
	public enum AnnotationAlignmentMode
	{
		None = 0,
		ToFunctionStarts = 1,
	}
}
