/*
 * Groups the annotation records for a file with one alignment mode that applies to the whole set.
 */
namespace VisualGDB.Backend.Annotations.Public
{
	public struct CodeAnnotationSet
	{
		public CodeAnnotationRecord[] Records;
		public AnnotationAlignmentMode AlignmentMode;
	}
}
