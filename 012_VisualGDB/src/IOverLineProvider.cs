using System;

/// <summary>
/// A source of annotations shown above source lines (for example profiling or coverage data).
/// </summary>
public interface IOverLineProvider
{
	/// <summary>Raised when the provider's annotations or their mode changed.</summary>
	event Action OverLineAnnotationsChanged;

	AnnotationMode GetMode(string filePath);

	/// <summary>
	/// The annotation for the first line in [firstLine, lastLine] that has one, or null.
	/// </summary>
	OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine);
}
