/*
 * Static GDI+ helpers for painting skin images onto controls. One stretches an image to a control
 * width while keeping its end caps. One copies the part of a background image that lies under a
 * control inside a window. One draws a dashed outline, and one draws a tinted image by drawing it
 * twice. Each helper draws straight onto the Graphics it is given and keeps no state.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

internal class PanelPainter
{
	public static void DrawHorizontalThreeSlice(Graphics g, Image image, int width, int margins, Point location, int controlWidth)
	{
		// Example: a 40-px image, width 10, margins 8, controlWidth 100. Source 0–10 is drawn at
		// X. Source 10–32 (22 px) is stretched to 82 px at X+10. Source 32–40 is drawn at X+92, so
		// it ends at X+100.
		Rectangle s1 = new Rectangle(0, 0, width, image.Height);
		Rectangle d1 = new Rectangle(location, s1.Size);
		g.DrawImage(image, d1, s1, GraphicsUnit.Pixel);

		Rectangle s2 = new Rectangle(width, 0, image.Width - width - margins, image.Height);
		Rectangle d2 = new Rectangle(location.X + width, location.Y, controlWidth - width - margins, image.Height);
		g.DrawImage(image, d2, s2, GraphicsUnit.Pixel);

		Rectangle s3 = new Rectangle(image.Width - margins, 0, margins, image.Height);
		Rectangle d3 = new Rectangle(new Point(location.X + s1.Width + d2.Width, location.Y), s3.Size);
		g.DrawImage(image, d3, s3, GraphicsUnit.Pixel);
	}


	static public void DrawClippedWithPadding(Graphics g, Image image, Point srcLocation, Rectangle drawingRect, Rectangle windowRect, System.Windows.Forms.Padding controlMarginsInsideWindow)
	{
		// Control position relative to the window origin. Example: margin Left 5 and windowRect.X
		// −20 give 25.
		Point ControlScreenLocation = new Point(controlMarginsInsideWindow.Left - windowRect.X, controlMarginsInsideWindow.Top - windowRect.Y);
		// With srcLocation.X 10 this gives source column 15, and destination.X below is 0. On each
		// axis, at most one of the two offsets is non-zero.
		Point srcPoint = new Point(Math.Max(ControlScreenLocation.X - srcLocation.X, 0), Math.Max(ControlScreenLocation.Y - srcLocation.Y, 0));
		// Nothing is drawn when the start point falls outside the image.
		if (srcPoint.Y >= image.Height || srcPoint.X >= image.Width)
			return;

		Size sizeToDraw = new Size(Math.Min(drawingRect.Width, image.Width), Math.Min(drawingRect.Height, image.Height));

		Rectangle source = new Rectangle(srcPoint, sizeToDraw);
		Point destination = new Point(Math.Max(srcLocation.X - ControlScreenLocation.X, 0), Math.Max(srcLocation.Y - ControlScreenLocation.Y, 0));
		Rectangle dest = new Rectangle(destination, sizeToDraw);
		g.DrawImage(image, dest, source, GraphicsUnit.Pixel);
	}


	static public void DrawDashedRectangle(Graphics g, Rectangle rect)
	{
		Pen p = new Pen(Color.Black);
		p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
		p.Alignment = System.Drawing.Drawing2D.PenAlignment.Center;
		Rectangle outline = rect;
		// DrawRectangle covers width+1 pixels, so a 20×10 rect is outlined on pixels 0–19 and 0–9
		// rather than 0–20 and 0–10.
		outline.Width--;
		outline.Height--;
		g.DrawRectangle(p, outline);			
	}


	public static void DrawTinted(Graphics dc, Image image, Rectangle location, Color tintColor, float transparency)
	{
		ColorMatrix colorMatrix = new ColorMatrix();
		// Zeroing the RGB scale and adding the tint in the translation row turns every pixel into
		// tintColor. Alpha keeps its default scale of 1. For example, R 255 gives 1.0.
		colorMatrix.Matrix00 = colorMatrix.Matrix11 = colorMatrix.Matrix22 = 0;
		colorMatrix.Matrix40 = ((float)tintColor.R) / 255;
		colorMatrix.Matrix41 = ((float)tintColor.G) / 255;
		colorMatrix.Matrix42 = ((float)tintColor.B) / 255;

		ImageAttributes imageColorAttributes = new ImageAttributes();
		imageColorAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

		ColorMatrix transparencyMatrix = new ColorMatrix();
		transparencyMatrix.Matrix33 = transparency;
		ImageAttributes transparencyAttributes = new ImageAttributes();
		transparencyAttributes.SetColorMatrix(transparencyMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

		dc.DrawImage(image, location, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageColorAttributes);
		// The original image is drawn over the solid tint with its alpha multiplied by
		// transparency. At 0.3, the picture shows at 30% over the tinted silhouette.
		dc.DrawImage(image, location, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, transparencyAttributes);
	}
}
