namespace VisualGDB.Backend.Annotations.Public
{
	/// <summary>
	/// A code annotation other annotation providers may look at when they create their own for the
	/// same line (e.g. a tracepoint marker placed next to a code jump label).
	/// </summary>
	public interface IExtendableCodeAnnotation : ICodeAnnotation
	{
	}
}
