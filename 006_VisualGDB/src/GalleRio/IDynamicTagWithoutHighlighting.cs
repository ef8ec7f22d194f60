namespace GalleRio
{
	/// <summary>
	/// A dynamic smart tag whose span is not highlighted in the editor: adding it does not make it
	/// the tag the caret highlight follows.
	/// </summary>
	public interface IDynamicTagWithoutHighlighting : IUniversalSmartTag
	{
	}
}
