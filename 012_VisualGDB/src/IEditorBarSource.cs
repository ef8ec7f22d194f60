/// <summary>
/// Creates the bar shown on top of each document window while the source is registered with the
/// document tracker.
/// </summary>
public interface IEditorBarSource
{
	/// <summary>The bar for the document at the path, or null to show none.</summary>
	ILayoutAwareBar CreateBar(string documentPath);
}
