using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A tooltip-like window that shows a hint below a text box without taking the focus from it.
/// </summary>
public class HintPopup : Form
{
	readonly Control _Owner;
	readonly Label _Text;

	public HintPopup(Control owner)
	{
		_Owner = owner;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		BackColor = SystemColors.Info;
		_Text = new Label
		{
			AutoSize = true,
			MaximumSize = new Size(500, 0),
			ForeColor = SystemColors.InfoText,
			BackColor = SystemColors.Info,
			Location = new Point(4, 4),
		};
		Controls.Add(_Text);
	}

	protected override bool ShowWithoutActivation => true;

	/// <summary>
	/// Shows <paramref name="text"/> under <paramref name="anchor"/> (or above it when there is no
	/// room below); an empty text hides the hint.
	/// </summary>
	public void ShowHint(Control anchor, string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			Hide();
			return;
		}

		_Text.Text = text;
		ClientSize = new Size(_Text.PreferredSize.Width + 8, _Text.PreferredSize.Height + 8);

		anchor = anchor ?? _Owner;
		Rectangle bounds = anchor.RectangleToScreen(anchor.ClientRectangle);
		Rectangle screen = Screen.FromControl(anchor).WorkingArea;
		int x = Math.Max(screen.Left, Math.Min(bounds.Left, screen.Right - Width));
		int y = bounds.Bottom;
		if (y + Height > screen.Bottom)
			y = Math.Max(screen.Top, bounds.Top - Height);
		Location = new Point(x, y);

		if (!Visible)
			Show(anchor.FindForm());
	}
}
