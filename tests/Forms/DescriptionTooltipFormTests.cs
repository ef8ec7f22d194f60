using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
	public class DescriptionTooltipFormTests
	{
		class Tip : DescriptionTooltipForm
		{
			public Rectangle LinkArea => (Rectangle)typeof(DescriptionTooltipForm).GetField("linkArgRect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
			public void ClickAt(Point p) => OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
		}

		static Rectangle Area => Screen.PrimaryScreen.WorkingArea;

		[Fact]
		public void TipShowsTheTextWithALinkThatReportsClicks()
		{
			using (var tip = new Tip())
			{
				int clicks = 0;
				var at = new Point(Area.Left + 10, Area.Top + 10);
				tip.ShowTip(at, at.X, "int counter", "Declared in", "main.c:12", (s, e) => clicks++);
				Assert.True(tip.Visible);
				Assert.Equal(at, tip.Location);
				var link = tip.LinkArea;
				Assert.True(link.Width > 0 && link.Right < tip.Width && link.Bottom < tip.Height);
				tip.ClickAt(new Point(link.X + 1, link.Y + 1));
				tip.ClickAt(new Point(link.X + 1, 1));
				Assert.Equal(1, clicks);
				int heightWithLink = tip.Height;

				tip.HideTip();
				Assert.False(tip.Visible);
				tip.HideTip();

				// Without an argument there is no link line and nothing to click.
				tip.ShowTip(at, at.X, "int counter", "Declared in", "", (s, e) => clicks++);
				Assert.True(tip.Visible);
				Assert.True(tip.Height < heightWithLink);
				tip.ClickAt(new Point(link.X + 1, link.Y + 1));
				Assert.Equal(1, clicks);
			}
		}

		[Fact]
		public void TipStaysOnTheScreen()
		{
			using (var tip = new Tip())
			{
				// Past the right and bottom edges: moved up, and left so that it ends at the anchor.
				int anchor = Area.Right - 20;
				tip.ShowTip(new Point(Area.Right - 5, Area.Bottom - 5), anchor, "unsigned long long total_bytes", null, null, null);
				Assert.Equal(anchor - tip.Width, tip.Left);
				Assert.Equal(Area.Bottom - tip.Height, tip.Top);

				// No room left of the anchor: the tip stays where it was asked for.
				tip.ShowTip(new Point(Area.Right - 5, Area.Top), Area.Left + 5, "unsigned long long total_bytes", null, null, null);
				Assert.Equal(Area.Right - 5, tip.Left);
				int lineHeight = tip.Height;

				// Text wider than the screen is wrapped to the room right of the tip.
				tip.ShowTip(new Point(Area.Left, Area.Top), Area.Left, new string('x', 20) + string.Concat(System.Linq.Enumerable.Repeat(" word", 400)), null, null, null);
				Assert.True(tip.Width <= Area.Width);
				Assert.True(tip.Height > 2 * lineHeight);
			}
		}
	}
}
