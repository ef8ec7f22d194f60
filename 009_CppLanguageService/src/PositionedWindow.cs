using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A small borderless window of a fixed width placed at a screen point, e.g. the 1-pixel bar that
/// stands in for the editor caret while a pop-up list has the keyboard focus. Showing it never
/// takes the focus from the window that has it.
/// </summary>
public class PositionedWindow : Form
{
	readonly int _Width;

	public PositionedWindow(int width)
	{
		_Width = width;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		BackColor = SystemColors.WindowText;
		MinimumSize = new Size(1, 1);
		Size = new Size(width, 1);
	}

	protected override bool ShowWithoutActivation => true;

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			cp.ExStyle |= 0x80 | 0x08000000; // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
			return cp;
		}
	}

	/// <summary>
	/// Shows the window with its top-left corner at the given screen point and the given height.
	/// </summary>
	public void ShowAt(int x, int y, int height)
	{
		Bounds = new Rectangle(x, y, _Width, height > 0 ? height : 1);
		if (!Visible)
			Show();
	}

	public void HideWindow()
	{
		if (Visible)
			Hide();
	}
}
