/*
 * An immutable piece of text tagged with a highlight brush type, which defaults to None. ToString
 * returns only the text.
 */
namespace GalleRio.IntelliSense
{
	public struct ColoredTextBlock
	{
		public readonly string Text;
		public readonly HighlightBrushType Type;

		public ColoredTextBlock(string text, HighlightBrushType type = HighlightBrushType.None)
		{
			Text = text;
			Type = type;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
