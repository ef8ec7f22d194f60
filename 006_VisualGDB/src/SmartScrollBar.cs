/*
 * Extends TextBrowserControl to scroll automatically while a mouse selection is dragged past the
 * text. With ScaleMode off, dragging above or below the control sets a step that grows with the
 * distance, and a 60 ms timer scrolls by it. With ScaleMode on, a 32 px zone at the top or bottom
 * of the text area shows a speed gauge, and the pointer's x there sets a speed from 0 to 1000. A
 * fast button placed beside the zone locks full speed once dragged over. Each smart tick scrolls
 * and replays the last mouse move so the selection follows.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

public class SmartScrollBar : TextBrowserControl
{
	enum ScrollPart
	{
		None,
		Top,
		Bottom
	}

	const int ZoneHeight = 32;

	const int ButtonGap = 5;

	/// <summary>
	/// The part whose fast button is shown, or None when no button is pending.
	/// </summary>
	private ScrollPart fastButtonPart = ScrollPart.None;

	private ScrollPart activePart = SmartScrollBar.ScrollPart.None;

	private const int MaxSpeed = 1000;

	private const int MinSpeed = 1;

	private int speed;

	private Rectangle zoneRect;

	private Rectangle gaugeRect;

	/// <summary>
	/// Set once the fast button is dragged over; scrolling then runs at full speed and leaving the
	/// zone no longer stops it.
	/// </summary>
	private bool fastButtonUsed;

	private Rectangle fastButtonRect;

	private bool smartScrolling;

	private MouseEventArgs lastMouseArgs;

	private int scrollStep;

	private int tickCounter;

	private IContainer components = null;

	private Timer scrollTimer;

	public bool ScaleMode
	{
		get
		{
			return this.smartScrolling;
		}
		set
		{
			this.smartScrolling = value;
		}
	}

	public SmartScrollBar()
	{
		this.InitializeComponent();
	}

	private void SetActivePart(ScrollPart part, bool resetFastButton)
	{
		if (resetFastButton)
		{
			this.fastButtonPart = ScrollPart.None;
		}

		// Returns without rebuilding or redrawing if the part is unchanged, but only after the
		// optional fast button reset.
		if (part == this.activePart)
		{
			return;
		}

		this.activePart = part;

		if (this.activePart == ScrollPart.Top)
		{
			this.zoneRect = new Rectangle(this.TextArea.Left, this.TextArea.Top, this.TextArea.Width, SmartScrollBar.ZoneHeight);
		}
		else
		{
			this.zoneRect = new Rectangle(this.TextArea.Left, this.TextArea.Bottom - SmartScrollBar.ZoneHeight, this.TextArea.Width, SmartScrollBar.ZoneHeight);
		}

		// The gauge leaves room for a square icon at each end plus 10 px. For example, a 400 px
		// wide text area gives a gauge 316 wide and 22 high, starting 42 px in.
		this.gaugeRect = new Rectangle(this.zoneRect.Left + 10 + this.zoneRect.Height, this.zoneRect.Top + 5, this.zoneRect.Width - 20 - this.zoneRect.Height * 2, this.zoneRect.Height - 10);
		this.scrollTimer.Enabled = (this.activePart != ScrollPart.None);

		if (this.activePart == ScrollPart.None)
		{
			this.fastButtonUsed = false;
		}

		this.Redraw();
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (this.smartScrolling)
		{
			if (this.fastButtonPart != ScrollPart.None && e.Button == MouseButtons.Left && this.fastButtonRect.Contains(e.Location))
			{
				this.SetActivePart(this.fastButtonPart, false);
				this.fastButtonPart = ScrollPart.None;
				this.fastButtonUsed = true;
				this.Redraw();
			}

			if (this.hasSelection && e.Button == MouseButtons.Left)
			{
				this.lastMouseArgs = e;
				ScrollPart part = ScrollPart.None;

				// The bottom zone is tested first, so it wins where a short text area makes the
				// zones overlap.
				if (this.TextArea.Bottom - e.Y < SmartScrollBar.ZoneHeight)
				{
					part = ScrollPart.Bottom;
				}
				else if (e.Y - this.TextArea.Top < SmartScrollBar.ZoneHeight)
				{
					part = ScrollPart.Top;
				}

				// Once the fast button has been used, only entering a zone changes the part, and
				// leaving the zones keeps the scroll running.
				if (!this.fastButtonUsed)
				{
					this.SetActivePart(part, false);
				}
				else if (part != ScrollPart.None)
				{
					this.SetActivePart(part, false);
				}

				if (part != ScrollPart.None && this.fastButtonPart != part && !this.fastButtonUsed)
				{
					int num = SmartScrollBar.ZoneHeight;
					int num2;

					// The button goes 5 px right of the pointer, or left of it near the right
					// edge. It sits just outside the zone: above the bottom zone or below the top
					// zone.
					if (e.X > this.TextArea.Right - (num + 5))
					{
						num2 = e.X - num - 5;
					}
					else
					{
						num2 = e.X + 5;
					}

					if (part == ScrollPart.Bottom)
					{
						this.fastButtonRect = new Rectangle(num2, this.TextArea.Bottom - SmartScrollBar.ZoneHeight - num - 5, num, num);
					}
					else
					{
						this.fastButtonRect = new Rectangle(num2, this.TextArea.Top + SmartScrollBar.ZoneHeight + 5, num, num);
					}

					this.fastButtonPart = part;
					this.SetActivePart(part, false);
					this.Redraw();
				}

				if (part == ScrollPart.Top || part == ScrollPart.Bottom)
				{
					// The pointer's x across the gauge maps to 0..1000. For example, a gauge at 42
					// and 316 wide with x at 200 gives 158 * 1000 / 316 = 500.
					this.speed = (e.X - this.gaugeRect.Left) * SmartScrollBar.MaxSpeed / this.gaugeRect.Width;
					if (this.speed < 0)
					{
						this.speed = 0;
					}

					if (this.speed > SmartScrollBar.MaxSpeed)
					{
						this.speed = SmartScrollBar.MaxSpeed;
					}
				}
				else
				{
					this.speed = 0;
				}
			}
			else
			{
				if (this.activePart != ScrollPart.None)
				{
					this.Cursor = Cursors.IBeam;
				}

				this.SetActivePart(ScrollPart.None, true);
			}
		}
		else if (this.hasSelection && e.Button == MouseButtons.Left)
		{
			if (e.Y < 0)
			{
				// The step grows by one line per 10 px outside the control, and integer division
				// truncates toward zero, so y = -25 gives -1 + -2 = -3.
				this.scrollStep = -1 + e.Y / 10;
				this.scrollTimer.Enabled = true;
			}
			else if (e.Y > this.Height)
			{
				this.scrollStep = 1 + (e.Y - this.Height) / 10;
				this.scrollTimer.Enabled = true;
			}
			else
			{
				this.scrollStep = 0;
				this.scrollTimer.Enabled = false;
			}
		}

		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (this.smartScrolling)
		{
			if (e.Button == MouseButtons.Left)
			{
				this.SetActivePart(ScrollPart.None, true);
				this.speed = 0;
				this.Redraw();
			}  
		} 
		else
		{
			this.scrollTimer.Enabled = false;
			this.scrollStep = 0;
		}

		base.OnMouseUp(e);
	}

	/// <summary>
	/// Builds a rounded rectangle outline from four corner arcs of the given radius, joined by
	/// straight edges and closed.
	/// </summary>
	internal static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
	{
		GraphicsPath graphicsPath = new GraphicsPath();
		graphicsPath.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 180f, 90f);
		graphicsPath.AddLine(bounds.X + radius, bounds.Y, bounds.Right - radius * 2, bounds.Y);
		graphicsPath.AddArc(bounds.X + bounds.Width - radius * 2, bounds.Y, radius * 2, radius * 2, 270f, 90f);
		graphicsPath.AddLine(bounds.Right, bounds.Y + radius * 2, bounds.Right, bounds.Y + bounds.Height - radius * 2);
		graphicsPath.AddArc(bounds.X + bounds.Width - radius * 2, bounds.Y + bounds.Height - radius * 2, radius * 2, radius * 2, 0f, 90f);
		graphicsPath.AddLine(bounds.Right - radius * 2, bounds.Bottom, bounds.X + radius * 2, bounds.Bottom);
		graphicsPath.AddArc(bounds.X, bounds.Bottom - radius * 2, radius * 2, radius * 2, 90f, 90f);
		graphicsPath.AddLine(bounds.X, bounds.Bottom - radius * 2, bounds.X, bounds.Y + radius * 2);
		graphicsPath.CloseFigure();

		return graphicsPath;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		int height = this.zoneRect.Height;
		ImageAttributes imageAttributes = new ImageAttributes();
		imageAttributes.SetColorKey(Color.Magenta, Color.Magenta);

		// A pending fast button is drawn instead of the zone. After it is used it is hidden, and
		// the zone with its gauge is drawn.
		if (this.fastButtonPart != ScrollPart.None)
		{
			bool isDown = this.fastButtonPart == ScrollPart.Bottom;
			var lol01 = isDown ? CodeEditPP.Properties.Resources.fastDown : CodeEditPP.Properties.Resources.fastUp;
			GraphicsPath graphicsPath = SmartScrollBar.CreateRoundedPath(this.fastButtonRect, this.fastButtonRect.Width / 8);
			e.Graphics.FillPath(new SolidBrush(Color.FromArgb(200, SystemColors.ButtonFace)), graphicsPath);
			e.Graphics.DrawPath(Pens.Black, graphicsPath);
			e.Graphics.DrawImage(lol01, this.fastButtonRect, 0, 0, lol01.Width, lol01.Height, GraphicsUnit.Pixel, imageAttributes);
		}
		else
		{
			bool isDown = this.activePart == ScrollPart.Bottom;
			var lol01 = isDown ? CodeEditPP.Properties.Resources.fastDown : CodeEditPP.Properties.Resources.fastUp;
			var lol02 = isDown ? CodeEditPP.Properties.Resources.down : CodeEditPP.Properties.Resources.up;

			if (this.activePart == ScrollPart.None)
			{
				return;
			}

			int num = (this.activePart == ScrollPart.Top) ? this.gaugeRect.Top : this.gaugeRect.Bottom;
			int num2 = (this.activePart != ScrollPart.Top) ? this.gaugeRect.Top : this.gaugeRect.Bottom;
			e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(200, SystemColors.ButtonFace)), this.zoneRect);
			Rectangle rectangle = new Rectangle(this.zoneRect.Left, this.zoneRect.Top, height, height);
			e.Graphics.DrawImage(lol02, rectangle, 0, 0, lol02.Width, lol02.Height, GraphicsUnit.Pixel, imageAttributes);
			rectangle = new Rectangle(this.zoneRect.Right - height, this.zoneRect.Top, height, height);
			e.Graphics.DrawImage(lol01, rectangle, 0, 0, lol01.Width, lol01.Height, GraphicsUnit.Pixel, imageAttributes);

			// num3 is the filled width and num4 its height at the gauge's slope; for example,
			// width 316, height 22 and speed 500 give 158 and 11. For Top, num4 is negated so the
			// triangle grows down from the gauge top.
			int num3 = this.gaugeRect.Width * this.speed / SmartScrollBar.MaxSpeed;
			int num4 = num3 * this.gaugeRect.Height / this.gaugeRect.Width;

			if (this.activePart == ScrollPart.Top)
			{
				num4 = -num4;
			}

			e.Graphics.FillPolygon(new SolidBrush(Color.FromArgb(200, SystemColors.Highlight)), new Point[]
			{
				new Point(this.gaugeRect.Left, num),
				new Point(this.gaugeRect.Left + num3, num),
				new Point(this.gaugeRect.Left + num3, num - num4)
			});

			e.Graphics.DrawLine(Pens.Black, this.gaugeRect.Left, num, this.gaugeRect.Right, num);
			e.Graphics.DrawLine(Pens.Black, this.gaugeRect.Right, num, this.gaugeRect.Right, num2);
			e.Graphics.DrawLine(Pens.Black, this.gaugeRect.Left, num, this.gaugeRect.Right, num2);
		}
	}

	protected virtual void ScrollBy(int lines)
	{
		this.ScrollRow += lines;
	}

	private void OnScrollTimerTick(object sender, EventArgs e)
	{
		if (!this.smartScrolling)
		{
			this.ScrollBy(this.scrollStep);

			return;
		}

		if (this.speed == 0 && !this.fastButtonUsed)
		{
			return;
		}

		int num = (this.activePart == SmartScrollBar.ScrollPart.Bottom) ? 1 : -1;
		double num2;
		if (this.fastButtonUsed)
		{
			// The rate in lines per tick is e^(speed / 120) / 2, so speed 500 gives about 32 and
			// the fast button's 1000 gives about 2080.
			num2 = Math.Exp((double)SmartScrollBar.MaxSpeed / 120.0) / 2.0;
		}
		else
		{
			num2 = Math.Exp((double)this.speed / 120.0) / 2.0;
		}
		// Above one line per tick, the whole part of the rate is scrolled each tick. Below it, one
		// line is scrolled every int(1 / rate) + 1 ticks: speed 50 gives a rate of 0.76, so every
		// second tick. The crossover is at speed 84.
		if (num2 > 1.0)
		{
			this.ScrollRow += (int)num2 * num;
			this.tickCounter = 0;
		}
		else
		{
			int num3 = (int)(1.0 / num2);
			if (++this.tickCounter > num3)
			{
				this.ScrollRow += num;
				this.tickCounter = 0;
			}
		}

		// Replaying the last pointer move through the base handler extends the selection into the
		// newly scrolled text without rerunning the zone logic.
		base.OnMouseMove(this.lastMouseArgs);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}

		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new Container();
		this.scrollTimer = new Timer(this.components);
		this.SuspendLayout();
		this.scrollTimer.Interval = 60;
		this.scrollTimer.Tick += new EventHandler(this.OnScrollTimerTick);
		base.AutoScaleDimensions = new SizeF(10f, 18f);
		base.Name = "ReadonlySmartScrollBrowser";
		this.ResumeLayout(false);
	}
}
