/*
 * Turns a host's output stream into terminal screen updates and turns local keyboard, mouse and
 * clipboard input into byte sequences for that host. Output arrives through EnqueueOutput from any
 * thread, is buffered under a lock, and is drained on the UI thread into ProcessInput, which
 * writes plain text and passes each ESC sequence to HandleEscape, then to HandleCsi, SetMode or
 * HandleOsc. Those handlers change cursor, attribute, mode and scroll-region state held by the
 * base control. In the other direction, key, mouse and paste handlers build byte sequences and
 * raise DataSent, posting through UiDispatcher when one is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public partial class TerminalEmulatorControl2 : ITerminalOptions {
    /// <summary>
    /// Stays null if KeySequenceTable's constructor throws, and SendKey then sends no translated
    /// sequences.
    /// </summary>
    private KeySequenceTable keyMap;
    public const string TermName = "xterm";
    public VisualTTY.GlobalSettings settings;
    /// <summary>
    /// Holds the unparsed tail of an escape sequence cut off at the end of one chunk, so
    /// ProcessInput can prefix it to the next chunk.
    /// </summary>
    private string pendingInput;
    /// <summary>
    /// Cursor position stored by ESC 7 and put back by ESC 8.
    /// </summary>
    private Point savedCursor;
    private bool applicationKeypadMode;
    private bool applicationCursorKeys;
    private TerminalDataHandler screenChanged;
    /// <summary>
    /// Set only while WndProc passes a key-down message to the base, so SendKey can tell extended
    /// keys apart from keypad keys during that call.
    /// </summary>
    private bool extendedKey;
    private InputEventHandler dataSent;
    private CursorStyle mouseTracking;
    private ContextMenuStrip savedContextMenu;
    /// <summary>
    /// Counts BeginInvoke posts not yet cleared by the flush timer, which caps how many flushes
    /// EnqueueOutput can queue at once.
    /// </summary>
    private int pendingInvokeCount;
    private const int MaxPendingInvokes = 8;
    /// <summary>
    /// Output text queued by EnqueueOutput and not yet parsed; it is read and written only while
    /// queueLock is held.
    /// </summary>
    private string queuedOutput;
    private FileStream logStream;
    private IContainer components;
    private System.Windows.Forms.Timer flushTimer;
    /// <summary>
    /// Last set/reset state of each DEC private mode, indexed by mode number; 1100 entries cover
    /// numbers up to 1099, such as 1049. CSI ? s copies entries into savedModeFlags and CSI ? r
    /// copies them back.
    /// </summary>
    private bool[] modeFlags = new bool[1100];
    private bool[] savedModeFlags = new bool[1100];
    private bool keyTranslationEnabled = true;
    /// <summary>
    /// Sent in place of the Backspace key; the default is the single DEL character 0x7f.
    /// </summary>
    public string backspaceSequence = new string('\x007f', 1);
    private readonly bool inputEnabled = true;
    /// <summary>
    /// Point(-1) sets both coordinates to -1, which matches no cell, so the first motion report
    /// after a reset is always sent.
    /// </summary>
    private Point lastMousePosition = new Point(-1);
    private object queueLock = new object();
    private int tabSize = 8;

    /// <summary>
    /// If the key table fails to build, the exception is swallowed and the control keeps working
    /// without translated key sequences.
    /// </summary>
    public TerminalEmulatorControl2() {
        this.InitializeComponent();
        base.AllowEditing = false;
        try {
            this.keyMap = new KeySequenceTable();
        } catch {
        }
    }

    /// <summary>
    /// Counts '.' and '-' as word characters, so a word selection spans dotted names and hyphenated
    /// options as one word.
    /// </summary>
    protected override bool IsWordChar(char a) {
        if ((a == '.') || (a == '-')) {
            return true;
        }
        return base.IsWordChar(a);
    }

    /// <summary>
    /// Parses one chunk of host output. Runs of printable text go to WriteText. Each control
    /// character below space ends the run before it and is then handled in the switch. An
    /// incomplete escape sequence at the end is kept in pendingInput and retried when the next
    /// chunk arrives.
    /// </summary>
    public void ProcessInput(string a) {
        // Joins a sequence left unfinished by the previous chunk, e.g. a chunk that ended in
        // "ESC[3" followed by "1m..." is parsed as "ESC[31m...".
        if (this.pendingInput != null) {
            a = this.pendingInput + a;
            this.pendingInput = null;
        }
        if (a == null) {
            return;
        }
        // When the chunk is longer than MaxBufferLength (0 means no limit), only its tail is kept
        // and a marker is added. E.g. 1500 chars with a limit of 1000 keeps the last 1000 and
        // prefixes "--- skipped 500 bytes ---".
        if ((this.MaxBufferLength != 0) && (a.Length > this.MaxBufferLength)) {
            a = $"\r\n--- skipped {a.Length - this.MaxBufferLength} bytes ---\r\n" + a.Substring(a.Length - this.MaxBufferLength);
            GC.Collect();
        }
        try {
            // The BeginUpdate/EndUpdate pair in try/finally groups all screen changes from this
            // chunk into one update, even if a handler throws.
            this.BeginUpdate();
            int startIndex = 0;
            for (int i = 0; i < a.Length; i++) {
                if (a[i] < ' ') {
                    this.WriteText(a.Substring(startIndex, i - startIndex), true);
                    // The text run is not flushed before ESC, because an escape sequence may only
                    // change attributes for the text that follows.
                    if (a[i] != '\x001b') {
                        this.FlushTextRun();
                    }
                    // Text resumes right after the control character; the ESC case moves this
                    // further past the whole sequence.
                    startIndex = i + 1;
                    EscapeLogger logger = null;
                    switch (a[i]) {
                        case '\x0007': {
                            this.LogControlSequence("<BEL>");
                            this.Beep();
                            continue;
                        }
                        case '\t': {
                            this.LogControlSequence("<TAB>");
                            // Moves right to the next tab stop, with tabSize as the stop interval
                            // used by DistanceToNext.
                            this.MoveCursor(base.TabStops.DistanceToNext(base.CursorPosition.X, this.tabSize), 0, false);
                            continue;
                        }
                        case '\n': {
                            this.LogControlSequence("<LF>");
                            // Line feed keeps the column; the third argument lets MoveCursor
                            // scroll when the cursor is on the last line.
                            this.MoveCursor(0, 1, true);
                            continue;
                        }
                        // Vertical tab and form feed are not acted on; like any other unhandled
                        // control character they fall through to the optional \N display below.
                        case '\v':
                        case '\f': {
                            break;
                        }
                        case '\r': {
                            this.LogControlSequence("<CR>");
                            this.MoveCursor(-base.CursorPosition.X, 0, false);
                            continue;
                        }
                        // HandleEscape returns how many characters it consumed from the ESC on.
                        // Advancing i by that count minus one lets the loop's i++ land just past
                        // the sequence, and startIndex ends up at the same place. E.g. ESC[2J at
                        // i=10 returns 4, so i becomes 13, the loop moves to 14, and startIndex is
                        // 11+3=14.
                        case '\x001b': {
                            string str;
                            int num3 = this.HandleEscape(a, i, out str, logger);
                            i += num3 - 1;
                            startIndex += num3 - 1;
                            if (str != null) {
                                this.WriteText(str, true);
                            }
                            continue;
                        }
                        case '\b': {
                            this.LogControlSequence("<BACK>");
                            // Backspace at column 0 wraps to the last visible column of the line
                            // above instead of staying put.
                            if (base.CursorPosition.X == 0) {
                                this.MoveCursor(this.visibleColumns - 1, -1, false);
                                continue;
                            }
                            this.MoveCursor(-1, 0, false);
                            continue;
                        }
                    }
                    // Other control characters are dropped unless ShowControlCodes is set, in
                    // which case e.g. 0x01 is shown as "\1".
                    if (this.ShowControlCodes) {
                        this.WriteText($"\\{(int) a[i]}", true);
                    }
                }
            }
            // Writes any text after the last control character or escape sequence.
            if (startIndex < a.Length) {
                this.WriteText(a.Substring(startIndex, a.Length - startIndex), true);
            }
        } finally {
            this.EndUpdate();
        }
    }

    /// <summary>
    /// Builds an int array as long as the longer of the two inputs, using each parsed parameter
    /// where present and the matching default otherwise. E.g. ["5"] with defaults (1,1) gives
    /// [5,1], and ["", "7"] gives [1,7].
    /// </summary>
    private static int[] ParseArguments(string[] b, params int[] a) {
        int[] values = new int[Math.Max(b.Length, a.Length)];
        for (int i = 0; i < values.Length; i++) {
            if ((i >= b.Length) || !int.TryParse(b[i], out values[i])) {
                values[i] = a[i];
            }
        }
        return values;
    }

    /// <summary>
    /// Handles one escape sequence starting at index d (the ESC) and returns the number of
    /// characters consumed. When the sequence is cut off, the remainder is saved to pendingInput
    /// and enough is returned to skip it in this chunk. The out string b is text to write after the
    /// sequence; none of the cases shown set it.
    /// </summary>
    private int HandleEscape(string a, int d, out string b, EscapeLogger c = null) {
        int num;
        int num2;
        b = null;
        if (c != null) {
            c.Begin(a, d);
        }
        // A lone ESC at the very end is kept for the next chunk; returning 1 consumes only the ESC
        // itself.
        if ((d + 1) >= a.Length) {
            this.pendingInput = a.Substring(d);
            return 1;
        }
        char ch1 = a[d + 1];
        switch (ch1) {
            case ']':
                // OSC runs from "ESC ]" to its terminator; the payload between them is split on
                // ';' into a command number and its arguments, and num+1 from FindOscEnd is
                // returned as the consumed length.
                num2 = OutputDecoder.FindOscEnd(a, d + 1, out num);
                if (num2 != -1) {
                    this.HandleOsc(a.Substring((d + 2), (num2 - d) - 2).Split(new char[] { ';' }), c);
                    return (num + 1);
                }
                if (c != null) {
                    c.NoteWarning("Invalid ST/BEL");
                }
                this.pendingInput = a.Substring(d);
                return this.pendingInput.Length;

            case '[':
                // FindCsiEnd gives the index of the CSI final character. A leading '?' marks a DEC
                // private sequence and is removed from the parameters. E.g. "ESC[?25h" at d=0:
                // final at 5, parameters "25", DEC true, and 6 characters consumed.
                num2 = OutputDecoder.FindCsiEnd(a, d + 2);
                if (num2 != -1) {
                    int num4 = 0;
                    if (a[d + 2] == '?') {
                        num4 = 1;
                    }
                    this.HandleCsi(a[num2], a.Substring((d + 2) + num4, ((num2 - d) - 2) - num4).Split(new char[] { ';' }), num4 != 0, c);
                    return ((num2 - d) + 1);
                }
                if (c != null) {
                    c.NoteWarning("Invalid CSI");
                }
                this.pendingInput = a.Substring(d);
                return this.pendingInput.Length;

            case '7':
                if (c != null) {
                    c.NoteResult("Save cursor");
                }
                this.savedCursor = base.CursorPosition;
                return 2;

            case '8':
                if (c != null) {
                    c.NoteResult("Restore cursor");
                }
                base.CursorPosition = this.savedCursor;
                return 2;

            case 'c':
                if (c != null) {
                    c.NoteResult("Reset");
                }
                this.FullReset();
                return 2;

            case 'D':
                if (c != null) {
                    c.NoteResult("Remove lines");
                }
                // Index: at the bottom of an active scroll region the region scrolls up by
                // deleting its top line; in every other case the cursor moves down one line.
                if (base.ScrollRegionActive && (base.CursorPosition.Y == base.ScrollRegionBottom)) {
                    this.DeleteLines(base.ScrollRegionTop, 1);
                    return 2;
                }
                this.MoveCursor(0, 1, true);
                return 2;

            case 'E':
                if (c != null) {
                    c.NoteResult("Got to next line");
                }
                // Next line: goes to column 0 and one line down, scrolling if needed.
                this.MoveCursor(-base.CursorPosition.X, 1, true);
                return 2;

            case 'H':
                if (c != null) {
                    c.NoteResult("Set tab");
                }
                base.TabStops.Set(base.CursorPosition.X);
                return 2;

            case 'M':
                if (c != null) {
                    c.NoteResult("Add lines");
                }
                // Reverse index: on the scroll region's top line a blank line is inserted there;
                // anywhere else the cursor moves up, with scrolling allowed.
                if (base.CursorPosition.Y == base.ScrollRegionTop) {
                    this.InsertLines(base.ScrollRegionTop, 1, true);
                    return 2;
                }
                this.MoveCursor(0, -1, true);
                return 2;

            // Two-character-prefix sequences that take one more character are skipped as a whole
            // (three characters) without any effect, or held back if that character has not
            // arrived yet.
            case ' ':
            case '#':
            case '%':
            case '(':
            case ')':
            case '*':
            case '+':
                if ((a.Length - d) < 3) {
                    this.pendingInput = a.Substring(d);
                    return this.pendingInput.Length;
                }
                if (c != null) {
                    c.NoteDetail(("[ESC]" + a.Substring(d, 2)));
                }
                return 3;

            // ESC = and ESC > switch the keypad between application and numeric mode; SendKey and
            // the mouse-wheel emulation read this flag.
            case '=':
                this.applicationKeypadMode = true;
                if (c != null) {
                    c.NoteResult("DECPNM");
                }
                return 2;

            case '>':
                this.applicationKeypadMode = false;
                if (c != null) {
                    c.NoteResult("DECPNM");
                }
                return 2;
        }
        // Any other ESC x pair is consumed as two characters and ignored.
        return 2;
    }

    /// <summary>
    /// Runs one CSI command given its final character c, its ';'-split parameters a and the
    /// DEC-private flag b. It returns false only for final characters it does not know. The detail
    /// set first stays in the log only when no case records a result.
    /// </summary>
    internal bool HandleCsi(char c, string[] a, bool b, EscapeLogger d = null) {
        if (d != null) {
            d.NoteDetail($"Unknown CSI command: {string.Join(";", a)}{c}, DEC={b}");
        }
        // result is the first parameter, or 0 if it is missing; num2 is the count form of it,
        // which defaults to 1. E.g. "ESC[A" moves one line and "ESC[5A" moves five.
        int result = 0;
        int num2 = 1;
        if ((a.Length != 0) && int.TryParse(a[0], out result)) {
            num2 = result;
        }
        switch (c) {
            case 'C':
                if (d != null) {
                    d.NoteResult($"Go left {num2}");
                }
                // Final 'C' moves the cursor num2 columns to the right (positive X), and final 'D'
                // below moves it left.
                this.MoveCursor(num2, 0, false);
                return true;

            case 'A':
                if (d != null) {
                    d.NoteResult($"Go up {num2}");
                }
                this.MoveCursor(0, -num2, false);
                return true;

            case 'B':
                if (d != null) {
                    d.NoteResult($"Go down {num2}");
                }
                this.MoveCursor(0, num2, false);
                return true;

            case 'D':
                if (d != null) {
                    d.NoteResult($"Go right {num2}");
                }
                this.MoveCursor(-num2, 0, false);
                return true;

            case 'E':
                if (d != null) {
                    d.NoteResult($"Go to start of relative line {num2}");
                }
                this.MoveCursor(-base.CursorPosition.X, num2, false);
                return true;

            case 'F':
                if (d != null) {
                    d.NoteResult($"Go to start of relative line -{num2}");
                }
                this.MoveCursor(-base.CursorPosition.X, -num2, false);
                return true;

            case 'G':
            case '`':
                if (d != null) {
                    d.NoteResult($"Set X= {num2}");
                }
                // Parameters are 1-based and the cursor is 0-based, so "ESC[10G" puts the cursor
                // at column index 9.
                base.CursorPosition = new Point(num2 - 1, base.CursorPosition.Y);
                return true;

            case 'I':
                if (d != null) {
                    d.NoteResult($"Go {num2} tabs");
                }
                for (int i = 0; i < num2; i++) {
                    this.MoveCursor(base.TabStops.DistanceToNext(base.CursorPosition.X, this.tabSize), 0, false);
                }
                return true;

            case 'b':
                if (d != null) {
                    d.NoteResult("Clone char");
                }
                // Repeats the last written character num2 times.
                base.RepeatLastChar(num2);
                return true;

            case 'g':
                if (d != null) {
                    d.NoteResult("Clear/reset tab");
                }
                // Parameter 0 clears the stop at the cursor column, and 3 clears every stop; other
                // values do nothing.
                switch (result) {
                    case 0: {
                        base.TabStops.Clear(base.CursorPosition.X);
                        break;
                    }
                    case 3: {
                        base.TabStops.ClearAll();
                        break;
                    }
                }
                return true;

            case 'H':
            case 'f':
                // Row comes first and column second, both 1-based with default 1. E.g. "ESC[3;7H"
                // puts the cursor at (6,2), and "ESC[H" homes it to (0,0).
                int[] numArray = ParseArguments(a, 1, 1);
                if (d != null) {
                    d.NoteResult($"GOTOXY {numArray[1]}, {numArray[0]}");
                }
                base.CursorPosition = new Point(numArray[1] - 1, numArray[0] - 1);
                return true;

            case 'J':
                if (d != null) {
                    d.NoteResult($"Erase terminal {(ITerminalOptions.EraseMode) result}");
                }
                // Erase modes outside 0..2 are ignored, but the lines are refreshed in either
                // case.
                if ((result >= 0) && (result <= 2)) {
                    this.EraseDisplay((ITerminalOptions.EraseMode) result);
                }
                this.RefreshLines();
                return true;

            case 'K':
                if (d != null) {
                    d.NoteResult($"Erase line {(ITerminalOptions.EraseMode) result}");
                }
                if ((result >= 0) && (result <= 2)) {
                    this.EraseInLine((ITerminalOptions.EraseMode) result);
                }
                this.RefreshLines();
                return true;

            case 'L':
                if (d != null) {
                    d.NoteResult($"Insert {num2} lines");
                }
                this.InsertLines(base.CursorPosition.Y, num2, true);
                return true;

            case 'M':
                if (d != null) {
                    d.NoteResult($"Remove {num2} lines");
                }
                this.DeleteLines(base.CursorPosition.Y, num2);
                return true;

            case 'P':
                if (d != null) {
                    d.NoteResult($"Erase {num2} chars");
                }
                this.DeleteChars(num2);
                return true;

            case 'S':
                if (d != null) {
                    d.NoteResult($"Remove {num2} lines from clip region top");
                }
                this.DeleteLines(base.ScrollRegionTop, num2);
                return true;

            case 'T':
                if (d != null) {
                    d.NoteResult($"Insert {num2} lines to clip region top");
                }
                this.InsertLines(base.ScrollRegionTop, num2, true);
                return true;

            case 'X':
                if (d != null) {
                    d.NoteResult($"Pad {num2} chars");
                }
                // Writes num2 spaces, clamped to 0..visibleColumns, with the second argument
                // false, unlike the true used for host text.
                this.WriteText(new string(' ', Math.Max(0, Math.Min(num2, this.visibleColumns))), false);
                return true;

            case 'Z':
                if (d != null) {
                    d.NoteResult($"Go {num2} tabs back");
                }
                for (int j = 0; j < num2; j++) {
                    // Moves back one tab stop per repetition.
                    this.MoveCursor(-base.TabStops.DistanceToPrevious(base.CursorPosition.X), 0, false);
                }
                return true;

            case '@':
                this.InsertChars(num2, ' ');
                if (d != null) {
                    d.NoteResult($"Insert char at {num2}");
                }
                return true;

            case 'd':
                if (d != null) {
                    d.NoteResult($"Set Y= {num2}");
                }
                base.CursorPosition = new Point(base.CursorPosition.X, num2 - 1);
                return true;

            case 'h':
            case 'l':
                // Applies every numeric parameter, so "ESC[?1;25h" sets two modes. DEC private
                // mode states are also recorded in modeFlags so that CSI ? s and CSI ? r can save
                // and restore them.
                foreach (string str in a) {
                    if (int.TryParse(str, out result)) {
                        this.SetMode(result, b, c == 'h', d);
                        if (b && (result >= 0) && (result < this.modeFlags.Length)) {
                            this.modeFlags[result] = c == 'h';
                        }
                    }
                }
                return true;

            case 'm':
                // Each SGR parameter is applied in order. An empty or non-numeric parameter parses
                // as 0 and so resets all attributes, which makes "ESC[m" a reset.
                foreach (string str2 in a) {
                    int num6;
                    int.TryParse(str2, out num6);
                    // Colors 30-37 and 40-47 map to palette indexes 1-8, e.g. 31 gives foreground
                    // 2; index 0 means default color, which 39 and 49 restore.
                    if ((num6 >= 30) && (num6 <= 0x25)) {
                        base.CurrentAttributes.Foreground = (byte) ((1 + num6) - 30);
                        continue;
                    }
                    if ((num6 >= 40) && (num6 <= 0x2f)) {
                        base.CurrentAttributes.Background = (byte) ((1 + num6) - 40);
                        continue;
                    }
                    if (num6 == 0) {
                        base.CurrentAttributes = new ITerminalOptions.InputState();
                        continue;
                    }
                    if (num6 == 1) {
                        base.CurrentAttributes.Bold = true;
                        continue;
                    }
                    // 21 clears bold, 7 sets inverse, 27 clears inverse.
                    if (num6 == 0x15) {
                        base.CurrentAttributes.Bold = false;
                        continue;
                    }
                    if (num6 == 7) {
                        base.CurrentAttributes.Inverse = true;
                        continue;
                    }
                    if (num6 == 0x1b) {
                        base.CurrentAttributes.Inverse = false;
                        continue;
                    }
                    if (num6 == 0x27) {
                        base.CurrentAttributes.Foreground = 0;
                        continue;
                    }
                    if (num6 == 0x31) {
                        base.CurrentAttributes.Background = 0;
                        continue;
                    }
                    // Bright colors 90-97 and 100-107 reuse palette indexes 1-8 and also set Bold.
                    if ((num6 >= 90) && (num6 <= 0x61)) {
                        base.CurrentAttributes.Foreground = (byte) ((1 + num6) - 90);
                        base.CurrentAttributes.Bold = true;
                        continue;
                    }
                    if ((num6 >= 100) && (num6 <= 0x6b)) {
                        base.CurrentAttributes.Background = (byte) ((1 + num6) - 100);
                        base.CurrentAttributes.Bold = true;
                    }
                }
                if (d != null) {
                    d.NoteResult($"SGR: {base.CurrentAttributes}");
                }
                return true;

            case 'p':
                // Only a single "!" parameter, i.e. "ESC[!p", triggers a reset here; other 'p'
                // forms are logged and ignored.
                if ((a.Length == 1) && (a[0] == "!")) {
                    if (d != null) {
                        d.NoteResult("Reset");
                    }
                    this.FullReset();
                } else if (d != null) {
                    d.NoteResult("Unknown 'p' cmd");
                }
                return true;

            case 'r':
                // With '?', 'r' restores each listed mode from savedModeFlags and reapplies it
                // through SetMode so side effects (cursor keys, alternate screen, mouse tracking)
                // follow.
                if (b) {
                    if (d != null) {
                        d.NoteResult("Restore features: " + string.Join(";", a));
                    }
                    foreach (string str3 in a) {
                        int mode;
                        if (int.TryParse(str3, out mode) && (mode >= 0) && (mode < this.modeFlags.Length)) {
                            this.SetMode(mode, true, this.savedModeFlags[mode], d);
                            this.modeFlags[mode] = this.savedModeFlags[mode];
                        }
                    }
                    return true;
                }
                int top;
                int bottom;
                // Without '?', 'r' sets the scroll region from 1-based top and bottom rows. E.g.
                // "ESC[5;20r" gives SetScrollRegion(4,19). Missing, zero or inverted bounds reset
                // the region to the full screen.
                if ((a.Length < 1) || !int.TryParse(a[0], out top)) {
                    top = 0;
                }
                if ((a.Length < 2) || !int.TryParse(a[1], out bottom)) {
                    bottom = 0;
                }
                if ((top != 0) && ((bottom != 0) && (bottom >= top))) {
                    if (d != null) {
                        d.NoteResult($"Set clip region to {top}..{bottom}");
                    }
                    this.SetScrollRegion(top - 1, bottom - 1);
                    return true;
                }
                if (d != null) {
                    d.NoteResult("Reset clip region");
                }
                this.ResetScrollRegion();
                return true;

            case 's':
                if (d != null) {
                    d.NoteResult("Save features: " + string.Join(";", a));
                }
                // Saves only DEC private modes in range; plain "ESC[s" has no effect here.
                if (b) {
                    foreach (string str4 in a) {
                        int index;
                        if (int.TryParse(str4, out index) && (index >= 0) && (index < this.modeFlags.Length)) {
                            this.savedModeFlags[index] = this.modeFlags[index];
                        }
                    }
                }
                return true;
        }
        return false;
    }

    /// <summary>
    /// Applies one mode change: b is the mode number, a selects DEC private numbering, d is true
    /// for set and false for reset. Modes it does not list are recorded by the caller but otherwise
    /// ignored.
    /// </summary>
    private void SetMode(int b, bool a, bool d, EscapeLogger c) {
        if (c != null) {
            c.NoteResult($"Terminal feature: {base.CurrentAttributes}");
        }
        if (a) {
            switch (b) {
                case 1:
                    this.applicationCursorKeys = d;
                    return;

                case 25:
                    // Mode 25 set shows the caret and reset hides it.
                    this.CaretHidden = !d;
                    return;

                case 47:
                case 1049:
                    // Modes 47 and 1049 switch to screen 1 when set and back to screen 0 when
                    // reset.
                    base.ActiveScreen = d ? 1 : 0;
                    return;

                case 9:
                case 1000:
                case 1001:
                case 1002:
                case 1003:
                    if (d) {
                        // The CursorStyle values equal these mode numbers, so the number is cast
                        // directly; resetting any of them turns mouse reporting off.
                        this.MouseTracking = (CursorStyle) b;
                        return;
                    }
                    this.MouseTracking = CursorStyle.Off;
                    return;
            }
            return;
        }
        // Among non-DEC modes only mode 4 (insert mode) is applied.
        if (b == 4) {
            base.InsertMode = d;
        }
    }

    /// <summary>
    /// Handles OSC commands 0, 1 and 2 by taking the second field as the window title. Anything
    /// with fewer than two fields, a non-numeric command or another command number returns false.
    /// </summary>
    private bool HandleOsc(string[] b, EscapeLogger a) {
        if (a != null) {
            a.NoteResult("OSC");
        }
        if (b.Length < 2) {
            return false;
        }
        int num = 0;
        if (!int.TryParse(b[0], out num)) {
            return false;
        }
        switch (num) {
            case 0:
            case 1:
            case 2: {
                base.WindowTitle = b[1];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Encodes a mouse-report value as value+32 so it is printable, capped at 0xff. E.g. column
    /// index 4 is sent as 5, encoded as 0x25.
    /// </summary>
    private static byte EncodeMouseByte(int a) {
        int num = a + 0x20;
        if (num >= 0xff) {
            return 0xff;
        }
        return (byte) num;
    }

    /// <summary>
    /// Plays the bell as BellMode selects; a failure to load or play the wave file is swallowed,
    /// and None plays nothing.
    /// </summary>
    private void PlayBell() {
        switch (this.BellMode) {
            case BeepMode.ConsoleBeep: {
                Console.Beep();
                break;
            }
            case BeepMode.WaveFile: {
                if (this.BellWaveFile != null) {
                    try {
                        new System.Media.SoundPlayer(this.BellWaveFile).PlaySync();
                    } catch {
                    }
                }
                break;
            }
            case BeepMode.SystemBeep: {
                PlaySound(".Default", UIntPtr.Zero, 0x10000);
                break;
            }
        }
    }

    /// <summary>
    /// With a UiDispatcher the bell is posted to it, so a synchronous wave file does not block
    /// parsing in ProcessInput.
    /// </summary>
    protected virtual void Beep() {
        if (this.UiDispatcher != null) {
            this.UiDispatcher.Post(new ThreadStart(this.PlayBell));
        }
        else {
            this.PlayBell();
        }
    }

    private void TraceFormat(string b, params object[] a) {
        this.LogControlSequence(string.Format(b, a));
    }

    /// <summary>
    /// Tells ScreenChanged subscribers the new visible column and line counts, directly or through
    /// a posted redraw when a dispatcher exists.
    /// </summary>
    protected override void OnVisibleSizeChanged() {
        base.OnVisibleSizeChanged();
        if (this.screenChanged != null) {
            if (this.UiDispatcher == null) {
                this.screenChanged(this, this.visibleColumns, this.visibleLines);
            }
            else {
                this.UiDispatcher.PostRedraw(new ThreadStart(this.RaiseScreenChanged));
            }
        }
    }

    /// <summary>
    /// Reports a button press (a true) or release (a false). Presses send 0, 1 or 2 for left,
    /// middle or right, other buttons send nothing, and releases always send 3. X10 mode reports
    /// presses only and without modifiers; the other modes add ModifierBits. E.g. a left press at
    /// cell (4,2) with no modifiers sends ESC [ M 0x20 0x25 0x23.
    /// </summary>
    private void SendMouseButton(MouseEventArgs b, bool a) {
        int num;
        if (!a) {
            num = 3;
        } else {
            switch (b.Button) {
                case MouseButtons.Left:
                    num = 0;
                    break;

                case MouseButtons.Middle:
                    num = 1;
                    break;

                case MouseButtons.Right:
                    num = 2;
                    break;

                default:
                    return;
            }
        }
        Point p = this.PointToCell(b.Location);
        switch (this.mouseTracking) {
            case CursorStyle.Off:
                return;

            case CursorStyle.X10:
                if (!a) {
                    return;
                }
                this.SendMouseReport(num, p.X, p.Y);
                return;

            case CursorStyle.Normal:
            case CursorStyle.Highlight:
            case CursorStyle.ButtonEvent:
            case CursorStyle.AnyEvent:
                break;

            default:
                return;
        }
        num |= ModifierBits;
        this.SendMouseReport(num, p.X, p.Y);
    }

    private void SendMouseWheel(MouseEventArgs a) {
        Point p = this.PointToCell(a.Location);
        // Wheel up sends 64 and wheel down 65, plus modifier bits; X10 mode gets no wheel reports.
        int num = 0x40 + ((a.Delta > 0) ? 0 : 1);
        switch (this.mouseTracking) {
            case CursorStyle.Off:
                return;

            case CursorStyle.X10:
                return;

            case CursorStyle.Normal:
                break;

            case CursorStyle.Highlight:
                break;

            case CursorStyle.ButtonEvent:
                break;

            case CursorStyle.AnyEvent:
                break;

            default:
                return;
        }
        num |= ModifierBits;
        this.SendMouseReport(num, p.X, p.Y);
    }

    /// <summary>
    /// Reports motion only in ButtonEvent mode while a button is held, and in AnyEvent mode always.
    /// Motion adds 32 to the button code, with 3 for no button. A report is sent only when the
    /// pointer enters a new cell.
    /// </summary>
    private void SendMouseMotion(MouseEventArgs a) {
        int num = 3;
        switch (a.Button) {
            case MouseButtons.Left:
                num = 0;
                break;

            case MouseButtons.Middle:
                num = 1;
                break;

            case MouseButtons.Right:
                num = 2;
                break;
        }
        switch (this.mouseTracking) {
            case CursorStyle.Off:
                return;

            case CursorStyle.Normal:
                return;

            case CursorStyle.Highlight:
                return;

            case CursorStyle.ButtonEvent:
                if (a.Button != MouseButtons.None) {
                    break;
                }
                return;

            case CursorStyle.AnyEvent:
                break;

            case CursorStyle.X10:
                return;

            default:
                return;
        }
        Point p = this.PointToCell(a.Location);
        if (p != this.lastMousePosition) {
            this.lastMousePosition = p;
            this.SendMouseReport(num + 0x20, p.X, p.Y);
        }
    }

    /// <summary>
    /// Builds the 6-byte report ESC [ M, button byte, column byte, row byte, with 0-based cells
    /// turned 1-based before encoding.
    /// </summary>
    private void SendMouseReport(int a, int c, int b) {
        byte[] buffer = new byte[] { 0x1b, 0x5b, 0x4d, EncodeMouseByte(a), EncodeMouseByte(c + 1), EncodeMouseByte(b + 1) };
        this.SendBytes(buffer, DataEventArgs.Mouse);
    }

    /// <summary>
    /// Handles local shortcuts (Shift+Insert paste, Ctrl+Insert copy, Shift+PageUp/PageDown scroll
    /// back when enabled) before sending the key to the host. When input is disabled, only the base
    /// handling runs.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs a) {
        if (!this.InputEnabled) {
            base.OnKeyDown(a);
            return;
        }
        if (!a.Alt) {
            if ((a.Shift && !a.Control) && (a.KeyCode == Keys.Insert)) {
                this.Paste();
                a.SuppressKeyPress = true;
                a.Handled = true;
                return;
            }
            if ((!a.Shift && a.Control) && (a.KeyCode == Keys.Insert)) {
                // Ctrl+Insert copies the selection and then still goes on to be sent to the host;
                // the warning dialog lets the user turn this notice off, and that choice is saved
                // to settings.
                if ((this.settings != null) && (this.settings.ShowCtrlInsertWarnings && (MessageBox.Show("The text is automatically copied to clipboard when you select it with your mouse. Ctrl-Insert will be now sent to remote computer.\nDo you want to keep being notified about this when you press Ctrl-Insert?", "Terminal", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No))) {
                    this.settings.ShowCtrlInsertWarnings = false;
                    this.settings.Save();
                }
                this.CopySelection(true);
            } else if ((this.settings != null) && this.settings.ShiftPageXXToScroll && a.Shift && !a.Control) {
                if ((a.KeyCode == Keys.Prior) || (a.KeyCode == Keys.Next)) {
                    if (a.KeyCode == Keys.Prior) {
                        // Scrolls the view back or forward by one screen of lines without sending
                        // anything.
                        this.ScrollRow -= this.visibleLines;
                    } else {
                        this.ScrollRow += this.visibleLines;
                    }
                    a.SuppressKeyPress = true;
                    a.Handled = true;
                    return;
                }
            }
        }
        base.OnKeyDown(a);
        // Every key goes to SendKey except Alt+F4 with no Ctrl or Shift, unless AllowAltKeys is
        // set.
        if ((((a.KeyCode != Keys.F4) || !a.Alt) || (a.Control || a.Shift)) || this.AllowAltKeys) {
            this.SendKey(a);
        }
    }

    /// <summary>
    /// Sends Alt+letter as ESC followed by the letter, and returns false when the setting to do so
    /// is off.
    /// </summary>
    public bool SendAltLetter(char a) {
        if (!this.settings.SendAltPlusLetterToSession) {
            return false;
        }
        this.SendText("\x001b" + a.ToString(), DataEventArgs.KeyCode);
        return true;
    }

    /// <summary>
    /// Looks up the escape sequence for a non-character key and sends it prefixed with ESC. The
    /// caller then suppresses the key's KeyPress, so it is not also sent as text. Modifiers are
    /// encoded as 1 + (Ctrl 4 | Alt 2 | Shift 1).
    /// </summary>
    public void SendKey(KeyEventArgs a) {
        if (this.keyTranslationEnabled && (this.keyMap != null)) {
            bool applicationKeypad = this.keyMap.IsKeypadKey(a.KeyCode, this.extendedKey);
            string val = this.keyMap.GetSequence(a.KeyCode, this.applicationKeypadMode, this.applicationCursorKeys, applicationKeypad);
            if (val != null) {
                val = val.Insert(0, "\x001b");
                int num = (a.Control ? 4 : 0) | (a.Alt ? 2 : 0) | (a.Shift ? 1 : 0);
                if (num != 0) {
                    int num2 = num + 1;
                    // A three-character ESC O x sequence is rewritten in CSI form with the
                    // modifier, e.g. Ctrl+Up as ESC O A becomes "ESC[1;5A". Any other sequence
                    // gets ";n" inserted before its last character, e.g. ESC[5~ with Shift becomes
                    // "ESC[5;2~".
                    if (((val.Length == 3) && (val[0] == '\x001b')) && (val[1] == 'O')) {
                        val = string.Format("\x001b[1;{0}{1}", num2, val[2]);
                    } else {
                        val = val.Insert(val.Length - 1, ";" + num2);
                    }
                }
                this.SendText(val, DataEventArgs.KeyCode);
                a.SuppressKeyPress = true;
            }
        }
    }

    protected override void WndProc(ref Message a) {
        if (a.Msg == 0x100) {
            // For message 0x100 bit 24 of LParam is recorded in extendedKey only while the base
            // processes the message, which is when OnKeyDown and SendKey run.
            this.extendedKey = (a.LParam.ToInt64() & 0x1000000) != 0;
            base.WndProc(ref a);
            this.extendedKey = false;
            return;
        }
        base.WndProc(ref a);
    }

    /// <summary>
    /// Sends typed characters as UTF-8 text, replacing Backspace with backspaceSequence and Enter
    /// with EnterSequence when these are set.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs a) {
        if (!this.InputEnabled) {
            base.OnKeyPress(a);
            return;
        }
        if ((a.KeyChar == '\b') && !string.IsNullOrEmpty(this.backspaceSequence)) {
            this.SendText(this.backspaceSequence, DataEventArgs.Text);
        }
        else if ((a.KeyChar == '\r') && (this.EnterSequence != null)) {
            this.SendText(this.EnterSequence, DataEventArgs.Text);
        }
        else {
            this.SendText(a.KeyChar.ToString(), DataEventArgs.Text);
        }
    }

    /// <summary>
    /// The state object captures the text and its source so the send can be posted to UiDispatcher
    /// and run later. Without a dispatcher, the text is encoded as UTF-8 and DataSent is raised at
    /// once. With no subscriber, nothing is sent.
    /// </summary>
    protected void SendText(string b, DataEventArgs a) {
        TextSendState obj2 = new TextSendState();
        obj2.owner = this;
        obj2.text = b;
        obj2.source = a;
        if (this.dataSent != null) {
            if (this.UiDispatcher != null) {
                this.UiDispatcher.PostInput(new ThreadStart(obj2.Send));
            }
            else {
                this.dataSent(this, Encoding.UTF8.GetBytes(obj2.text), obj2.source);
            }
        }
    }

    /// <summary>
    /// Same routing as SendText, for raw bytes such as mouse reports and control codes.
    /// </summary>
    protected void SendBytes(byte[] a, DataEventArgs b) {
        ByteSendState obj2 = new ByteSendState();
        obj2.owner = this;
        obj2.data = a;
        obj2.source = b;
        if (this.dataSent != null) {
            if (this.UiDispatcher != null) {
                this.UiDispatcher.PostInput(new ThreadStart(obj2.Send));
            }
            else {
                this.dataSent(this, obj2.data, obj2.source);
            }
        }
    }

    /// <summary>
    /// While mouse tracking is on, clicks inside the text area go to the host instead of making a
    /// selection. Outside it, or with tracking off, a middle click pastes and then runs the normal
    /// handling.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs a) {
        if ((this.mouseTracking != CursorStyle.Off) && this.TextArea.Contains(a.Location)) {
            this.SendMouseButton(a, true);
        } else {
            if (a.Button == MouseButtons.Middle) {
                this.Paste();
            }
            base.OnMouseDown(a);
        }
    }

    protected override void OnMouseMove(MouseEventArgs a) {
        if ((this.mouseTracking != CursorStyle.Off) && this.TextArea.Contains(a.Location)) {
            this.SendMouseMotion(a);
        } else {
            base.OnMouseMove(a);
        }
    }

    protected override void OnMouseUp(MouseEventArgs a) {
        if ((this.mouseTracking != CursorStyle.Off) && this.TextArea.Contains(a.Location)) {
            this.SendMouseButton(a, false);
        } else {
            base.OnMouseUp(a);
        }
    }

    /// <summary>
    /// Sends clipboard text to the host with every CR removed, so CRLF line ends arrive as LF. Any
    /// error is shown in a message box, not thrown.
    /// </summary>
    public override void Paste() {
        try {
            if (!this.InputEnabled) {
                base.Paste();
                return;
            }
            string text = ClipboardHelper.GetText(this.Handle);
            if (text != null) {
                text = text.Replace("\r", "");
                this.SendText(text, DataEventArgs.Paste);
            }
        } catch (Exception ex) {
            MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// The wheel is reported to the host when tracking is on. Otherwise, unless Alt is held, it can
    /// be set to send one Up or Down key sequence per wheel event, using the current keypad and
    /// cursor-key modes. In all other cases the view scrolls as usual.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs a) {
        if ((this.mouseTracking != CursorStyle.Off) && this.TextArea.Contains(a.Location)) {
            this.SendMouseWheel(a);
        } else if (((Control.ModifierKeys & Keys.Alt) != Keys.Alt) && ((this.settings != null) && this.settings.EmulateDirectionKeysWithMouseWheel)) {
            string val = this.keyMap.GetSequence((a.Delta < 0) ? Keys.Down : Keys.Up, this.applicationKeypadMode, this.applicationCursorKeys, false);
            if (val != null) {
                val = val.Insert(0, "\x001b");
                this.SendText(val, DataEventArgs.KeyCode);
            }
        } else {
            base.OnMouseWheel(a);
        }
    }

    /// <summary>
    /// Can be called from any thread. Text is appended under queueLock, and a UI-thread flush is
    /// posted only while fewer than MaxPendingInvokes posts are outstanding, which caps the
    /// BeginInvoke backlog during bursts. Anything not flushed by a post is picked up by the 200 ms
    /// flushTimer, which also covers calls made on the UI thread and failed BeginInvoke calls.
    /// </summary>
    public void EnqueueOutput(string a) {
        object lockObject = this.queueLock;
        Monitor.Enter(lockObject);
        try {
            this.queuedOutput = this.queuedOutput + a;
        }
        finally {
            Monitor.Exit(lockObject);
        }
        if (Interlocked.Increment(ref this.pendingInvokeCount) < MaxPendingInvokes) {
            try {
                if (this.InvokeRequired) {
                    this.BeginInvoke(new ThreadStart(this.FlushQueuedOutput));
                }
            }
            catch {
            }
        }
    }

    /// <summary>
    /// Takes all queued text under the lock and parses it after releasing it, so producers are not
    /// blocked while ProcessInput runs.
    /// </summary>
    private void FlushQueuedOutput() {
        object lockObject = this.queueLock;
        Monitor.Enter(lockObject);
        string a;
        try {
            a = this.queuedOutput;
            this.queuedOutput = null;
        }
        finally {
            Monitor.Exit(lockObject);
        }
        if (a != null) {
            this.ProcessInput(a);
        }
    }

    /// <summary>
    /// Clears the post counter so EnqueueOutput may post again, then drains whatever is queued.
    /// </summary>
    private void OnFlushTimerTick(object a, EventArgs b) {
        this.pendingInvokeCount = 0;
        this.FlushQueuedOutput();
    }

    /// <summary>
    /// Writes bytes to the open log file, if any, and flushes each write; I/O errors are ignored so
    /// logging never interrupts the session.
    /// </summary>
    public void WriteLog(byte[] c, int b, int a) {
        try {
            FileStream stream = this.logStream;
            if (stream != null) {
                stream.Write(c, b, a);
                stream.Flush();
            }
        }
        catch {
        }
    }

    /// <summary>
    /// A soft reset also turns mouse reporting off.
    /// </summary>
    public override void SoftReset() {
        base.SoftReset();
        this.MouseTracking = CursorStyle.Off;
    }

    /// <summary>
    /// Besides the base reset, drops queued output not yet parsed and any partial escape sequence,
    /// so nothing from before the reset is parsed after it.
    /// </summary>
    public override void FullReset() {
        base.FullReset();
        this.MouseTracking = CursorStyle.Off;
        object lockObject = this.queueLock;
        Monitor.Enter(lockObject);
        try {
            this.queuedOutput = null;
        }
        finally {
            Monitor.Exit(lockObject);
        }
        this.pendingInput = null;
    }

    /// <summary>
    /// When TranslateDialogKeys is set, keys the form would normally handle go to the host instead:
    /// Escape sends 27, Ctrl+A..Z send 1..26 (e.g. Ctrl+C sends 3), and F1-F12 go through
    /// OnKeyDown. Returning true marks the key as handled.
    /// </summary>
    protected override bool ProcessDialogKey(Keys a) {
        if (this.TranslateDialogKeys) {
            KeyEventArgs e = new KeyEventArgs(a);
            if ((!e.Control && !e.Shift) && (!e.Alt && (e.KeyCode == Keys.Escape))) {
                this.SendBytes(new byte[] { 27 }, DataEventArgs.KeyCode);
            }
            else if (e.Control && (!e.Alt && (!e.Shift && ((e.KeyCode >= Keys.A) && (e.KeyCode <= Keys.Z))))) {
                this.SendBytes(new byte[] { (byte) (1 + (e.KeyCode - Keys.A)) }, DataEventArgs.KeyCode);
            }
            else if ((e.KeyCode >= Keys.F1) && (e.KeyCode <= Keys.F12)) {
                this.OnKeyDown(e);
            }
            else {
                return base.ProcessDialogKey(a);
            }
            return true;
        }
        return base.ProcessDialogKey(a);
    }

    protected override void Dispose(bool a) {
        if (a && (this.components != null)) {
            this.components.Dispose();
        }
        base.Dispose(a);
    }

    /// <summary>
    /// The flush timer starts enabled and ticks every 200 ms for the control's whole life; it is
    /// disposed with components.
    /// </summary>
    private void InitializeComponent() {
        this.components = new Container();
        this.flushTimer = new System.Windows.Forms.Timer(this.components);
        base.SuspendLayout();
        this.flushTimer.Enabled = true;
        this.flushTimer.Interval = 200;
        this.flushTimer.Tick += new EventHandler(this.OnFlushTimerTick);
        base.AutoScaleDimensions = new SizeF(10f, 18f);
        base.HorizontalScrollBarVisible = true;
        base.Name = "TerminalEmulatorControl";
        base.ResumeLayout(false);
    }

    public bool ShowControlCodes { get; set; }

    public int MaxBufferLength { get; set; }

    [Category("Terminal")]
    public BeepMode BellMode { get; set; }

    [Category("Terminal")]
    public string BellWaveFile { get; set; }

    /// <summary>
    /// Builds an SGR foreground sequence, e.g. 1 gives "ESC[31m".
    /// </summary>
    public static string ColorSequence(int a) {
        return $"{(char) 0x1b}[{30 + a}m";
    }

    /// <summary>
    /// Wraps text in a color sequence and ResetSequence, e.g. Colorize("x", 2) gives "ESC[32m" +
    /// "x" + "ESC[0m".
    /// </summary>
    public static string Colorize(string a, int b) {
        return (ColorSequence(b) + a + ResetSequence);
    }

    /// <summary>
    /// When set, bells, screen-size notices and outgoing data are posted through this object; when
    /// null they run synchronously on the calling thread.
    /// </summary>
    public TerminalPortForwarder UiDispatcher { get; set; }

    public event TerminalDataHandler ScreenChanged {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this.screenChanged = (TerminalDataHandler) Delegate.Combine(this.screenChanged, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this.screenChanged = (TerminalDataHandler) Delegate.Remove(this.screenChanged, value);
        }
    }

    public bool AllowAltKeys { get; set; }

    protected override bool TextIndentDisabled =>
        false;

    protected virtual bool InputEnabled =>
        this.inputEnabled;

    public string EnterSequence { get; set; }

    public event InputEventHandler DataSent {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this.dataSent = (InputEventHandler) Delegate.Combine(this.dataSent, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this.dataSent = (InputEventHandler) Delegate.Remove(this.dataSent, value);
        }
    }

    /// <summary>
    /// Changing the mode resets motion de-duplication. While tracking is on, the arrow cursor is
    /// shown and the context menu is removed so right clicks reach the host; it is put back when
    /// tracking turns off.
    /// </summary>
    public CursorStyle MouseTracking {
        get =>
            this.mouseTracking;
        set {
            if (value != this.mouseTracking) {
                this.mouseTracking = value;
                this.Cursor = (value != CursorStyle.Off) ? Cursors.Arrow : Cursors.IBeam;
                this.lastMousePosition = new Point(-1);
                if (value == CursorStyle.Off) {
                    this.ContextMenuStrip = this.savedContextMenu;
                }
                else {
                    this.savedContextMenu = this.ContextMenuStrip;
                    this.ContextMenuStrip = null;
                }
            }
        }
    }

    /// <summary>
    /// Modifier bits for mouse reports: Shift 4, Alt 8, Ctrl 16. E.g. Shift+Ctrl with a left press
    /// gives button byte 20+32.
    /// </summary>
    private static int ModifierBits {
        get {
            int num = 0;
            if ((Control.ModifierKeys & Keys.Shift) != 0) {
                num |= 4;
            }
            if ((Control.ModifierKeys & Keys.Alt) != 0) {
                num |= 8;
            }
            if ((Control.ModifierKeys & Keys.Control) != 0) {
                num |= 0x10;
            }
            return num;
        }
    }

    public int TabWidth {
        get => this.tabSize;
        set => this.tabSize = value;
    }

    /// <summary>
    /// Closes any open log and, given a path, creates or truncates that file; passing null just
    /// closes the log. Other processes may read the file while it is open.
    /// </summary>
    public void OpenLog(string a) {
        if (this.logStream != null) {
            this.logStream.Dispose();
            this.logStream = null;
        }
        if (a != null) {
            this.logStream = File.Open(a, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        }
    }

    public int PaddingWidth { get; set; }

    public bool TranslateDialogKeys { get; set; }

    private void RaiseScreenChanged() {
        this.screenChanged(this, this.visibleColumns, this.visibleLines);
    }

    [DllImport("winmm.dll", EntryPoint="PlaySound", SetLastError=true)]
    private static extern bool PlaySound(string c, UIntPtr a, uint b);

    public static readonly string ResetSequence = $"{(char) 0x1b}[0m";
    public static readonly Color DefaultColor = Color.LightGray;

    /// <summary>
    /// Gathers what one escape sequence did and writes a single log line on Dispose. It prefers the
    /// result, then a warning with its detail, then the detail alone, and writes "???" if nothing
    /// was noted.
    /// </summary>
    internal class EscapeLogger : IDisposable {
        private string warning;
        private string result;
        private string detail;
        private string text;
        private int position;
        private TerminalEmulatorControl2 owner;

        public EscapeLogger(TerminalEmulatorControl2 a) {
            this.owner = a;
        }

        public void Dispose() {
            if (this.result != null) {
                this.owner.LogControlSequence("[ESC] " + this.result);
                return;
            }
            if (this.warning != null) {
                this.owner.LogControlSequence("[ESC] WARNING: " + this.warning + " (" + this.detail + " )");
                return;
            }
            if (this.detail != null) {
                this.owner.LogControlSequence(this.detail);
                return;
            }
            this.owner.LogControlSequence("???");
        }

        /// <summary>
        /// Stores the input text and the ESC position for this sequence.
        /// </summary>
        internal void Begin(string a, int b) {
            this.text = a;
            this.position = b;
        }

        internal void NoteResult(string a) {
            this.result = a;
        }

        internal void NoteWarning(string a) {
            this.warning = a;
        }

        internal void NoteDetail(string a) {
            this.detail = a;
        }
    }

    /// <summary>
    /// Holds one pending text send so it can be run later as a ThreadStart through UiDispatcher.
    /// </summary>
    private sealed class TextSendState {
        public TerminalEmulatorControl2 owner;
        public string text;
        public DataEventArgs source;

        internal void Send() {
            this.owner.dataSent(this.owner, Encoding.UTF8.GetBytes(this.text), this.source);
        }
    }

    /// <summary>
    /// Byte counterpart of TextSendState.
    /// </summary>
    private sealed class ByteSendState {
        public TerminalEmulatorControl2 owner;
        public byte[] data;
        public DataEventArgs source;

        internal void Send() {
            this.owner.dataSent(this.owner, this.data, this.source);
        }
    }

    public enum BeepMode {
        None = 0,
        [DisplayLabel("Default system beep")]
        SystemBeep = 1,
        [DisplayLabel("Beep through PC speaker")]
        ConsoleBeep = 2,
        [DisplayLabel("Custom")]
        WaveFile = 3,
    }

    public delegate void InputEventHandler(object c, byte[] b, DataEventArgs a);

    public delegate void TerminalDataHandler(TerminalEmulatorControl2 c, int b, int a);

    /// <summary>
    /// Values equal the DEC private mode numbers that select each mouse tracking mode, so SetMode
    /// can cast the mode number directly.
    /// </summary>
    public enum CursorStyle {
        Off = 0,
        X10 = 9,
        Normal = 1000,
        Highlight = 1001,
        ButtonEvent = 1002,
        AnyEvent = 1003,
    }

    /// <summary>
    /// Tells DataSent subscribers where outgoing data came from: typed text, key sequence, mouse
    /// report or paste.
    /// </summary>
    public enum DataEventArgs {
        Text = 0,
        KeyCode = 1,
        Mouse = 2,
        Paste = 3,
    }
}
