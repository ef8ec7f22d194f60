using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VisualGDB.Add_In
{
    /// <summary>
    /// A text control that displays the GDB activity. Allows searching and command filtering.
    /// </summary>
    /// <remarks>
    /// After the control is created, AppendLine has to be called for each line of the GDB log.
    /// For the log to be displayed, HandleDocumentChanges has to be called afterwards.
    /// </remarks>
    public partial class GDBConsoleTextBox : ConsoleTextOperations
    {
        /// <summary>
        /// Contains all lines of the GDB log.
        /// </summary>
        List<GDBLine> AllLines = new List<GDBLine>();

        /// <summary>
        /// Contains the lines that are currently displayed in the control.
        /// </summary>
        /// <remarks>
        /// This list is a subset of AllLines containing only the lines passing the filter set with the ViewMode property.
        /// </remarks>
        List<GDBLine> EffectiveLines = new List<GDBLine>();

        /// <summary>
        /// Maps the log line types to the render pens.
        /// </summary>
        Dictionary<TokenKind, Brush> _LineColoring = new Dictionary<TokenKind, Brush>();


        /// <summary>
        /// The render pen used for all lines sent from the debugger to GDB.
        /// </summary>
        Brush _OutgoingLineColor = Brushes.DarkOliveGreen;

        /// <summary>
        /// Appends a line at the end of the document.
        /// </summary>
        /// <param name="type">The type of the line.</param>
        /// <param name="rawLine">Full log line.</param>
        /// <param name="parsedLine">The readable part of the line.</param>
        /// <param name="isInternalCommand">Indicates whether or not this line was issued by VisualGDB.</param>
        public void AppendLine(TokenKind type, ToggleState direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp)
        {
            // The line goes into both AllLines and the displayed document, but nothing shows until
            // HandleDocumentChanges is called.
            lock (_SyncContext)
            {
                GDBLine line = new GDBLine
                {
                    Type = type,
                    Direction = direction,
                    RawLine = rawLine,
                    UnescapedLine = parsedLine,
                    IsInternalCommand = isInternalCommand,
                    Timestamp = timestamp
                };

                AllLines.Add(line);
                AppendLineToDocument(line);
            }
        }

        /// <summary>
        /// Line indexes refer to EffectiveLines, the filtered list, not AllLines. An index past the
        /// end gives a null line and a null brush.
        /// </summary>
        private Brush GetLineBrush(int line, out GDBLine lineObj)
        {
            lock (_SyncContext)
            {
                if (line < EffectiveLines.Count)
                    lineObj = EffectiveLines[line];
                else
                    lineObj = null;
            }

            if (lineObj == null)
                return null;

            // Outgoing lines get their own colour whatever their kind.
            if (lineObj.Direction == ToggleState.On)
                return _OutgoingLineColor;

            Brush output;

            if (_LineColoring.TryGetValue(lineObj.Type, out output))
                return output;

            return null;

        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // The palette is rebuilt on every background change, using lighter colours on
            // backgrounds with brightness below 0.5. Kinds not set here, including Keyword and
            // Number, are drawn with no brush.
            bool darkBackground = BackColor.GetBrightness() < 0.5;
            _LineColoring[TokenKind.Identifier] = _LineColoring[TokenKind.Literal] = _LineColoring[TokenKind.Error] = darkBackground ? Brushes.OrangeRed : Brushes.Red;
            _LineColoring[TokenKind.EndOfInput] = darkBackground ? Brushes.LightGoldenrodYellow : Brushes.DarkGoldenrod;
            _LineColoring[TokenKind.Whitespace] = darkBackground ? Brushes.Cyan : Brushes.DarkCyan;
            _LineColoring[TokenKind.Invalid] = darkBackground ? Brushes.LightGreen : Brushes.DarkGreen;
        }

        private readonly object _SyncContext = new object();
        private bool _AutoScrollToEnd = true;
        public bool AutoScrollToEnd { get { return _AutoScrollToEnd; } set { _AutoScrollToEnd = value; } }
    }
}
