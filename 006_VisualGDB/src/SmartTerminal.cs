/*
 * Runs each typed command over an SSH session as its own channel, instead of holding one
 * interactive shell, while drawing and editing its own prompt in the document. A Prompt record
 * owns the prompt text and the editable input, and its PromptRegion converts between input offsets
 * and row/column positions across the wrapped prompt lines. Key handlers feed completion and
 * history popups that the host supplies through PopupRequested. On submit, "cd" and "export" are
 * handled locally. Other commands go through BuildCommandLine, which prefixes the client-side
 * working directory and exports, and the resulting channel's output and closure are posted through
 * a queue run by BeginInvoke, so the next prompt follows the flushed output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VisualTTY;
using TextPosition = TextBuffer.TextPosition;
using MeldeTia.Tools;

public partial class SmartTerminal : TerminalEmulatorControl2
{
    private TerminalHost manager;
    /// <summary>
    /// Last non-empty line printed by "pwd" at construction; used to expand a leading "~" in
    /// ChangeDirectory and to shorten paths in PromptPath.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Guards ShowWelcome so the greeting and first prompt are printed once.
    /// </summary>
    private bool sshShown;
    private Action<string> cwdChanged;
    private EventHandler<LineChangedEventArgs> lineChanged;
    private HashSet<string> autoLinkExtensions;
    /// <summary>
    /// Non-null only while the user is editing a command line; IsIdle, IsPrompting, HasPrompt and
    /// HasActivePrompt are all derived from it, and edits and caret moves are only confined to the
    /// prompt while it is set.
    /// </summary>
    private Prompt currentRecord;
    /// <summary>
    /// Session of the running command; its output is shown only while it is the value here, and
    /// user input and resizes are forwarded to it.
    /// </summary>
    private ChannelSession process;
    private string cwd;
    private EventHandler formExit;
    private CompletionMenu suggestions;
    private EventHandler<PopupRequest> formPopups;
    internal readonly ShellQuoting analyzer;
    private IItemPicker historyMenu;
    /// <summary>
    /// Commands submitted in this control, merged with the analyzer's saved history by
    /// Prompt.BuildHistory.
    /// </summary>
    private List<string> commandHistory = new List<string>();
    /// <summary>
    /// Variables set with "export NAME=value"; BuildCommandLine prepends them as assignments to
    /// every remote command, since each command runs in a fresh channel.
    /// </summary>
    private Dictionary<string, string> exportVars = new Dictionary<string, string>();
    private List<CommandLog> commandLogs = new List<CommandLog>();
    /// <summary>
    /// Actions waiting to run on the control's thread; every access is under a lock on the queue
    /// itself.
    /// </summary>
    private Queue<Action> taskQueue = new Queue<Action>();

    /// <summary>
    /// The "pwd" query must come first: its answer becomes both root and the starting cwd, and a
    /// non-null path replaces only cwd. With no answer the constructor throws before any UI setup.
    /// </summary>
    public SmartTerminal(TerminalHost m, string path = null)
    {
        this.manager = m;
        var responses = m.Session.SendCommand("pwd", true, null)?.Where(e => e != "")?.LastOrDefault();
        this.cwd = responses;
        this.root = responses;
        if (path != null)
            this.cwd = path;
        autoLinkExtensions = new HashSet<string>();
        // Extensions are separated by ';'; an unset setting still adds one empty entry to the set.
        foreach (var x in (manager.VTSettings.AutoLinkExtensions ?? "").Split(';'))
            autoLinkExtensions.Add(x);

        if (root == null)
        {
            throw new TerminalException("Failed to query home directory. Please try disabling virtual mode.");
        }

        // InitializeComponent reads PromptPath, so manager, cwd and root must already be assigned
        // here.
        InitializeComponent();
        // Size changes and raw input bytes go to the running command's session; with no command
        // running, process is null and both are ignored.
        this.TerminalSizeChanged += OnResponseSizeChanged;
        this.DataReceived += this.OnDataReceived;
        this.analyzer = m.ProvideAnalyzer();
    }

    public event Action<string> DirectoryChanged { add { cwdChanged = (Action<string>)Delegate.Combine(cwdChanged, value); } remove { cwdChanged = (Action<string>)Delegate.Remove(cwdChanged, value); } }
    public event EventHandler<LineChangedEventArgs> LineChanged { add { lineChanged = (EventHandler<LineChangedEventArgs>)Delegate.Combine(lineChanged, value); } remove { lineChanged = (EventHandler<LineChangedEventArgs>)Delegate.Remove(lineChanged, value); } }

    public void RaiseLineChanged(string text, int? start, int? end)
    {
        lineChanged?.Invoke(this, new LineChangedEventArgs {
            Text = text,
            End = end,
            Start = start});
    }

    private void OnDataReceived(object sender, byte[] buffer, DataEventArgs type)
    { process?.Send(buffer, type); }

    private void OnResponseSizeChanged(TerminalEmulatorControl2 sender, int width, int height)
    { process?.Resize(width, height); }

    /// <summary>
    /// Shortens cwd with "~" when it starts with root, then prefixes the host title. Example: root
    /// "/home/u" and cwd "/home/u/src" give "&lt;title&gt;:~/src". The test is a plain text prefix.
    /// </summary>
    private string PromptPath
    {
        get
        {
            var path = cwd ?? "";
            if (path.StartsWith(this.root))
            {
                path = "~" + path.Substring(root.Length);
            }
            return manager.TitleWithUserName + ":" + path;
        }
    }

    public bool IsAutoLinkExtension(string ext) => autoLinkExtensions?.Contains(ext) ?? false;

    private void InitializeComponent() { CurrentWorkingMode = PromptPath; }

    /// <summary>
    /// Expands "~", strips surrounding quote characters or unescapes "\ ", resolves the result
    /// against cwd and normalizes it. Example: cwd "/home/u" and dir "~/a\ b/" become "/home/u/a
    /// b/", then "/home/u/a b" after trimming.
    /// </summary>
    public void ChangeDirectory(string dir)
    {
        if (dir.StartsWith("~"))
            dir = root + dir.Substring(1);
        if (dir.StartsWith("\"") || dir.StartsWith("'"))
            dir = dir.Trim('\'', '"');
        else
            dir = dir.Replace("\\ ", " ");

        var path = PathHelper.Normalize(PathHelper.Combine(cwd, dir));
        // Trailing slashes are trimmed, except when that would leave nothing, so "/" stays "/".
        var pp = path.TrimEnd('/');
        if (pp.Length > 0)
            path = pp;

        int? code;
        // The remote "cd" checks that the directory exists; its output is echoed, and cwd changes
        // only on exit code 0.
        var result = manager.Session.Execute("cd \"" + path + "\"", out code, null) ?? new List<string>();
        foreach (var line in result)
        {
            ReceiveText(line);
        }
        if (code == 0)
        {
            cwd = path;
            cwdChanged?.Invoke(path);
        }
        else
        {
            // A failure with no output of its own still gets a red message; a missing exit code is
            // shown as -1.
            if (result.Count == 0)
            {
                ReceiveText(ColorizeText(string.Format("'cd {0}' exited with code {1}", path, code ?? -1), 1));
            }
        }
        // Every path ends with a fresh prompt.
        PrintPrompt();
    }

    protected override bool IsIdle => currentRecord == null;

    /// <summary>
    /// Starts a new Prompt on a new last line, with '#' for root and '$' otherwise, then rewraps
    /// and places the caret at the document end. One trailing blank line, such as the one
    /// ExitPromptMode appends, is removed first, so the prompt takes its place rather than
    /// following it.
    /// </summary>
    private void PrintPrompt()
    {
        ReadOffset = 0;
        if (Document.LineCount > 0 && Document.GetLine(Document.LineCount - 1).Trim() == "")
        {
            Document.RemoveLines(Document.LineCount - 1, 1);
        }
        var ch = '$';
        if (manager.IsRoot)
            ch = '#';
        // StartRow is the line count before the append, which is the index of the line the prompt
        // is about to occupy.
        currentRecord = new Prompt(this, Document.LineCount, $"{PromptPath}{ch} ");
        Document.AppendLine(currentRecord.PromptText);
        UpdateCurrentRecordLine();
        ResetLayout();
        MoveCaret(Document.End, TextBrowserControl.CaretDirection.Unspecified);
        CaretLocked = false;
    }

    protected override bool IsPrompting => currentRecord != null;

    public void ShowWelcome()
    {
        if (!sshShown)
        {
            ReceiveText("Welcome to Smart Terminal.");
            sshShown = true;
            PrintPrompt();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Looks up the styled cells of the visible line and returns the link of the cell under the
    /// point. Returns null when the line has no cells or the column falls outside them.
    /// </summary>
    ITerminalOptions.LinkInfo2 HitTestLink(int visibleLine, Point p)
    {
        ITerminalOptions.LinkData? line = Viewport?.Lines?.GetLine(visibleLine);
        var rects = line.GetValueOrDefault();
        if (rects.Cells != null)
        {
            var position = GetPositionAt(p, false);
            if (position.Column >= 0 && position.Column < rects.Cells.Length)
            {
                return rects.Cells[position.Column].Style.Link;
            }
        }
        return null;
    }

    /// <summary>
    /// Links that report IsClickable get a hand cursor and open on click; everything else falls
    /// back to the base behaviour.
    /// </summary>
    protected override TextBrowserControl.ClickTarget GetClickTargetAt(int visibleLine, Point p)
    {
        var link = HitTestLink(visibleLine, p);
        if (link != null && link.IsClickable)
        {
            return new TextBrowserControl.ClickTarget {
                HoverCursor = Cursors.Hand,
                OnClick = new Action(link.Open)
            };
        }
        return base.GetClickTargetAt(visibleLine, p);
    }
    /// <summary>
    /// True for any position at or after the prompt start; always false when no prompt is active.
    /// </summary>
    private bool IsPromptRecord(TextPosition h) => currentRecord != null && !TextPosition.IsBefore(h, currentRecord.Start);

    /// <summary>
    /// The prompt area is laid out correctly only when every line but the last is exactly
    /// visibleColumns long and the last is no longer. Example: with 80 columns, lines of 80, 80 and
    /// 17 are clean, while 80, 79 and 17 need rewrapping.
    /// </summary>
    private bool IsDirty
    {
        get
        {
            if (currentRecord == null)
                return false;
            for (int i = currentRecord.StartRow; i < Document.LineCount; i++)
            {
                var len = Document.GetLine(i).Length;
                var requireLF = i != Document.LineCount - 1;
                if (len > visibleColumns)
                {
                    return true;
                }
                else
                {
                    if (requireLF)
                    {
                        if (len != visibleColumns)
                            return true;
                    }
                }
            }
            return false;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        // The caret is saved as an input offset before the base resize reflows the lines, because
        // row/column positions no longer match afterwards.
        var anchorOffset = this.currentRecord?.Region?.CursorOffset;
        base.OnResize(e);
        if (!UpdateCurrentRecordLine(anchorOffset) && anchorOffset != null && this.currentRecord != null)
        {
            // If we don't have to update current record line, update offset here
            this.currentRecord.Region.CursorOffset = anchorOffset.Value;
        }
    }

    /// <summary>
    /// Edits starting inside the prompt are applied here when their end is also inside it, or when
    /// they come from post-render, so the input can be rewrapped and the history filter and
    /// completion menu can follow the edit. All other edits go to the base. The offsets are swapped
    /// if needed, so offset is never past to.
    /// </summary>
    public override void ReplaceRange(TextPosition s, TextPosition e, bool postRender, string t)
    {
        if (IsPromptRecord(s))
        {
            if (postRender || IsPromptRecord(e))
            {
                if (currentRecord != null)
                {
                    int offset = currentRecord.Region.OffsetOf(s);
                    int to;
                    if (postRender)
                        to = offset;
                    else
                        to = currentRecord.Region.OffsetOf(e);
                    if (to < offset)
                    {
                        var s1 = to;
                        to = offset;
                        offset = s1;
                    }
                    ApplyReplace(s, e, postRender, t);
                    UpdateCurrentRecordLine();
                    var filter = currentRecord?.Input;
                    historyMenu?.SetFilter(filter);
                    // The inserted length counts the text without CR and LF; when the menu returns
                    // true for the edit, it is disposed.
                    if (this.suggestions?.OnRecordEdited(filter, offset, to - offset, (t ?? "").Replace("\n", "").Replace("\r", "").Length) ?? false)
                    {
                        this.suggestions.Dispose();
                        this.suggestions = null;
                    }
                    return;
                }
            }
        }
        base.ReplaceRange(s, e, postRender, t);
    }

    /// <summary>
    /// Rebuilds the whole prompt area as prompt text plus input, cut into chunks of visibleColumns
    /// joined by "\n". Example: a 30-character prompt, 100 characters of input and 80 columns give
    /// lines of 80 and 50. Returns true only when a rewrap happened, which OnResize relies on.
    /// </summary>
    private bool UpdateCurrentRecordLine(int? anchorOffset = default)
    {
        if (!IsDirty)
            return false;

        var rec = currentRecord;
        var str = (rec?.PromptText ?? "") + rec?.Input;

        if (string.IsNullOrEmpty(str))
            return false;

        // The caret is kept as an input offset, because the rewrap moves every row/column position
        // after the prompt start.
        var beginOffset = anchorOffset ?? currentRecord.Region.CursorOffset;

        var builder = new System.Text.StringBuilder();
        var CharsPerLine = visibleColumns;
        for (int i = 0; i < str.Length;)
        {
            int len = Math.Min(str.Length - i, CharsPerLine);
            builder.Append(str.Substring(i, len));
            if (i + CharsPerLine < str.Length)
            {
                builder.Append("\n");
            }

            i += CharsPerLine;
        }
        // The range runs from the first prompt row to column 0 of one past the last line, so every
        // prompt line is replaced.
        ApplyReplace(new TextPosition(0, rec.StartRow), new TextPosition(0, Document.LineCount), false, builder.ToString());
        ResetLayout();
        rec.Region.CursorOffset = beginOffset;
        return true;
    }

    /// <summary>
    /// A click inside the prompt moves the caret there before the base handles the click.
    /// </summary>
    protected override void HandlePlainClick(Point pos)
    {
        if (currentRecord != null)
        {
            var pos1 = GetPositionAt(pos, true);
            if (pos1.IsValid && IsPromptRecord(pos1))
            {
                MoveCaret(pos1, TextBrowserControl.CaretDirection.Unspecified);
            }
        }
        base.HandlePlainClick(pos);
    }

    /// <summary>
    /// Moves one character at a time and keeps going while the characters on both sides of the
    /// offset are word characters, so the result stops at a word edge, clamped to 0 and
    /// command.Length. Example: in "ls foo", going left from 5 reaches 4 ('f','o'), then stops at 3
    /// (' ','f'); going right from 0 stops at 2.
    /// </summary>
    int GetNewTokenOffset(int offset, string command, bool left)
    {
        if (left)
        {
            do
            {
                offset--;
            }
            while (offset > 0 && (IsWordChar(command[offset - 1])
                && IsWordChar(command[offset])));
            if (offset < 0)
                offset = 0;
        }
        else
        {
            do
            {
                offset++;
            }
            while (offset > 0 && (offset < command.Length
                && (IsWordChar(command[offset - 1])
                && IsWordChar(command[offset]))));
            if (offset > command.Length)
                offset = command.Length;
        }
        return offset;
    }
    protected override TextPosition GetPositionAfterMove(CaretCommand actions, Keys modifier, TextPosition current, bool virtualMode = false)
    {
        // Line start and end moves are passed to the base as if Control were held.
        if (actions == CaretCommand.MoveLineStart || actions == CaretCommand.MoveLineEnd)
        {
            modifier |= Keys.Control;
        }
        var p = base.GetPositionAfterMove(actions, modifier, current, virtualMode);
        // Word moves inside the input use token boundaries instead, but only when the caret is
        // inside the input and not at its end.
        if (actions == CaretCommand.MoveWordLeft || actions == CaretCommand.MoveWordRight)
        {
            if (currentRecord != null)
            {
                var offset = currentRecord.Region.OffsetOf(current);
                var command = currentRecord?.Input;
                if (command != null && offset >= 0 && offset < command.Length)
                {
                    var newOffset = GetNewTokenOffset(offset, command, actions == CaretCommand.MoveWordLeft);
                    p = currentRecord.Region.PositionAt(newOffset);
                }
            }
        }
        var rec = currentRecord;
        // No move may go before the prompt start, so the caret never enters the prompt text or
        // earlier output.
        if (rec != null && TextPosition.IsBefore(p, rec.Start))
        {
            p = rec.Start;
        }
        return p;
    }

    protected override bool HasPrompt => currentRecord != null;

    public string CurrentDirectory => cwd;
    public SshConnectionWorker Session => manager.Session;
    public bool HasExports => exportVars.Count > 0;
    public string HomeDirectory => root;

    /// <summary>
    /// While prompting, each caret move also becomes the selection end.
    /// </summary>
    protected override void ApplyCaretMove(TextPosition position, TextBrowserControl.MoveOrigin origin, TextBrowserControl.CaretDirection direction = TextBrowserControl.CaretDirection.Unspecified)
    {
        base.ApplyCaretMove(position, origin, direction);
        if (currentRecord != null)
        {
            SetSelectionEnd(position);
        }
    }

    /// <summary>
    /// Selects from the end of the last line back to just after the prompt text, so only the input
    /// is selected; does nothing when no prompt is active.
    /// </summary>
    protected override void SelectAll()
    {
        if (currentRecord != null)
        {
            SetSelectionEnd(new TextPosition(Document.GetLine(Document.LineCount - 1).Length, Document.LineCount - 1));
            SetSelection(true, new TextPosition(currentRecord.PromptText.Length, currentRecord.StartRow));
        }
    }

    /// <summary>
    /// When the selection ends inside the prompt, dragging it above the prompt start is held at the
    /// prompt start.
    /// </summary>
    protected override void AdjustDragPosition(ref TextPosition position)
    {
        if (currentRecord != null && HasSelection && !TextPosition.IsBefore(SelectionEnd, currentRecord.Start) && TextPosition.IsBefore(position, currentRecord.Start))
        {
            position = currentRecord.Start;
        }
        base.AdjustDragPosition(ref position);
    }

    public event EventHandler EndRequested { add { formExit = (EventHandler)Delegate.Combine(formExit, value); } remove { formExit = (EventHandler)Delegate.Remove(formExit, value); } }

    /// <summary>
    /// Does nothing if a history or completion popup is already open or no prompt is active. Space
    /// triggers are dropped for commands marked SuppressAutoTriggers, and Option triggers are
    /// dropped for commands without options.
    /// </summary>
    private void RequestSuggestionBox(CompletionReason reason = CompletionReason.Slash)
    {
        if ((historyMenu?.IsOpen ?? false) || (suggestions?.IsOpen ?? false))
            return;
        var rec = currentRecord;
        if (rec == null)
            return;
        var commandLine = rec.Input;

        int column = rec.Region.CursorOffset;
        var currentCommand = analyzer.Commands?.LookupCommand(commandLine);
        if (reason == CompletionReason.Space)
        {
            if (currentCommand?.SuppressAutoTriggers == true)
                return;
        }
        else if (reason == CompletionReason.Option)
        {
            if (currentCommand?.Options == null)
                return;
        }

        var tokens = CompletionMenu.Tokenize(commandLine);
        // Finds the token whose Contains accepts the caret column; when none does, the token
        // before the caret is taken to be the last one.
        var selectedWordIndex = Enumerable.Range(0, tokens.Length).Select(i => (int?)i).FirstOrDefault(f => tokens[f.Value].Contains(column));
        int? previousCommandIndex = null;
        if (selectedWordIndex is int index)
        {
            previousCommandIndex = index - 1;
        }
        else
        {
            if (tokens.Length > 0)
                previousCommandIndex = tokens.Length - 1;
        }

        CompletionMenu.CompletionItem selected = default;
        if (selectedWordIndex is int p)
            selected = tokens[p];

        ParsingMode baseCmd;
        // The first word, or a word after "|", gets Default mode; arguments of "cd" get Full, and
        // other arguments get Incremental. Example: in "cat a | gr" with the caret in "gr", the
        // previous token is "|", so Default is chosen.
        if (tokens.Length > 0 && selectedWordIndex != 0 && !(previousCommandIndex is int prev && tokens[prev].Text == "|"))
        {
            if (tokens[0].Text == "cd")
                baseCmd = ParsingMode.Full;
            else
                baseCmd = ParsingMode.Incremental;

            // With the caret outside every token, an empty item at the end of the line is
            // completed.
            if (selected.Text == null)
                selected = new CompletionMenu.CompletionItem(commandLine, commandLine.Length, commandLine.Length);
        }
        else
        {
            baseCmd = ParsingMode.Default;
        }
        // The host handling PopupRequested supplies the picker; without one, no completion menu is
        // created.
        var e1 = new PopupRequest {
            ScreenPosition = PointToScreen(Point.Round(GetCharLocation(CaretPosition.Column, CaretPosition.Line))),
            LineHeight = LineHeight,
            Items = null,
            StatusText = "Loading suggestions..."
        };
        formPopups?.Invoke(this, e1);
        if (e1.Picker != null)
        {
            this.suggestions = new CompletionMenu(this, commandLine, baseCmd, selected, e1.Picker, reason == CompletionReason.Manual, currentCommand);
            this.suggestions.StateChanged += this.OnStateChanged;
        }
    }

    /// <summary>
    /// Writes the completed text and caret offset back into the input and submits it when the menu
    /// asks for execution.
    /// </summary>
    private void OnStateChanged(object sender, CompletionMenu.CompletionFinishedArgs e)
    {
        var region = currentRecord?.Region;
        if (region != null)
        {
            region.Text = e.Text;
            region.CursorOffset = e.CaretOffset;
        }
        if (e.Execute)
            this.Submit();
    }

    public VirtualTerminalSettings Settings => manager.VTSettings;

    /// <summary>
    /// Tab requests manual completion and is always swallowed; Enter submits.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        bool? indirectRequest = default;
        if (currentRecord != null)
        {
            switch (e.KeyChar)
            {
                case '\t':
                    if (suggestions?.IsOpen != true)
                    {
                        RequestSuggestionBox(CompletionReason.Manual);
                    }
                    e.Handled = true;
                    return;
                case '\r':
                    if (Submit())
                    {
                        e.Handled = true;
                        return;
                    }
                    break;
                default:
                    // Whether the caret is at a word start has to be read before the base inserts
                    // the character, because afterwards the caret sits past it.
                    if (e.KeyChar > ' ' && manager.VTSettings.CompletionTriggers.FirstCharacterInWord)
                        indirectRequest = currentRecord?.CursorAtWordStart;
                    break;
            }
            var completion = suggestions;
            // An open menu gets the key first; when it takes the key, the menu reference is
            // dropped, and space or slash may open a fresh one.
            if (completion?.IsOpen == true && completion.TryForward(e.KeyChar))
            {
                suggestions = null;
                e.Handled = true;
                switch (e.KeyChar)
                {
                    case ' ':
                        if (manager.VTSettings.CompletionTriggers.Space)
                            RequestSuggestionBox(CompletionReason.Space);
                        break;
                    case '/':
                        if (manager.VTSettings.CompletionTriggers.Slash)
                            RequestSuggestionBox(CompletionReason.Slash);
                        break;
                }
            }
            if (e.Handled)
                return;
        }

        // After the base has inserted the character, space and slash start completion when
        // enabled, and a character typed at a word start does too, with Option for '-' and Space
        // otherwise.
        base.OnKeyPress(e);

        if (currentRecord != null)
        {
            switch (e.KeyChar)
            {
                case ' ':
                    if (manager.VTSettings.CompletionTriggers.Space)
                        RequestSuggestionBox(CompletionReason.Space);
                    break;
                case '/':
                    if (manager.VTSettings.CompletionTriggers.Slash)
                        RequestSuggestionBox(CompletionReason.Slash);
                    break;
                case '\t':
                case '\n':
                case '\r':
                    break;
                default:
                    if (manager.VTSettings.CompletionTriggers.FirstCharacterInWord &&
                        indirectRequest == true)
                    {
                        RequestSuggestionBox(e.KeyChar == '-' ? CompletionReason.Option : CompletionReason.Space);
                    }
                    break;
            }
        }
    }

    public event EventHandler<PopupRequest> PopupRequested { add { formPopups = (EventHandler<PopupRequest>)Delegate.Combine(formPopups, value); } remove { formPopups = (EventHandler<PopupRequest>)Delegate.Remove(formPopups, value); } }

    /// <summary>
    /// The history picker, then the completion menu, may consume the key. If the menu reports Close
    /// for a key other than Return, a new completion is requested at once.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var c = suggestions;
        if ((this.historyMenu?.TryHandleKeyEvent(e) ?? false) || (c?.DoKeyDown(e) == true))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            var state = c?.CurrentState;
            if (state != null && state.Close && e.KeyCode != Keys.Return)
            {
                this.suggestions = null;
                RequestSuggestionBox(CompletionReason.Slash);
            }
            return;
        }
        else
        {
            // Escape closes all popups. Ctrl+L clears the screen and keeps the typed input, Ctrl+C
            // empties the input, Ctrl+D raises EndRequested, Ctrl+R opens history filtered by the
            // current input, and Ctrl+Space opens completion when enabled.
            if (currentRecord != null)
            {
                if (e.KeyCode == Keys.Escape)
                    this.CloseSuggestion();
                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.L:
                            if (currentRecord != null)
                            {
                                var text = currentRecord.Input;
                                ClearScreen();
                                PrintPrompt();
                                currentRecord?.SetInput(text);
                            }
                            break;
                        case Keys.C:
                            currentRecord?.SetInput("");
                            break;
                        case Keys.D:
                            formExit?.Invoke(this, EventArgs.Empty);
                            break;
                        case Keys.R:
                            var p = new PopupRequest {
                                ScreenPosition = PointToScreen(Point.Round(GetCharLocation(CaretPosition.Column, CaretPosition.Line))),
                                LineHeight = LineHeight,
                            };
                            p.Items = currentRecord.BuildHistory()?.Select(h => new PopupItem { Icon = VirtualTerminalPopupItemIcon.Command, Text = h })?.ToArray();
                            p.Title = "Command history";
                            p.Icon = VirtualTerminalPopupIcon.History;
                            formPopups?.Invoke(this, p);
                            this.historyMenu = p.Picker;
                            if (p.Picker != null)
                            {
                                p.Picker.ItemSelected += this.OnHistorySelected;
                            }
                            historyMenu?.SetFilter(currentRecord?.Input);
                            break;
                        case Keys.Space:
                            if (!manager.VTSettings.CompletionTriggers.CtrlSpace)
                                break;
                            this.RequestSuggestionBox(CompletionReason.Slash);
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            return;
                    }
                }
                else
                {
                    switch (e.KeyCode)
                    {
                        // Up and Down cycle the prompt's history instead of moving the caret.
                        case Keys.Up:
                        case Keys.Down:
                            currentRecord.Navigate(e.KeyCode == Keys.Up);
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                    }
                }
            }
        }
        base.OnKeyDown(e);
    }

    protected override bool HasActivePrompt => currentRecord != null;

    /// <summary>
    /// Clearing currentRecord first stops later edits from being treated as prompt edits. The
    /// appended empty line is where command output begins; it is scrolled to the top and the caret
    /// is locked there.
    /// </summary>
    private void ExitPromptMode()
    {
        currentRecord = null;
        Document.AppendLine("");
        CaretLocked = true;
        MoveCaret(new TextPosition(0, Document.LineCount - 1), TextBrowserControl.CaretDirection.Unspecified);
        Viewport.TopLine = Document.LineCount - 1;
        CaretCell = new Point(0, 0);
        this.UpdateCaret();
        RecalculateLayout();
        this.CloseSuggestion();
    }

    private void CloseSuggestion()
    {
        this.historyMenu?.Close();
        this.historyMenu = null;
        this.suggestions?.Dispose();
        this.suggestions = null;
    }

    /// <summary>
    /// Example: with cwd "/home/u", exports {A: "1"} and no wrapper, "make" becomes cd "/home/u"
    /// &amp;&amp; A=1 make. With the wrapper, the assignments and command are escaped inside the
    /// configured shell's -i -c "..." after the cd. Each export is prepended, so a later entry ends
    /// up further left.
    /// </summary>
    public string BuildCommandLine(string command, bool? wrap = default)
    {
        var workingDir = "cd \"" + this.cwd + "\" && ";
        var shellWrapper = wrap ?? this.manager.VTSettings.InteractiveModeWrapper;
        foreach (var x in exportVars)
        {
            command = x.Key + "=" + x.Value + " " + command;
        }
        if (shellWrapper)
            command = this.manager.VTSettings.DefaultShell + " -i -c \"" + ShellQuoting.EscapeArgument(command) + "\"";
        return workingDir + command;
    }

    public bool Submit()
    {
        return Execute(null);
    }

    /// <summary>
    /// A replacement line is first placed in the prompt; empty input only re-prompts. Returns false
    /// only when no prompt is active.
    /// </summary>
    public bool Execute(string replacedLine)
    {
        var rec = currentRecord;
        if (rec == null)
            return false;

        if (replacedLine != null)
        {
            rec.SetInput(replacedLine);
        }
        else
        {
            replacedLine = currentRecord?.Input;
        }

        if (string.IsNullOrEmpty(replacedLine))
        {
            PrintPrompt();
            return true;
        }

        // The prompt is left before the command runs, so its output goes below it.
        ExitPromptMode();
        try
        {
            commandHistory.Add(replacedLine);
            this.analyzer.AddCommand(replacedLine);
            // Only "cd " with a space is handled locally; ChangeDirectory prints the next prompt
            // itself.
            if (replacedLine.StartsWith("cd "))
            {
                var cd = replacedLine.Substring(2).Trim();
                this.ChangeDirectory(cd);
            }
            else if (replacedLine.StartsWith("export "))
            {
                // Example: "export A=1" gives "A=1", '=' at 1, so A maps to "1". "export A="
                // removes A, and text without '=' changes nothing.
                var exp = replacedLine.Substring(6).Trim();
                int eqpos = exp.IndexOf('=');
                if (eqpos != -1)
                {
                    var vn = exp.Substring(0, eqpos);
                    if (eqpos == exp.Length - 1)
                    {
                        exportVars.Remove(vn);
                    }
                    else
                    {
                        exportVars[vn] = exp.Substring(eqpos + 1);
                    }
                }
                PrintPrompt();
            }
            else
            {
                // Any other command runs in its own channel. The next prompt appears only when
                // that channel closes.
                var channel = this.manager.Session.OpenChannel(BuildCommandLine(replacedLine), ShellChannelType, SortOrder2.Unsorted);
                if (channel == null)
                    throw new Exception("Failed to open an SSH channel");
                // The log's start line is the empty line appended by ExitPromptMode.
                var rr = new CommandLog(this, replacedLine, this.cwd, Document.LineCount - 1);
                commandLogs.Add(rr);
                var session = new ChannelSession(channel, this, rr);
                this.process = session;
                // The lambda captures this session, so closing disposes the channel that produced
                // it even if process has changed.
                channel.Closed += new EventCallback(s => this.OnChannelClosed(replacedLine, session));
                channel.AutoIncSequence = true;
                channel.ResizeWindow(ScreenSize.Width, ScreenSize.Height, 0, 0);
            }
        }
        catch (Exception e)
        {
            // Errors, including a failed channel open, are shown in red, followed by a new prompt.
            ReceiveText(ColorizeText(e.Message, 1));
            PrintPrompt();
            return true;
        }
        return true;
    }

    /// <summary>
    /// No link source without a configured extension list; otherwise the running command's log
    /// provides it, and none exists between commands.
    /// </summary>
    internal override ITerminalOptions.LinkSource CreateHighlighter()
    {
        if (string.IsNullOrEmpty(this.Settings.AutoLinkExtensions))
            return null;
        return this.process?.log?.CreateLinkSource();
    }

    /// <summary>
    /// Only the post that finds the queue empty schedules a drain, so a burst of posts costs one
    /// BeginInvoke and runs in order.
    /// </summary>
    void PostTerminalAction(Action action)
    {
        lock (taskQueue)
        {
            bool first = taskQueue.Count == 0;
            taskQueue.Enqueue(action);
            if (first)
                this.BeginInvoke(new Action(ExcuteTask));
        }
    }
    /// <summary>
    /// The lock covers only the dequeue, so actions run unlocked and may post more. An exception
    /// from one action is discarded and the rest still run.
    /// </summary>
    void ExcuteTask()
    {
        while (true)
        {
            Action current;
            lock (taskQueue)
            {
                if (taskQueue.Count == 0)
                    return;
                current = taskQueue.Dequeue();
            }
            try
            {
                current();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Goes through the same queue as output, so output posted before the close is written before
    /// the flush and the new prompt.
    /// </summary>
    void OnChannelClosed(string command, ChannelSession session)
    {
        PostTerminalAction(() =>
        {
            session?.Dispose();
            this.FlushOutput();
            this.process = null;
            this.PrintPrompt();
        });
    }

    /// <summary>
    /// Return submits the chosen command; other modifiers only place it in the input.
    /// </summary>
    private void OnHistorySelected(PopupItem item, Keys modifiers)
    {
        currentRecord.SetInput(item.Text);
        if (modifiers == Keys.Return)
            Submit();
    }

    public class LineChangedEventArgs : EventArgs
    {
        public string Text;
        public int? Start;
        public int? End;
    }

    /// <summary>
    /// Treats the lines from startRow to the document end as one string. Offset 0 is the first
    /// character after the prompt text, and lines are joined without breaks because wrapping adds
    /// none.
    /// </summary>
    public class PromptRegion
    {
        private readonly SmartTerminal owner;
        private readonly int promptLength;
        private readonly int startRow;

        public TextPosition Start => PositionAt(0);

        public PromptRegion(SmartTerminal owner, int startRow, int promptLength)
        {
            this.owner = owner;
            this.promptLength = promptLength;
            this.startRow = startRow;
        }

        public string Text
        {
            get
            {
                var builder = new StringBuilder();
                var document = owner.Document;
                for (int line = startRow; line < document.LineCount; line++)
                {
                    builder.Append(document.GetLine(line));
                }
                // Line texts are joined as-is and the prompt characters dropped.
                return builder.ToString().Substring(promptLength);
            }
            set
            {
                var document = owner.Document;
                // Goes through the owner's ReplaceRange, so setting text also rewraps and notifies
                // completion.
                owner.ReplaceRange(Start, document.End, false, value ?? "");
            }
        }

        /// <summary>
        /// Example: prompt length 10 and position (5, startRow+1) with a first line of 80 give
        /// -10+80+5 = 75. Positions in the prompt text are negative, and rows before startRow give
        /// -1.
        /// </summary>
        public int OffsetOf(TextPosition position)
        {
            var document = owner.Document;
            int offset = -promptLength;
            for (int line = startRow; line < document.LineCount; line++)
            {
                int len = document.GetLine(line).Length;
                if (line == position.Line)
                    return offset + position.Column;
                offset += len;
            }
            return -1;
        }

        /// <summary>
        /// Example: offset 75 with prompt length 10 gives target 85; it is past the first line
        /// (0..80), and the second line starting at 80 gives column 5. A target at a line's end
        /// maps to the end of that line, not the start of the next. Negative or too-large offsets
        /// give the document end, which SetInput uses with -1.
        /// </summary>
        public TextPosition PositionAt(int offset)
        {
            if (offset >= 0)
            {
                int target = offset + promptLength;
                int lineStart = 0;
                for (int line = startRow; line < owner.Document.LineCount; line++)
                {
                    int len = owner.Document.GetLine(line).Length;
                    if (target >= lineStart && target <= lineStart + len)
                        return new TextPosition(target - lineStart, line);
                    lineStart += len;
                }
            }
            return owner.Document.End;
        }

        public int CursorOffset
        {
            get { return OffsetOf(owner.CaretPosition); }
            set { owner.MoveCaret(PositionAt(value), TextBrowserControl.CaretDirection.Unspecified); }
        }
    }

    /// <summary>
    /// One instance exists per prompt; its history snapshot is built lazily and lost when the next
    /// prompt is created.
    /// </summary>
    private class Prompt
    {
        public readonly PromptRegion Region;
        public readonly int StartRow;
        public readonly string PromptText;
        private readonly SmartTerminal owner;
        private List<string> history;
        private int historyIndex;

        public Prompt(SmartTerminal owner, int startRow, string promptText)
        {
            this.owner = owner;
            this.StartRow = startRow;
            this.Region = new PromptRegion(owner, startRow, promptText.Length);
            this.PromptText = promptText;
        }

        public TextPosition Start => Region.Start;

        public string Input => Region.Text;

        /// <summary>
        /// True at the start of the input or right after a space.
        /// </summary>
        public bool CursorAtWordStart
        {
            get
            {
                int offset = Region.OffsetOf(owner.CaretPosition);
                string input = Input;
                if (input != null && offset >= 0 && offset <= input.Length)
                {
                    if (offset == 0)
                        return true;
                    if (input[offset - 1] == ' ')
                        return true;
                }
                return false;
            }
        }

        public void SetInput(string text)
        {
            Region.Text = text;
            Region.CursorOffset = -1;
        }

        /// <summary>
        /// The first call snapshots history with the current input moved to slot 0, so cycling
        /// returns to it; later calls write a non-empty edited input back into its slot. Example:
        /// [cur, "make", "ls"]: Up gives "make", then "ls", then cur again; Down from cur gives
        /// "ls".
        /// </summary>
        public void Navigate(bool up)
        {
            string current = Input;
            if (history == null)
            {
                history = BuildHistory();
                history.Remove(current ?? "");
                history.Insert(0, current ?? "");
            }
            else if (historyIndex >= 0 && historyIndex < history.Count && !string.IsNullOrEmpty(current))
            {
                history[historyIndex] = current;
            }
            if (up)
            {
                if (++historyIndex >= history.Count)
                    historyIndex = 0;
            }
            else
            {
                if (--historyIndex < 0)
                    historyIndex = history.Count - 1;
            }
            try
            {
                SetInput(history[historyIndex]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saved history is followed by this session's commands, then reversed so the newest come
        /// first. Duplicates keep their newest position. Example: saved ["ls","make"] plus local
        /// ["ls"] gives ["ls","make"].
        /// </summary>
        internal List<string> BuildHistory()
        {
            string[] saved = owner.analyzer?.GetHistory();
            var result = new List<string>();
            var seen = new HashSet<string>();
            if (saved == null)
                saved = new string[0];
            foreach (var command in saved.Concat(owner.commandHistory).Reverse())
            {
                if (!seen.Contains(command))
                {
                    result.Add(command);
                    seen.Add(command);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Connects one command's channel to the terminal: output is decoded and posted to the control,
    /// and input and resizes go back to the channel.
    /// </summary>
    private class ChannelSession : IDisposable
    {
        private ISshChannel channel;
        private SmartTerminal owner;
        public readonly CommandLog log;
        private bool outputStarted;
        private Utf8Decoder decoder = new Utf8Decoder();

        public ChannelSession(ISshChannel channel, SmartTerminal owner, CommandLog log)
        {
            this.channel = channel;
            this.owner = owner;
            this.log = log;
            channel.DataReceived += new DataReceivedHandler(OnDataReceived);
        }

        private void OnDataReceived(object sender, byte[] data, int offset, int count, int reserved)
        {
            string text = decoder.Decode(data, offset, count);
            // CR/LF before the first real output is dropped, and chunks made only of it are
            // ignored.
            if (!outputStarted)
            {
                text = text.TrimStart('\r', '\n');
                if (text == "")
                    return;
                outputStarted = true;
            }
            // Output is written only while this session is still the current process.
            owner.PostTerminalAction(() =>
            {
                if (owner.process == this)
                    owner.ReceiveText(text);
            });
        }

        /// <summary>
        /// The event type is ignored; bytes go straight to the channel's input stream.
        /// </summary>
        public void Send(byte[] data, DataEventArgs type)
        {
            channel.InputStream.Write(data, 0, data.Length);
        }

        public void Resize(int width, int height)
        {
            channel.ResizeWindow(width, height, 0, 0);
        }

        public void Dispose()
        {
            channel.Dispose();
        }
    }

    /// <summary>
    /// Slash is the default and is used for explicit requests, Space and Option are checked against
    /// the command in RequestSuggestionBox, and Manual is passed to the menu as a flag.
    /// </summary>
    private enum CompletionReason
    {
        Slash = 0,
        Space = 1,
        Option = 2,
        Manual = 3,
    }
}
