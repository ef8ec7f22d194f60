using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using static VisualTTY.DeviceTerminal.DeviceTerminalSettings;

/// <summary>
/// TTY-like terminal control showing received data as hex and as text.
/// </summary>
public class HexTerminalControl : DpiAwareUserControl {

    private System.ComponentModel.IContainer components = null;

    #region buffering code
    /// <summary>
    /// Stores a chunk of data received from serial port
    /// </summary>
    private class ReceivedChunk {
        /// <summary>
        /// True if this element is not data, but a breakpoint
        /// </summary>
        public bool IsBreak;
        /// <summary>
        /// If this chunk contains data, then this flag is used
        /// to determine whether this data is an echo or not
        /// </summary>
        public bool IsEcho;
        /// <summary>
        /// Checks whether the given data belongs to this chunk
        /// </summary>
        /// <param name="isEcho"></param>
        /// <returns>True if this chunk contains data of the same kind</returns>
        internal bool MatchesEcho(bool isEcho) {
            // A break never matches, so data arriving after a break always starts a new chunk
            // instead of extending an older one.
            return !IsBreak && this.IsEcho == isEcho;
        }
        /// <summary>
        /// Data chunk
        /// </summary>
        public System.Collections.Generic.List<byte> Bytes = new System.Collections.Generic.List<byte>();
    }

    /// <summary>
    /// Received data buffer
    /// </summary>
    private System.Collections.Generic.List<ReceivedChunk> outputBuffer = new System.Collections.Generic.List<ReceivedChunk>();

    /// <summary>
    /// Maximum number of bytes shown on one row
    /// </summary>
    private int maximumBytesPerLine = 16;
    #endregion

    #region keep-alive code
    /// <summary>
    /// Used to determine keep-alive conditions
    /// </summary>
    private DateTime lastDataReceived;
    /// <summary>
    /// Contains the last data flag
    /// </summary>
    private bool lastDataIsFromMaster;
    #endregion

    #region brushes
    /// <summary>
    /// Brush used to render echo
    /// </summary>
    public Brush DisplayBrush;

    /// <summary>
    /// Brush used by both views
    /// </summary>
    public Brush ViewBrush {
        get { return termText.BackBrush; }
        set { termText.BackBrush = termHex.BackBrush = value; }
    }
    #endregion

    #region current settings
    private HexTerminalSettings settings;
    /// <summary>
    /// Terminal settings bloc
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public HexTerminalSettings Settings {
        // When nothing has been assigned, each read returns a fresh default object that is not
        // stored, so changes made to it are lost.
        get { return settings ?? new HexTerminalSettings(); }
        set {
            if (value == null)
                value = new HexTerminalSettings();
            this.settings = value;
            termText.Visible = value.ShowTextView;
            this.termHex.VerticalScrollBarVisible = !value.ShowTextView;

            // Showing or hiding the text view changes how the width is split, and therefore how
            // many bytes fit on a row.
            TermSizeChanged();
        }
    }
    #endregion

    /// <summary>
    /// Initializes the control.
    /// </summary>
    public HexTerminalControl() {
        InitializeComponent();
    }
    #region public methods

    /// <summary>
    /// clear receive buffer
    /// </summary>
    public void ClearData() {
        outputBuffer.Clear();
        this.termHex.Clear();
        this.termText.Clear();
        // MinValue means "nothing received yet", so the next AppendData skips the forced-break
        // check.
        this.lastDataReceived = DateTime.MinValue;
    }

    /// <summary>
    /// Scales both views
    /// </summary>
    public void ScaleChildren() {
        this.termHex.ApplyScaling();
        this.termText.ApplyScaling();
    }

    /// <summary>
    /// Hides the caret of both views
    /// </summary>
    public bool IsReadOnly {
        get { return termHex.CaretHidden; }
        set { termHex.CaretHidden = termText.CaretHidden = value; }
    }

    #endregion

    #region keep-alive code

