/*
 * Custom cell drawing for a TextBrowserControl: reports the width a line needs, paints into given
 * bounds using the character size, and handles mouse presses.
 */
using System.Drawing;

public interface ICellRenderer
{
    void Paint(Graphics graphics, Rectangle bounds, SizeF charSize, int line, int column, int width, TextBrowserControl control);

    int GetRequiredWidth(TextBrowserControl control, Graphics graphics, int line);

    bool HandleMouseDown(Point location, TextBrowserControl control, int line, int column, SizeF charSize, int width);
}
