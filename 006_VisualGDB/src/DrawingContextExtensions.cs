using System.Windows;
using System.Windows.Media;


/// <summary>
/// Extension overload so callers can pass plain coordinates to a WPF DrawingContext instead of
/// building two Points.
/// </summary>
internal static class DrawingContextExtensions
{
    /// <summary>
    /// Default signature for DrawingContext.DrawLine; draws a line of
    /// specified pen from x1/y1 to x2/y2
    /// </summary>
    public static void DrawLine(this DrawingContext _drawingContext, Pen _pen, double _x1, double _y1, double _x2, double _y2)
    {
        // Resolves to the instance DrawLine(Pen, Point, Point), so this overload never calls
        // itself.
        _drawingContext.DrawLine(_pen, new System.Windows.Point(_x1, _y1), new System.Windows.Point(_x2, _y2));
    }
}
