using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The description popup shown beside a suggestion list: a borderless window that does not take
/// activation, holding the selected item's description and, below it, an additional text.
/// </summary>
public class DropDownList2 : Form
{
	/// <summary>Descriptions longer than this are cut at a word boundary when shortening is on.</summary>
	public const int MaxShortenedLength = 300;

	readonly Label _Text;

	/// <summary>The main description.</summary>
	public string LongText;

	/// <summary>An additional text shown after the description; null for none.</summary>
	public string extraLongText;

	/// <summary>Whether a long description is cut to <see cref="MaxShortenedLength"/> characters.</summary>
	public bool shortenLongText = true;

	public DropDownList2()
	{
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		BackColor = SystemColors.Info;
		Padding = new Padding(4);
		_Text = new Label
		{
			AutoSize = true,
			MaximumSize = new Size(400, 0),
			ForeColor = SystemColors.InfoText,
			BackColor = SystemColors.Info,
			Location = new Point(4, 4),
		};
		Controls.Add(_Text);
	}

	protected override bool ShowWithoutActivation => true;

	/// <summary>
	/// The text the popup shows: the description (shortened when asked) and the additional text.
	/// </summary>
	public string DisplayedText
	{
		get
		{
			string text = LongText ?? "";
			if (shortenLongText && text.Length > MaxShortenedLength)
			{
				int cut = text.LastIndexOf(' ', MaxShortenedLength);
				if (cut <= 0)
					cut = MaxShortenedLength;
				text = text.Substring(0, cut).TrimEnd() + "...";
			}
			if (!string.IsNullOrEmpty(extraLongText))
				text = text.Length == 0 ? extraLongText : text + Environment.NewLine + Environment.NewLine + extraLongText;
			return text;
		}
	}

	/// <summary>
	/// Shows the popup beside <paramref name="owner"/>, <paramref name="offsetY"/> pixels below its
	/// top: on its right, or on its left when <paramref name="preferRight"/> is false or there is no
	/// room on the right of the screen.
	/// </summary>
	public void Show(Control owner, int offsetY, bool preferRight)
	{
		_Text.Text = DisplayedText;
		ClientSize = new Size(_Text.PreferredSize.Width + 8, _Text.PreferredSize.Height + 8);

		Rectangle ownerBounds = owner.RectangleToScreen(owner.ClientRectangle);
		Rectangle screen = Screen.FromControl(owner).WorkingArea;
		int x = ownerBounds.Right;
		if (!preferRight || x + Width > screen.Right)
			x = Math.Max(screen.Left, ownerBounds.Left - Width);
		int y = Math.Max(screen.Top, Math.Min(ownerBounds.Top + offsetY, screen.Bottom - Height));
		Location = new Point(x, y);

		if (!Visible)
			Show(owner.FindForm());
	}
}
