using System.Collections.ObjectModel;

namespace GalleRio.IntelliSense
{
	/// <summary>
	/// The pieces of one line of text, each with its own highlight, in display order.
	/// </summary>
	public class ColoredTextBlockCollection : ReadOnlyCollection<ColoredTextBlock>
	{
		public ColoredTextBlockCollection(ColoredTextBlock[] blocks)
			: base(blocks)
		{
		}

		/// <summary>
		/// One unhighlighted block holding the whole text.
		/// </summary>
		public ColoredTextBlockCollection(string text)
			: this(new[] { new ColoredTextBlock(text) })
		{
		}

		public static ColoredTextBlockCollection MakeSimple(string text) => new ColoredTextBlockCollection(text);
	}
}
