using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A radio button for a choice between large options: it shows an image (OptionImage) between the
/// check mark and the text.
/// </summary>
public class OptionRadioButton : RadioButton
{
	Image _OptionImage;

	[DefaultValue(null)]
	public Image OptionImage
	{
		get { return _OptionImage; }
		set
		{
			_OptionImage = value;
			Image = value;
			ImageAlign = ContentAlignment.MiddleLeft;
			TextImageRelation = value == null ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText;
			Invalidate();
		}
	}
}