    /// <summary>
    /// Adds bytes to the output buffer
    /// </summary>
    /// <param name="bytes">An array containing data</param>
    /// <param name="count">The number of bytes to add</param>
    public void AppendData(byte[] bytes, int count, bool fromMaster = false) {

        // exit early
        if (bytes == null)
            return;

        // First, me must check whether we need to force a break
        if (lastDataReceived != DateTime.MinValue) {
            // A break is forced when the data direction flips (if BreaksAroundEcho is set) or when
            // the silence reached TimeoutForAutoBreak milliseconds. With a timeout of 500, data
            // arriving 600 ms after the previous data gets a break.
            if (
                (Settings.BreaksAroundEcho && fromMaster != lastDataIsFromMaster)
                ||
                (Settings.TimeoutForAutoBreak > 0 && (DateTime.Now - lastDataReceived).TotalMilliseconds >= Settings.TimeoutForAutoBreak)
                ) {

                // move both views to the start of a new line ..
                termHex.MoveCursor(-termHex.CursorLocation.X, 1, true);
                // Moving by -X returns to column 0, and the 1 moves down one row.
                termText.MoveCursor(-termText.CursorLocation.X, 1, true);

                // add a breakpoint
                outputBuffer.Add(new ReceivedChunk() { IsBreak = true });
            }
        }

        // add received data ..
        if (outputBuffer.Count > 0 && outputBuffer[outputBuffer.Count - 1].MatchesEcho(fromMaster)) {
            // Consecutive data from the same direction extends the last chunk. count must not
            // exceed bytes.Length, or indexing throws.
            for (int i = 0; i < count; i++)
                outputBuffer[outputBuffer.Count - 1].Bytes.Add(bytes[i]);
        }
        else {
            ReceivedChunk chunk = new ReceivedChunk() { IsEcho = fromMaster };
            for (int i = 0; i < count; i++)
                chunk.Bytes.Add(bytes[i]);
            outputBuffer.Add(chunk);
        }
        this.lastDataReceived = DateTime.Now;
        this.lastDataIsFromMaster = fromMaster;
        // The chunk is stored before drawing, so the resize replay in updateTimer_Tick redraws
        // exactly what was shown.
        UpdateOutputBuffer(bytes, count, fromMaster);
    }

    /// <summary>
    /// Updates UI with the given content
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="count"></param>
    /// <param name="fromMaster"></param>
    private void UpdateOutputBuffer(byte[] bytes, int count, bool fromMaster) {
        try {
            // Get the current cursor position in the hex view.
            System.Drawing.Point terminalDimensions = termHex.CursorLocation;
            // Calculate the number of bytes already on the current row.
            int bytesPerRow = (terminalDimensions.X + 1) / 3;

            StringBuilder rowHex = new StringBuilder(maximumBytesPerLine * 4);
            // each byte plus the relevant space is 3 characters long.
            // +1 to account for the last space.
            StringBuilder rowTxt = new StringBuilder(maximumBytesPerLine * 2);
            // each byte defines exactly one character in text representation
            if (fromMaster) {
                // Echo bytes are drawn with DisplayBrush. The finally block restores the plain
                // state even if a write throws, so later data is not highlighted.
                termText.DrawState = this.termHex.DrawState = new ITerminalOptions.InputState() {
                    BrushState = new ITerminalOptions.InputState.DrawBrushState() { Brush = DisplayBrush }
                };
            }

            for (int i = 0; i < count; i++) {
                byte c = bytes[i];

                // See if the new data can fit on the remainder of the current row.
                if (bytesPerRow >= maximumBytesPerLine) {
                    termHex.Write(rowHex.ToString(), true);
                    termText.Write(rowTxt.ToString(), true);
                    termHex.MoveCursor(-termHex.CursorLocation.X, 1, true);
                    termText.MoveCursor(-termText.CursorLocation.X, 1, true);
                    rowHex.Length = rowTxt.Length = 0;
                    bytesPerRow = 0;
                }

                // Append space if we aren't the first on this row
                if (bytesPerRow != 0)
                    rowHex.Append(" ");
                bytesPerRow++;

                // append new data
                rowHex.AppendFormat("{0:x2}", c);
                string chr = "";
                // Bytes below 32 are control characters and are shown as '.'. Bytes from 128 up
                // decode through ASCII as '?'.
                if (c >= 32)
                    chr = Encoding.ASCII.GetString(new byte[] { c });
                if (chr.Length == 1)
                    rowTxt.Append(chr);
                else
                    rowTxt.Append(".");
            }

            termHex.Write(rowHex.ToString(), true);
            termText.Write(rowTxt.ToString(), true);
        }
        finally {
            termText.DrawState = termHex.DrawState = new ITerminalOptions.InputState();
        }
    }
    #endregion

    #region overrides

