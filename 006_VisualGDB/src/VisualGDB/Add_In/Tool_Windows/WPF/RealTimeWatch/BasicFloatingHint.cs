/*
 * Holds a hint's plain and italic text; HintTemplateSelector maps this type to
 * FloatingHintTemplate.
 */
using System.Windows.Forms;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class BasicFloatingHint
	{
		public BasicFloatingHint(string text, string italicText)
		{
			Text = text;
			ItalicText = italicText;
		}

		public string Text { get; set; }
		public string ItalicText { get; set; }
	}
}
