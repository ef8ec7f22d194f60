using System;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox
    {
        /// <summary>
        /// Encapsulates all log lines that need to be rendered with colors.
        /// </summary>
        public class GDBLine
        {
            /// <summary>
            /// The readable part of the line.
            /// </summary>
            public string UnescapedLine;

            /// <summary>
            /// The full line, containing bytes escaped with the '~' symbol.
            /// </summary>
            public string RawLine;

            /// <summary>
            /// Type selects the colour. A Keyword line opens a timing span, and a Number, Invalid
            /// or Literal line closes it.
            /// </summary>
            public TokenKind Type;
            /// <summary>
            /// On marks a line sent to the debugger; such lines always use _OutgoingLineColor.
            /// </summary>
            public ToggleState Direction;
            public bool IsInternalCommand;
            /// <summary>
            /// DateTime.MinValue means no timestamp, and the timing side bar ignores that line.
            /// </summary>
            public DateTime Timestamp;
        }
    }
}
