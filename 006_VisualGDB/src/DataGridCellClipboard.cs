using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Copies the value of the grid cell under a context menu; the menu must have been opened over a
/// DataGridView.
/// </summary>
public class DataGridCellClipboard
{
    /// <summary>
    /// Copy cell data.
    /// </summary>
    public static void CopyCellValue(ContextMenuStrip owner)
    {
        if (owner == null)
        {
            return;
        }
        // A null cell means the menu was not opened over a data cell, so nothing is copied.
        DataGridViewCell cell = GetCellAtMenuLocation(owner);

        // Images have no useful text form, and a null value would throw on ToString.
        if (cell == null || cell.Value == null || cell.Value is Image)
        {
            return;
        }
        string text = cell.Value.ToString();
        // The clipboard does not accept empty text, so there is nothing to copy.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        Clipboard.SetText(text);
    }

    public static DataGridViewCell GetCellAtMenuLocation(ContextMenuStrip owner)
    {
        // Verify that the sender is a context menu strip in a DataGridView control.
        if (!(owner.SourceControl is DataGridView))
        {
            return null;
        }


        DataGridView grid = owner.SourceControl as DataGridView;
        // Identify which cell was clicked.
        Point location = grid.PointToScreen(Point.Empty);
        // The menu's screen position minus the grid's screen origin gives grid-relative
        // coordinates, e.g. menu at (500,300) and grid at (420,250) give (80,50).
        Point local_pos = new Point(
            owner.Location.X - location.X,
            owner.Location.Y - location.Y);
        DataGridView.HitTestInfo hit = grid.HitTest(
             local_pos.X,
             local_pos.Y);

        // HitTest reports -1 for headers and empty space; the upper bounds guard against a stale
        // hit after rows or columns change.
        if (hit == null ||
            hit.ColumnIndex < 0 ||
            hit.RowIndex < 0 ||
            hit.ColumnIndex >= grid.ColumnCount ||
            hit.RowIndex >= grid.RowCount)
        {
            return null;
        }
        return grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
    }
}
