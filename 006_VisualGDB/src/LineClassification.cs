/// <summary>
/// How a makefile directive anchors a new line: a classifier marks the first directive the new
/// assignment goes next to, and every other directive stays Unclassified.
/// </summary>
public enum LineClassification
{
	Unclassified = 0,
	/// <summary>The new line goes above this directive.</summary>
	InsertBefore,
	/// <summary>The new line goes below this directive.</summary>
	InsertAfter,
}
