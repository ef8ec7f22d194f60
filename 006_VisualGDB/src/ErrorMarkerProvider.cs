/*
 * Keeps at most one error or warning marker per text line and hands them to TextBrowserControl as
 * extra virtual lines. AddMarker files a marker under its line, and ShiftMarkers re-keys markers
 * after an edit so each dictionary key stays equal to that marker's Line. FindNextFoldLine,
 * GetSkippedLineCount and CollectVirtualLines let the control find marked lines and paint each
 * marker through PaintVirtualLine. GetCurrentLine maps the line a marker was reported on to the
 * line it sits on now.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

public class ErrorMarkerProvider : TextBrowserControl.IVirtualLineSource
{
    /// <summary>
    /// firstLine and lastLine only widen: when markers are added, and when a marker is shifted past
    /// them. Removing markers, or moving them inwards, leaves them unchanged, so they are only bounds
    /// for the search.
    /// </summary>
    private int firstLine;
    private int lastLine;
    public enum ErrorSeverity
    {
        Error,
        Warning
    }
    public class ErrorMarker : TextBrowserControl.IVirtualLinePainter
    {
        private ErrorSeverity severity;

        private string message;
        /// <summary>
        /// Current line, moved by ShiftMarkers and set to -1 just before a marker inside a removed
        /// range is dropped; OriginalLine keeps the constructor's line for GetCurrentLine.
        /// </summary>
        public int Line;
        public int Column;
        public readonly int OriginalLine;
        public ErrorMarker(ErrorSeverity severity, string message, int line, int column)
        {
            this.severity = severity;
            this.message = message;
            this.OriginalLine = this.Line = line;
            this.Column = column;
        }
        public void PaintVirtualLine(Graphics graphics, TextBrowserControl editor, int row, int scrollColumn, int line, Rectangle bounds, SizeF charSize)
        {
            // num is the on-screen column: the tab-expanded display column minus the horizontal
            // scroll, clamped to 0. A Column of -1 keeps num at -1, and the message is then
            // centred.
            int num = -1;
            if (this.Column != -1)
            {
                num = editor.Buffer.GetDisplayColumn(line, this.Column, editor.TabWidth) - scrollColumn;
                if (num < 0)
                {
                    num = 0;
                }
            }
            StringFormat format = new StringFormat(StringFormat.GenericDefault);
            // The font size is 5/8 of the row height in integer arithmetic, so a 16 px row gives a
            // 10 point font.
            Font font = new Font(FontFamily.GenericSerif, bounds.Height * 5 / 8);
            var lol = this.severity == ErrorSeverity.Error ? CodeEditPP.Properties.Resources.error : CodeEditPP.Properties.Resources.warning;
            int height = bounds.Height;
            ImageAttributes imageAttributes = new ImageAttributes();
            SizeF sizeF = graphics.MeasureString(this.message, font);
            int num2 = (int)sizeF.Width + 3;
            // The text width is capped so that two gaps of icon width plus 7 px still fit. For
            // example, bounds 400 wide and 16 high cap it at 400 - 46 = 354.
            if (num2 > bounds.Width - (4 + height + 3) * 2)
            {
                num2 = bounds.Width - (4 + height + 3) * 2;
            }
            int num3 = (bounds.Width - num2) / 2 + 3;
            if (num != -1)
            {
                // With a column, the text starts icon width + 4 px right of the column's pixel
                // position, so the icon lands on the column. For example, column 8 with 8 px
                // characters and a 16 px row gives num3 = 64 + 20 = 84 and puts the icon at Left +
                // 64.
                num3 = (int)(num * charSize.Width) + height + 4;
            }
            Rectangle rectangle = new Rectangle(bounds.Left + num3 - height - 4, bounds.Top, height, height);
            Rectangle rectangle2 = new Rectangle(bounds.Left + num3, bounds.Top, num2 + 1, bounds.Height);
            // The grey box runs from 3 px left of the icon to the end of the text, and it is
            // outlined after the text is drawn.
            Rectangle rect = new Rectangle(rectangle.Left - 3, bounds.Top, rectangle2.Right - rectangle.Left, rectangle2.Height);
            graphics.FillRectangle(Brushes.LightGray, rect);
            imageAttributes.SetColorKey(Color.Magenta, Color.Magenta);
            graphics.DrawImage(lol, rectangle, 0, 0, lol.Width, lol.Height, GraphicsUnit.Pixel, imageAttributes);
            graphics.DrawString(this.message, font, this.severity == ErrorSeverity.Error ? Brushes.Red : Brushes.DarkGoldenrod, rectangle2, format);
            graphics.DrawRectangle(Pens.Black, rect);
        }
    }
    /// <summary>
    /// Keyed by the marker's current line, so adding a second marker on the same line replaces the
    /// first.
    /// </summary>
    private Dictionary<int, ErrorMarker> markers = new Dictionary<int, ErrorMarker>();
    public ErrorMarkerProvider()
    {
        this.firstLine = int.MaxValue;
        this.lastLine = 0;
    }
    public void ClearMarkers()
    {
        this.markers.Clear();
    }
    public void AddMarker(int line, ErrorSeverity severity, string message, int column)
    {
        this.markers[line] = new ErrorMarker(severity, message, line, column);
        if (line < this.firstLine)
        {
            this.firstLine = line;
        }
        if (line > this.lastLine)
        {
            this.lastLine = line;
        }
    }
    public void ShiftMarkers(int line, int removedCount, int insertedCount)
    {
        int num = insertedCount - removedCount;
        Dictionary<int, ErrorMarker> dictionary = new Dictionary<int, ErrorMarker>();
        foreach (KeyValuePair<int, ErrorMarker> item in this.markers)
        {
            ErrorMarker value = item.Value;
            if (value.Line > line)
            {
                if (value.Line > line + removedCount)
                {
                    value.Line += num;
                }
                else
                {
                    value.Line = -1;
                }
                dictionary[item.Key] = value;
            }
        }
        // All moved entries are removed before any is re-added, so with markers at 12 and 14
        // shifted by 2, the first cannot overwrite the second's old entry.
        foreach (int key in dictionary.Keys)
        {
            this.markers.Remove(key);
        }
        foreach (ErrorMarker value2 in dictionary.Values)
        {
            if (value2.Line != -1)
            {
                this.markers[value2.Line] = value2;
                if (value2.Line < this.firstLine)
                {
                    this.firstLine = value2.Line;
                }
                if (value2.Line > this.lastLine)
                {
                    this.lastLine = value2.Line;
                }
            }
        }
    }
    /// <summary>
    /// Linear search by OriginalLine. If no marker was reported on that line, or the marker was
    /// dropped by ShiftMarkers, the input line comes back unchanged.
    /// </summary>
    public int GetCurrentLine(int originalLine)
    {
        foreach (ErrorMarker value in this.markers.Values)
        {
            if (value.OriginalLine == originalLine)
            {
                return value.Line;
            }
        }
        return originalLine;
    }
    public int GetInsertedLineCount()
    {
        return this.markers.Count;
    }
    public int GetHiddenLineCount()
    {
        return 0;
    }
    /// <summary>
    /// Returns -1 past the last marker. Because firstLine is not raised when markers are removed or
    /// moved down, it may return a line that no longer holds a marker.
    /// </summary>
    public int FindNextFoldLine(int lne)
    {
        if (lne <= this.firstLine)
        {
            return this.firstLine;
        }
        if (lne > this.lastLine)
        {
            return -1;
        }
        // Inside the bounds, a scan finds the smallest marker key at or after lne. If none
        // remains, the result is int.MaxValue, not -1.
        int result = int.MaxValue;
        foreach (int key in this.markers.Keys)
        {
            if (key >= lne && key <= result)
            {
                result = key;
            }
        }
        return result;
    }
    public int GetSkippedLineCount(int x)
    {
        if (this.markers.ContainsKey(x))
        {
            return 1;
        }
        return 0;
    }
    public void CollectVirtualLines(int lne, List<TextBrowserControl.IVirtualLinePainter> painters)
    {
        ErrorMarker result;
        if (!this.markers.TryGetValue(lne, out result))
        {
            return;
        }
        painters.Add(result);
    }
    public int GetVirtualLineCount(int q)
    {
        return 0;
    }
    public TextBrowserControl.ILineColorer GetLineColorer(int q)
    {
        return null;
    }
    public bool UpdateForPosition(int lne, int cln)
    {
        return false;
    }
}
