/*
 * Two color choices for text blocks: the default color or the normal highlight.
 */
namespace GalleRio.IntelliSense
{
	public enum TextBlockColorType
	{
		Default,
		NormalHighlight,
	}
}
