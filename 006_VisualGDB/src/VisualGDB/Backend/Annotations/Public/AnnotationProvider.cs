namespace VisualGDB.Backend.Annotations.Public
{
	/// <summary>
	/// An element of the code annotation manager that may merge the extendable annotations of one
	/// line into an annotation of its own (e.g. one label summing the values of several).
	/// </summary>
	public interface AnnotationProvider
	{
		/// <summary>
		/// Returns the annotation that stands for the given annotations of the line, or null to
		/// leave the line as it is. The result replaces any annotation of the line with the same
		/// TypeKey.
		/// </summary>
		ICodeAnnotation TryHandleNewCodeAnnotation(string filePath, int line, IExtendableCodeAnnotation[] annotations);
	}
}
