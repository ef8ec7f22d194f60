/// <summary>
/// Holder of the context that source descriptions are rendered into text with.
/// </summary>
public class DescriptionRendering
{
	/// <summary>
	/// Where a description is rendered to; the descriptions rendered so far need nothing from it.
	/// </summary>
	public class RenderContext
	{
	}
}
