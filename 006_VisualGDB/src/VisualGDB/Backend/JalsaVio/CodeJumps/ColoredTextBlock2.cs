using System.Windows.Media;

namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	/// <summary>
	/// A run of text in a code-jump result with its own colors; code runs are shown in the source
	/// code font, the others in the normal font.
	/// </summary>
	public class ColoredTextBlock2
	{
		public string Text { get; }
		public Color Background { get; }
		public Color Foreground { get; }
		public bool IsCode { get; }

		public ColoredTextBlock2(string text, Color background, Color foreground, bool isCode)
		{
			Text = text;
			Background = background;
			Foreground = foreground;
			IsCode = isCode;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
