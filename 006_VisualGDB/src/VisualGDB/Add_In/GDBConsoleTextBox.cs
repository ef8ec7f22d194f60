/*
 * Sets up the console with a side bar that, for each command and its response among the displayed
 * lines, draws a vertical bar spanning them and the elapsed time beside it. The bar's color
 * depends on how long the response took, and its text unit switches between ms, sec and min.
 * Painting walks EffectiveLines under _SyncContext so the line list cannot change mid-walk.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox : ConsoleTextOperations
    {
        public GDBConsoleTextBox()
        {
            InitializeComponent();
            // Clears the inline elements present so far and adds the timing bar in their place.
            ClearInlineElements();
            AddInlineElement(new TimingSideBar(this));
        }

        private class TimingSideBar : ICellRenderer
        {
            GDBConsoleTextBox _Console;

            const int VerticalLineWidth = 3;
            const int LineSpacingLeft = 3;
            /// <summary>
            /// Layout from the right edge: LineSpacingRight, the bar of VerticalLineWidth, then
            /// LineSpacingLeft before the text area.
            /// </summary>
            const int LineSpacingRight = 2;

            Pen _FastCommandPen;
            Pen _MediumCommandPen;
            Pen _SlowCommandPen;
            StringFormat _Format;

            const int FastCommandThreshold = 300;               //Commands that take less than this time are rendered in green
            const int MediumCommandThreshold = 5000;        //Commands that take less than this time are rendered in yellow

            public TimingSideBar(GDBConsoleTextBox console)
            {
                _Console = console;
                _FastCommandPen = new Pen(Color.DarkGreen, VerticalLineWidth);
                _MediumCommandPen = new Pen(Color.DarkGoldenrod, VerticalLineWidth);
                _SlowCommandPen = new Pen(Color.DarkRed, VerticalLineWidth);
                _Format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            }

            #region ICellRenderer Members

            public void Paint(Graphics graphics, Rectangle rectangle, SizeF singleCharacterSize, int totalLines, int firstVisibleLine, int visibleLineCount, TextBrowserControl editor)
            {
                lock (_Console._SyncContext)
                {
                    using (SolidBrush br = new SolidBrush(_Console.ForeColor))
                    {
                        // lastLineStart is the index of a pending command line, or -1 while
                        // waiting for one.
                        int lastLineStart = -1;
                        DateTime lastLineStartTimestamp = DateTime.MinValue;
                        int lastVisibleLine = firstVisibleLine + visibleLineCount;

                        for (int i = 0; i < _Console.EffectiveLines.Count; i++)
                        {
                            GDBLine line = _Console.EffectiveLines[i];

                            // Lines without a timestamp neither open nor close a pair.
                            if (line.Timestamp == DateTime.MinValue)
                                continue;

                            if (lastLineStart == -1)
                            {
                                // Only a Keyword line opens a pair; further Keyword lines while
                                // one is pending are ignored, and a Number, Invalid or Literal
                                // line closes it.
                                if (line.Type == TokenKind.Keyword)
                                {
                                    lastLineStart = i;
                                    lastLineStartTimestamp = line.Timestamp;
                                }
                            }
                            else if (line.Type == TokenKind.Number || line.Type == TokenKind.Invalid || line.Type == TokenKind.Literal)
                            {
                                // A pair that closes above the first visible line is dropped
                                // without drawing.
                                if (i < firstVisibleLine)
                                    lastLineStart = -1; //Response to the command is above the busy zone, so skip this command
                                else
                                {
                                    int verticalLineTop;
                                    int verticalLineBottom;

                                    verticalLineTop = (int)(rectangle.Top + (lastLineStart - firstVisibleLine) * singleCharacterSize.Height + singleCharacterSize.Height / 2);
                                    verticalLineBottom = (int)(rectangle.Top + (i - firstVisibleLine) * singleCharacterSize.Height + singleCharacterSize.Height / 2);

                                    lastLineStart = -1;

                                    // Clamping lets a pair that starts above or ends below the
                                    // view still draw from edge to edge.
                                    verticalLineTop = Math.Max(verticalLineTop, rectangle.Top);
                                    verticalLineBottom = Math.Min(verticalLineBottom, rectangle.Bottom);

                                    int ox = rectangle.Right - LineSpacingRight - VerticalLineWidth;

                                    TimeSpan delta = line.Timestamp - lastLineStartTimestamp;
                                    int ms = (int)delta.TotalMilliseconds;
                                    string text;

                                    // Durations truncate: 12500 ms shows as "12 sec" and 1200000
                                    // ms as "20 min".
                                    if (ms < 10000)
                                        text = string.Format("{0} ms", ms);
                                    else if (ms < 999000)
                                        text = string.Format("{0} sec", ms / 1000);
                                    else
                                        text = string.Format("{0} min", ms / 60000);

                                    Pen p;

                                    // Under 300 ms uses the green pen, under 5000 ms the goldenrod
                                    // pen, and anything longer the red one.
                                    if (ms < FastCommandThreshold)
                                        p = _FastCommandPen;
                                    else if (ms < MediumCommandThreshold)
                                        p = _MediumCommandPen;
                                    else
                                        p = _SlowCommandPen;

                                    graphics.DrawLine(p, ox, verticalLineTop, ox, verticalLineBottom);

                                    // The label fills the area left of the bar and, through
                                    // _Format, sits right-aligned and vertically centered on the
                                    // pair's span.
                                    graphics.DrawString(text, editor.Font, br, Rectangle.FromLTRB(rectangle.Left, verticalLineTop, rectangle.Right - VerticalLineWidth - LineSpacingRight - LineSpacingLeft, verticalLineBottom), _Format);

                                    // Once a pair closing at or past lastVisibleLine is drawn, no
                                    // later pair can be visible.
                                    if (i >= lastVisibleLine)
                                        break;  //We don't need to process more lines
                                }
                            }
                        }

                    }
                }
            }

            /// <summary>
            /// Sizes the column to the widest of three sample labels plus the spacing and bar: a
            /// widest label of 50.3 gives 3 + 3 + 2 + 51 + 1 = 60.
            /// </summary>
            public int GetRequiredWidth(TextBrowserControl editor, Graphics graphics, int totalLines)
            {
                float width = 0;

                foreach (string s in new string[] { "9999 ms", "999 sec", "99 min" })
                    width = Math.Max(width, graphics.MeasureString(s, editor.Font).Width);

                return LineSpacingLeft + VerticalLineWidth + LineSpacingRight + (int)Math.Ceiling(width) + 1;
            }

            public bool HandleMouseDown(System.Drawing.Point relativePoint, TextBrowserControl browser, int firstVisibleLine, int visibleLineCount, System.Drawing.SizeF singleCharacterSize, int relatedVisibleLine)
            {
                return true;    //We don't handle any actions on mouse click
            }

            #endregion
        }
    }
}
