using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A radio button that shows a small picture (glyph) before its text, as the lists of choices of
/// the code generation forms use.
/// </summary>
public class RadioOption : RadioButton
{
	/// <summary>Shows the picture left of the text.</summary>
	public void SetGlyph(Image glyph)
	{
		Image = glyph;
		ImageAlign = ContentAlignment.MiddleLeft;
		TextAlign = ContentAlignment.MiddleLeft;
		TextImageRelation = TextImageRelation.ImageBeforeText;
	}
}
