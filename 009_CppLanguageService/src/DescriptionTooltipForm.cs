/*
 * A borderless popup that shows a block of text and, below it, an optional plain action label
 * followed by a bold underlined argument that works as a link. ShowTip stores the strings and
 * click callback, then calls LayoutAndShow, which measures the text, wraps it to the room on the
 * screen around the anchor, and computes the three rectangles that OnPaint, OnMouseMove and
 * OnMouseClick all read. LayoutAndShow then sizes, places and shows the window. HideTip hides it
 * and destroys its handle. The window never takes focus, because activation on show and on mouse
 * clicks is refused and it is created as a tool window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

class DescriptionTooltipForm : Form
{
	public DescriptionTooltipForm()
	{
		InitializeComponent();
		// The argument colour is taken from a fresh LinkLabel, so it matches the default WinForms
		// link colour.
		this.linkColor = new LinkLabel().LinkColor;
	}

	/// <summary>
	/// Makes Show display the popup without taking focus from the window that currently has it.
	/// </summary>
	protected override bool ShowWithoutActivation => true;

	private Font MakeLinkFont() => new Font(this.Font, FontStyle.Bold | FontStyle.Underline);

	string toolTipText;
	string linkAction;
	string linkArg;
	Rectangle toolTipTextRect;
	Rectangle linkActionRect;
	Rectangle linkArgRect;
	/// <summary>
	/// True while the popup is on screen. HideTip and LayoutAndShow check it to decide whether to
	/// hide, or whether to create and show.
	/// </summary>
	bool active = false;

	EventHandler onLinkClicked;
	/// <summary>
	/// Color.Empty means OnPaint uses the midpoint of ForeColor and BackColor for the outline.
	/// </summary>
	public Color borderColor = Color.Empty;
	public Color linkColor;
	private IContainer components;
	public void ShowTip(Point p, int anchorX, string txt, string action, string arg, EventHandler onClick)
	{
		this.toolTipText = txt;
		this.linkAction = action;
		this.linkArg = arg;
		this.onLinkClicked = onClick;
		LayoutAndShow(anchorX, p.X, p.Y, true);
	}

	/// <summary>
	/// If the popup would overflow the right edge of the working area, it is moved so its right
	/// edge sits on anchorX, but only when more than width pixels lie between the working area's
	/// left edge and the anchor. Otherwise x is returned unchanged. Example: with a working area
	/// from 0 to 1920, x=1800, width=300 and anchorX=1700, 2100 exceeds 1920 and 1700 exceeds 300,
	/// so x becomes 1400.
	/// </summary>
	private int FitToScreen(int x, int width, int anchorX, Screen s)
	{
		if (x + width > s.WorkingArea.Right) {//Doesn't fit into the window on the right: try to move left
			if (anchorX > s.WorkingArea.Left && anchorX - s.WorkingArea.Left > width) //if enough room to the left of anchor,
				x = anchorX - width;
		}
		return x;
	}

	public void HideTip()
	{
		if (active) {
			this.Hide();
			// Destroying the handle here means the next LayoutAndShow call must recreate it before
			// it can measure text.
			DestroyHandle();
			active =  false;
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var clr = this.borderColor;
		// Example: black text on white gives (127,127,127), a grey outline.
		if (clr == Color.Empty) clr = Color.FromArgb((ForeColor.R + BackColor.R) / 2, (ForeColor.G + BackColor.G) / 2, (ForeColor.B + BackColor.B) / 2);
		using var fgBr = new SolidBrush(ForeColor);
		using var linkBr = new SolidBrush(linkColor);
		using var linkFont = MakeLinkFont();
		using var pnOutline = new Pen(clr);
		// The outline is drawn one pixel in from each edge, because a one-pixel pen rectangle
		// covers Width+1 by Height+1 pixels.
		e.Graphics.DrawRectangle(pnOutline, 0, 0, this.Width - 1, this.Height - 1);
		if (toolTipText != null)
			e.Graphics.DrawString(toolTipText, this.Font, fgBr, toolTipTextRect, StringFormat.GenericTypographic);
		// Drawing, layout, cursor and click handling all use this same condition, so the link
		// rectangles are only read when they were computed for the current strings.
		if (linkAction != null && !string.IsNullOrEmpty(linkArg)) {
			e.Graphics.DrawString(linkAction, this.Font, fgBr, linkActionRect, StringFormat.GenericTypographic);
			e.Graphics.DrawString(linkArg, linkFont, linkBr, linkArgRect, StringFormat.GenericTypographic);
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (linkAction != null && !string.IsNullOrEmpty(linkArg) && this.linkArgRect.Contains(e.Location))
			this.Cursor = Cursors.Hand;
		else this.Cursor = Cursors.Default;
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		if (linkAction != null && !string.IsNullOrEmpty(linkArg) && this.linkArgRect.Contains(e.Location)) {
			if (onLinkClicked != null) onLinkClicked(this, e);
		}
	}

	/// <summary>
	/// When the popup is clicked, WM_MOUSEACTIVATE is answered with MA_NOACTIVATE so the click does
	/// not activate it. All other messages go to the base handler.
	/// </summary>
	protected override void WndProc(ref Message m) {
		const int WM_MOUSEACTIVATE = 0x21, MA_NOACTIVATE = 3;
		if (m.Msg == WM_MOUSEACTIVATE) m.Result = new IntPtr(MA_NOACTIVATE); else base.WndProc(ref m);
	}

	internal void LayoutAndShow(int requestedAnchorX, int requestedX, int requestedY, bool createIfAbsent)
	{
		// A call with createIfAbsent false only re-lays out a popup that is already shown. It
		// never brings up a hidden one.
		if (!active && !createIfAbsent) return;
		NoOpUtilities.DoNothing();
		// A handle is needed because text is measured through Graphics.FromHwnd.
		if (!IsHandleCreated) CreateHandle();
		// Horizontal padding plus the system border on both sides.
		int frameWidth = this.Padding.Horizontal + 2 * SystemInformation.BorderSize.Width;

		// If no screen is found for the point, both limits stay at Int32.MaxValue. The text is
		// then never wrapped and the position is not adjusted.
		int minX = Int32.MaxValue, maxX = Int32.MaxValue;
		var requested = new Point(requestedX, requestedY);
		Screen p = null;
		try { p = Screen.FromPoint(requested); } catch { }
		if (p != null) {
			// minX is the room left of the anchor and maxX is the room right of the requested X,
			// each minus the frame and floored at 0. The wrap width is the larger of the two.
			minX = Math.Max(0, requestedAnchorX - p.WorkingArea.Left - frameWidth);
			maxX = Math.Max(0, p.WorkingArea.Right - requestedX - frameWidth);
		}
		Size sz;
		using (var gr = Graphics.FromHwnd(this.Handle))
		{
			var sz1 = string.IsNullOrEmpty(toolTipText) ? new SizeF() : gr.MeasureString(toolTipText, Font, new Point(), StringFormat.GenericTypographic);
			var sz1i = Size.Ceiling(sz1);
			// Example: text measuring 900 wide, with 400 px of room on the left and 600 on the
			// right, is remeasured in a box 600 wide and up to 4096 tall, so it wraps into several
			// lines.
			if (sz1i.Width > Math.Max(minX, maxX) && toolTipText != null)
				sz1i = Size.Ceiling(gr.MeasureString(toolTipText, Font, new Size(Math.Max(minX, maxX), 4096), StringFormat.GenericTypographic));
			toolTipTextRect = new Rectangle(Padding.Left, Padding.Top, sz1i.Width, sz1i.Height);
			sz = toolTipTextRect.Size;
			if (linkAction != null && !string.IsNullOrEmpty(linkArg)) {
				var sz2 = string.IsNullOrEmpty(linkAction) ? new SizeF() : gr.MeasureString(linkAction, Font, new Point(), StringFormat.GenericTypographic);
				var sz2i = Size.Ceiling(sz2);
				Size sz3i;
				using (var linkFont = MakeLinkFont())
				{
					var sz3 = string.IsNullOrEmpty(linkArg) ? new SizeF() : gr.MeasureString(linkArg, linkFont, new Point(), StringFormat.GenericTypographic);
					sz3i = Size.Ceiling(sz3);
				}
				// The link line starts one pixel below the text. The argument starts one pixel
				// right of the action label.
				linkActionRect = new Rectangle(Padding.Left, toolTipTextRect.Bottom + 1, sz2i.Width, sz2i.Height);
				linkArgRect = new Rectangle(linkActionRect.Right + 1, toolTipTextRect.Bottom + 1, sz3i.Width, sz3i.Height);

				sz.Width = Math.Max(sz.Width, linkArgRect.Right);
				sz.Height = Math.Max(linkActionRect.Bottom, linkArgRect.Bottom);
			}
		}

		// The frame is added last, so the text rectangles stay in client coordinates.
		sz.Width += frameWidth;
		int frameHeight = this.Padding.Vertical + 2 * SystemInformation.BorderSize.Height;
		sz.Height += frameHeight;
		if (p != null) {
			// A popup that would reach the bottom of the working area is moved up so that its
			// bottom edge sits exactly on it.
			if (requested.Y + sz.Height >= p.WorkingArea.Bottom)
				requested.Y = p.WorkingArea.Bottom - sz.Height;
			requested.X = FitToScreen(requested.X, sz.Width, requestedAnchorX, p);
		}

		// On first show, size and location are set before Show so the window appears directly in
		// its final place.
		if (!active) {
			Size = sz;
			Location = requested;
			Show();
			active = true;
		}
		Size = sz;
		Location = requested;
		Invalidate();
	}

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			cp.ExStyle |= 0x80;  //WS_EX_TOOLWINDOW no taskbar button or entry in window switcher
			return cp;
		}
	}

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code
	private void InitializeComponent()
	{
		this.SuspendLayout();
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.ClientSize = new Size(130, 72);
		this.FormBorderStyle = FormBorderStyle.None;
		this.Name = "SmartHintForm";
		this.Padding = new Padding(3);
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.Manual;
		this.Text = "SmartHintForm";
		this.ResumeLayout(false);
	}
	#endregion
}
