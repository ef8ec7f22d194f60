using System.Drawing;
using System.Windows.Forms;

namespace SmarTTY.GUI.Backend
{
	/// <summary>Tells which edges of a control's window a point is near.</summary>
	public static class NearRectangleEdges
	{
		/// <summary>
		/// The edges of the window holding the control that are within distance pixels of the
		/// point (given in the control's coordinates); with no window, the control's own edges.
		/// </summary>
		public static RectangleEdges CalculateForControl(Control control, Point point, int distance)
		{
			var screenPoint = control.PointToScreen(point);
			var form = control.FindForm();
			Rectangle bounds;
			if (form != null && form.Visible)
				bounds = form.RectangleToScreen(form.ClientRectangle);
			else
			{
				// A control hosted in a WPF window has no form: the top-level window it is in counts.
				var top = control.TopLevelControl ?? control;
				bounds = top.RectangleToScreen(top.ClientRectangle);
				var hostWindow = GetHostWindowBounds(control);
				if (hostWindow.HasValue)
					bounds = hostWindow.Value;
			}
			return Calculate(bounds, screenPoint, distance);
		}

		/// <summary>The edges of the rectangle within distance of the point.</summary>
		public static RectangleEdges Calculate(Rectangle bounds, Point point, int distance)
		{
			var edges = RectangleEdges.None;
			if (point.X - bounds.Left <= distance)
				edges |= RectangleEdges.Left;
			if (bounds.Right - point.X <= distance)
				edges |= RectangleEdges.Right;
			if (point.Y - bounds.Top <= distance)
				edges |= RectangleEdges.Top;
			if (bounds.Bottom - point.Y <= distance)
				edges |= RectangleEdges.Bottom;
			return edges;
		}

		/// <summary>The screen rectangle of the WPF window a Windows Forms control is hosted in, when there is one.</summary>
		static Rectangle? GetHostWindowBounds(Control control)
		{
			var source = System.Windows.Interop.HwndSource.FromHwnd(control.Handle);
			var window = source?.RootVisual != null ? System.Windows.Window.GetWindow(source.RootVisual) : null;
			if (window == null)
			{
				for (var parent = control; parent != null; parent = parent.Parent)
				{
					var hwnd = System.Windows.Interop.HwndSource.FromHwnd(parent.Handle);
					if (hwnd?.RootVisual != null)
					{
						window = System.Windows.Window.GetWindow(hwnd.RootVisual);
						if (window != null)
							break;
					}
				}
			}
			if (window == null || window.WindowState == System.Windows.WindowState.Minimized)
				return null;
			var topLeft = window.PointToScreen(new System.Windows.Point(0, 0));
			var size = window.RenderSize;
			return new Rectangle((int)topLeft.X, (int)topLeft.Y, (int)size.Width, (int)size.Height);
		}
	}
}
