/*
 * Reports which edges of a control a point lies near, setting one flag per edge within the margin;
 * a point near a corner yields two flags.
 */
using System.Management;
using System.Windows.Forms;
using System.Drawing;

public static class EdgeHitTester
{
    #region Methods
    public static Edges HitTestEdges(Control control, System.Drawing.Point point, int margin)
    {
        Edges result = Edges.None;

        if (control == null)
        {
            return result;
        }

        if (point.X < margin)
        {
            result = result | Edges.Left;
        }
        if (point.Y < margin)
        {
            result = result | Edges.Top;
        }
        // Comparison is strict: with Width 100 and margin 5, X 96 counts as Right, X 95 does not.
        if (point.X > control.Width - margin)
        {
            result = result | Edges.Right;
        }
        if (point.Y > control.Height - margin)
        {
            result = result | Edges.Bottom;
        }
        return result;
    }

    #endregion

    /// <summary>
    /// Each value is a distinct bit, so edges combine with bitwise or.
    /// </summary>
    public enum Edges
    {
        None = 0,
        Top = 1,
        Left = 2,
        Right = 4,
        Bottom = 8
    }
}
