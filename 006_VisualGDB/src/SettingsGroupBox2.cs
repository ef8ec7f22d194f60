using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Group of settings on a property page: a title strip with the group's Text, drawn on
/// GroupBoxBackColor with a line under it, and the settings controls below.
/// </summary>
public class SettingsGroupBox2 : Panel
{
	Color _GroupBoxBackColor = SystemColors.Control;
	const int TitleGap = 4;

	public SettingsGroupBox2()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		UpdateTitlePadding();
	}

	/// <summary>Background of the title strip.</summary>
	public Color GroupBoxBackColor
	{
		get { return _GroupBoxBackColor; }
		set
		{
			_GroupBoxBackColor = value;
			Invalidate();
		}
	}

	[Browsable(true), EditorBrowsable(EditorBrowsableState.Always), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public override string Text
	{
		get { return base.Text; }
		set
		{
			base.Text = value;
			Invalidate();
		}
	}

	int TitleHeight
	{
		get
		{
			using (Font font = CreateTitleFont())
				return TextRenderer.MeasureText("Wg", font).Height + TitleGap;
		}
	}

	Font CreateTitleFont() => new Font(Font, FontStyle.Bold);

	/// <summary>Keeps the child controls below the title strip.</summary>
	void UpdateTitlePadding()
	{
		int top = TitleHeight + TitleGap;
		if (Padding.Top < top)
			Padding = new Padding(Padding.Left, top, Padding.Right, Padding.Bottom);
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		UpdateTitlePadding();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		int height = TitleHeight;
		Rectangle strip = new Rectangle(0, 0, Width, height);
		using (SolidBrush brush = new SolidBrush(_GroupBoxBackColor))
			e.Graphics.FillRectangle(brush, strip);
		using (Font font = CreateTitleFont())
			TextRenderer.DrawText(e.Graphics, Text, font, new Rectangle(2, 0, Width - 4, height), ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		e.Graphics.DrawLine(SystemPens.ControlDark, 0, height - 1, Width, height - 1);
	}
}
