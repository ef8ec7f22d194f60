/*
 * Paints the banner itself: setting Title or Image repaints it, and OnPaint scales the picture
 * against the right edge, fits the bold title into the space left of it and underlines the band.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The band at the top of a wizard with the wizard's title and, on the right, its picture.
/// </summary>
public class WizardBanner : UserControl
{
	string _Title = "";
	Image _Image;

	public WizardBanner()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		BackColor = SystemColors.ControlLightLight;
	}

	public string Title
	{
		get => _Title;
		set
		{
			// Null is stored as empty, so Title never returns null.
			_Title = value ?? "";
			Invalidate();
		}
	}

	public Image Image
	{
		get => _Image;
		set
		{
			_Image = value;
			Invalidate();
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		int textRight = ClientSize.Width - 12;
		if (_Image != null)
		{
			int height = ClientSize.Height - 8;
			// Keeps the picture's proportions at the band's height less 8: a 64×32 image in a
			// 60-pixel band becomes 104 wide (64*52/32), and a zero-height image is drawn square.
			int width = _Image.Height > 0 ? _Image.Width * height / _Image.Height : height;
			var bounds = new Rectangle(ClientSize.Width - width - 8, 4, width, height);
			e.Graphics.DrawImage(_Image, bounds);
			textRight = bounds.Left - 12;
		}

		using (var font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold))
			TextRenderer.DrawText(e.Graphics, _Title, font, new Rectangle(16, 0, System.Math.Max(0, textRight - 16), ClientSize.Height), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
		e.Graphics.DrawLine(SystemPens.ControlDark, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
	}
}
