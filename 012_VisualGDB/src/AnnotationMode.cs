/// <summary>
/// How an annotation provider's over-line annotations are shown for a file.
/// </summary>
public enum AnnotationMode
{
	/// <summary>Shown as provided.</summary>
	Default,
	/// <summary>Shown as the provider gives them, without further processing.</summary>
	Direct,
	/// <summary>Post-processed before they are shown.</summary>
	Processed,
	/// <summary>Not shown at all.</summary>
	Supressed,
}
