/*
 * Describes one row of a grid under test: its index and value, and scrolling it into view. Each
 * cell, addressed by a cell index, gives its screen rectangle, its foreground color as a uint and
 * a stale flag.
 */
using System.Drawing;


namespace VisualGDB.AutoTests
{
    public interface IRow
    {
        int Index { get; }
        void ScrollIntoView();
        Rectangle GetCellRectangle(int cellIndex);
        string Value { get; }
        uint GetCellForeColor(int cellIndex);
        bool IsCellStale(int cellIndex);
    }
}