    /// <summary>
    /// Overriding resize
    /// </summary>
    /// <param name="e"></param>
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        TermSizeChanged();
        // Every resize restarts the count, so the replay runs only once resizing has stopped for 6
        // ticks (about 600 ms at the default 100 ms timer interval).
        this.updateTimer.Enabled = true;
        this.updateTimerTickCount = 0;
    }

    /// <summary>
    /// Overriding font
    /// </summary>
    public override Font Font {
        get { return termHex.Font; }
        set { termHex.Font = termText.Font = value; }
    }

    /// <summary>
    /// Overriding foreground color
    /// </summary>
    public override Color ForeColor {
        get { return termHex.ForeColor; }
        set { termHex.ForeColor = termText.ForeColor = value; }
    }

    /// <summary>
    /// Overriding background color
    /// </summary>
    public override Color BackColor {
        get { return termHex.BackColor; }
        set { termHex.BackColor = termText.BackColor = value; }
    }
    #endregion

    /// <summary>
    /// Returns the received bytes, without echo
    /// </summary>
    public byte[] ReceivedBytes {
        get {
            List<byte> bytes = new List<byte>();
            // Breaks and echo chunks are skipped. A new array is built on every read.
            foreach (ReceivedChunk data in outputBuffer)
                if (!data.IsBreak && !data.IsEcho && data.Bytes != null)
                    bytes.AddRange(data.Bytes);
            return bytes.ToArray();
        }
    }
    /// <summary>
    /// Returns the hex window contents
    /// </summary>
    public string DisplayedText { get { return this.termHex.Text; } }
    /// <summary>
    /// Vertical scroll bar of the text view
    /// </summary>
    public bool TextViewReadOnly { get { return termText.VerticalScrollBarVisible; } set { termText.VerticalScrollBarVisible = value; } }

    /// <summary>
    /// Brush of the text that Reset grays out (gray when none is set)
    /// </summary>
    public Brush InactiveTextBrush {
        get { return termHex.InactiveTextBrush; }
        set { termHex.InactiveTextBrush = termText.InactiveTextBrush = value; }
    }

    /// <summary>
    /// Grays out what both views show, as data of a connection that has ended; data received
    /// afterwards looks as usual.
    /// </summary>
    public void Reset() {
        termHex.GrayOutContent();
        termText.GrayOutContent();
    }

    /// <summary>
    /// Overrides dispose pattern method
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Initializes UI components
    /// </summary>
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        HighlightStyle hexSelectionStyle = new HighlightStyle();
        HighlightStyle textSelectionStyle = new HighlightStyle();
        this.termHex = new ITerminalOptions();
        this.termText = new ITerminalOptions();
        this.updateTimer = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // termHex
        // 
        this.termHex.AsciiLevel = 0;
        this.termHex.AutoScroll = true;
        this.termHex.AutoIndent = false;
        this.termHex.BackColor = System.Drawing.Color.Black;
        this.termHex.BorderColor = System.Drawing.Color.White;
        this.termHex.Bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.termHex.WordWrap = true;
        this.termHex.Dock = System.Windows.Forms.DockStyle.Left;
        this.termHex.DeferLayout = false;
        this.termHex.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.termHex.ForeColor = System.Drawing.Color.LightGray;
        this.termHex.CaretLocked = true;
        this.termHex.CaretHidden = false;
        this.termHex.MarginsHidden = true;
        this.termHex.HorizontalScrollBarVisible = false;
        this.termHex.ShowLineNumbers = true;
        this.termHex.ScrollRow = 0;
        this.termHex.Location = new System.Drawing.Point(0, 0);
        this.termHex.SelectionStyle = hexSelectionStyle;
        this.termHex.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.termHex.Name = "termHex";
        this.termHex.OverwriteMode = false;
        this.termHex.IsReadOnly = true;
        this.termHex.ScrollFromTop = false;
        this.termHex.SingleLine = false;
        this.termHex.Size = new System.Drawing.Size(481, 231);
        this.termHex.ScaleMode = false;
        this.termHex.TabIndex = 0;
        this.termHex.WheelScroll = Int32.MaxValue;
        this.termHex.Buffer2 = null;
        this.termHex.IsModified = false;
        this.termHex.VerticalScrollBarVisible = false;
        this.termHex.CursorMoved += new TextBrowserControl.CursorMovedHandler(this.termHex_CursorMoved);
        this.termHex.Scroll += new System.Windows.Forms.ScrollEventHandler(this.termHex_VerticalScroll_Scrolled);
        this.termHex.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Terminal_ControlKeyPressed);
        // 
        // termText
        // 
        this.termText.AsciiLevel = 0;
        this.termText.AutoScroll = true;
        this.termText.AutoIndent = false;
        this.termText.BackColor = System.Drawing.Color.Black;
        this.termText.BorderColor = System.Drawing.Color.White;
        this.termText.Bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.termText.WordWrap = true;
        this.termText.Dock = System.Windows.Forms.DockStyle.Right;
        this.termText.DeferLayout = false;
        this.termText.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.termText.ForeColor = System.Drawing.Color.LightGray;
        this.termText.CaretLocked = true;
        this.termText.CaretHidden = false;
        this.termText.MarginsHidden = true;
        this.termText.HorizontalScrollBarVisible = false;
        this.termText.ShowLineNumbers = true;
        this.termText.ScrollRow = 0;
        this.termText.Location = new System.Drawing.Point(485, 0);
        this.termText.SelectionStyle = textSelectionStyle;
        this.termText.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.termText.Name = "termText";
        this.termText.OverwriteMode = false;
        this.termText.IsReadOnly = true;
        this.termText.ScrollFromTop = false;
        this.termText.SingleLine = false;
        this.termText.Size = new System.Drawing.Size(157, 231);
        this.termText.ScaleMode = false;
        this.termText.TabIndex = 0;
        this.termText.WheelScroll = Int32.MaxValue;
        this.termText.Buffer2 = null;
        this.termText.IsModified = false;
        this.termText.VerticalScrollBarVisible = true;
        this.termText.CursorMoved += new TextBrowserControl.CursorMovedHandler(this.termText_CursorMoved);
        this.termText.Scroll += new System.Windows.Forms.ScrollEventHandler(this.termText_VerticalScroll_Scrolled);
        this.termText.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Terminal_ControlKeyPressed);
        // 
        // updateTimer
        // 
        this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
        // 
        // HexTerminalControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.Controls.Add(this.termHex);
        this.Controls.Add(this.termText);
        this.Name = "HexTerminalControl";
        this.Size = new System.Drawing.Size(642, 231);
        this.ResumeLayout(false);

    }
    private ITerminalOptions termHex;
    private ITerminalOptions termText;

    #region control-behaviour

    /// <summary>
    /// Adjusts performance settings generated from terminal sizes
    /// </summary>
    void TermSizeChanged() {
        if (this.Settings.ShowTextView) {
            int hwidth = termHex.GutterWidth;
            int twidth = termText.GutterWidth;
            // The text view needs 1 column per byte and the hex view 3, so the text view gets a
            // quarter of the free width. With Width 642, scroll bar 17 and both gutters 30: free
            // width is 565, text width is 141 + 30 + 17 = 188, and hex width is 642 - 188 - 2 =
            // 452.
            int totalwidth = this.Width - SystemInformation.VerticalScrollBarWidth - hwidth - twidth;
            termText.Width = (totalwidth / 4) + twidth + SystemInformation.VerticalScrollBarWidth;
            termHex.Width = this.Width - termText.Width - 2;
        }
        else
            termHex.Width = this.Width;

        // check .. range of the screen
        Size chrsize = termHex.VisibleSize;
        // Each byte needs 3 hex columns. The minimum of 1 keeps wrapping working in a very narrow
        // view, and the result never exceeds Settings.MaximumBytesPerLine.
        int bytesPerLine = chrsize.Width / 3;
        if (bytesPerLine < 1) bytesPerLine = 1;
        maximumBytesPerLine = Math.Min(bytesPerLine, Settings.MaximumBytesPerLine);
    }

    /// <summary>
    /// Mirrors the selection of the hex view in the text view
    /// </summary>
    private void termHex_CursorMoved(TextBrowserControl sender, TextBuffer.TextPosition oldPosition, TextBuffer.TextPosition newPosition, bool extending) {
        // SetSelection on the other view raises its CursorMoved again; this flag stops the two
        // handlers from calling each other endlessly.
        if (initializing)
            return;

        try {
            initializing = true;
            TextBuffer.TextPosition start = this.termHex.SelectionAnchor;
            TextBuffer.TextPosition end = this.termHex.SelectionEnd;
            if (TextBuffer.TextPosition.IsBefore(end, start)) {
                // Hex columns map to byte indexes, with bytes starting at 0, 3, 6. A partly
                // covered byte counts as selected. Selecting forward from column 3 to 7 gives
                // start (3 + 1) / 3 = 1 and end (7 + 2) / 3 = 3, which is bytes 1 and 2 in the
                // text view.
                start.Column = (start.Column + 2) / 3;
                end.Column = (end.Column + 1) / 3;
            }
            else {
                start.Column = (start.Column + 1) / 3;
                end.Column = (end.Column + 2) / 3;
            }
            this.termText.SetSelection(this.termHex.HasSelection, new TextBuffer.TextPosition(start.Column, start.Line));
            this.termText.SetSelectionEnd(new TextBuffer.TextPosition(end.Column, end.Line));
        }
        finally {
            initializing = false;
        }
    }

    /// <summary>
    /// Mirrors the selection of the text view in the hex view
    /// </summary>
    private void termText_CursorMoved(TextBrowserControl sender, TextBuffer.TextPosition oldPosition, TextBuffer.TextPosition newPosition, bool extending) {
        if (initializing)
            return;

        try {
            initializing = true;
            TextBuffer.TextPosition start = this.termText.SelectionAnchor;
            TextBuffer.TextPosition end = this.termText.SelectionEnd;
            if (TextBuffer.TextPosition.IsBefore(end, start)) {
                // Byte n starts at hex column 3n, and its second digit sits at 3n + 1. The forward
                // end of 3e - 1 stops before the trailing space: text columns 1 to 3 map to hex
                // columns 3 to 8 ("bb cc"). Max(0, ...) keeps column 0 from turning negative.
                start.Column = Math.Max(0, start.Column * 3 - 1);
                end.Column = end.Column * 3;
            }
            else {
                start.Column = start.Column * 3;
                end.Column = Math.Max(0, end.Column * 3 - 1);
            }
            this.termHex.SetSelection(this.termText.HasSelection, new TextBuffer.TextPosition(start.Column, start.Line));
            this.termHex.SetSelectionEnd(new TextBuffer.TextPosition(end.Column, end.Line));
        }
        finally {
            initializing = false;
        }
    }

    /// <summary>
    /// Makes the hex view follow the text view
    /// </summary>
    private void termText_VerticalScroll_Scrolled(object sender, ScrollEventArgs e) {
        if (initializing)
            return;

        try {
            // This guard stops the mirrored scroll from firing back into the hex handler.
            initializing = true;
            if (e.ScrollOrientation == ScrollOrientation.VerticalScroll)
                this.termHex.ScrollRow = this.termText.ScrollRow;
        }
        finally {
            initializing = false;
        }
    }

    /// <summary>
    /// Makes the text view follow the hex view
    /// </summary>
    private void termHex_VerticalScroll_Scrolled(object sender, ScrollEventArgs e) {
        if (initializing)
            return;

        try {
            initializing = true;
            if (e.ScrollOrientation == ScrollOrientation.VerticalScroll)
                this.termText.ScrollRow = this.termHex.ScrollRow;
        }
        finally {
            initializing = false;
        }
    }

    private void Terminal_ControlKeyPressed(object sender, KeyPressEventArgs e) {
        // Keys typed in either view are raised as this control's own KeyPress.
        this.OnKeyPress(e);
    }

    /// <summary>
    /// A secondary timer used to redraw the views after a resize
    /// </summary>
    Timer updateTimer;
    /// <summary>
    /// Counts the ticks made by update timer
    /// </summary>
    int updateTimerTickCount;
    /// <summary>
    /// Handles update timer request, replaying the buffered data into the views
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void updateTimer_Tick(object sender, EventArgs e) {
        // ticks ..
        if (updateTimerTickCount++ >= 5) {
            // The views are cleared and rebuilt from outputBuffer using the new
            // maximumBytesPerLine. Stored breaks and echo flags reproduce the same layout and
            // highlighting.
            this.updateTimer.Enabled = false;
            // clear ..
            this.termHex.Clear();
            this.termText.Clear();
            // replay ..
            foreach (ReceivedChunk chunk in outputBuffer) {
                if (chunk.IsBreak) {
                    termHex.MoveCursor(-termHex.CursorLocation.X, 1, true);
                    termText.MoveCursor(-termText.CursorLocation.X, 1, true);
                }
                else
                    UpdateOutputBuffer(chunk.Bytes.ToArray(), chunk.Bytes.Count, chunk.IsEcho);
            }
        }
    }
    #endregion

    /// <summary>
    /// Indicates that view synchronization is recursing
    /// </summary>
    private bool initializing;
}
