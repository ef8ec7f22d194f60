namespace VisualGDB.Backend.Annotations.Public
{
	/// <summary>
	/// A code annotation that annotation extenders are shown, so that they can add an annotation of
	/// their own on the same line.
	/// </summary>
	public interface IExtendableCodeAnnotation : ICodeAnnotation
	{
	}
}
