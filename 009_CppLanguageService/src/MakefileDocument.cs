/*
 * Parses a makefile into a list of typed logical lines (comment or blank, directive, assignment,
 * rule, recipe, plain text) so callers can read, set, append and insert variable assignments and
 * then write the text back out. The constructor joins backslash-continued physical lines, tests
 * each logical line against the kinds in a fixed order, and tracks whether a rule was just seen so
 * that only lines after a rule can become recipes. Each MakefileLine keeps its own
 * StartLine..EndLine physical range. Lookups turn a physical line number into a list index through
 * IndexOfLineAt, and InsertLine shifts every later range by one. ToString rebuilds the text by
 * joining each line's text with CRLF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


public class MakefileDocument
{
    public readonly string FilePath;
    private const string CommentMarker = "#";
    /// <summary>
    /// Used to join the physical lines of a continued line, to end each line in ToString, and to
    /// split text in GetPhysicalLine. Continued lines are therefore stored with CRLF whatever line
    /// ending the file used.
    /// </summary>
    private const string NewLine = "\r\n";

    /// <summary>
    /// Returns the end line of the last logical line, or 0 for an empty list, so an empty document
    /// and a one-line document both report 0.
    /// </summary>
    public int LastLineNumber
    {
        get
        {
            if (Lines == null || Lines.Count == 0)
                return 0;
            return Lines[Lines.Count - 1].EndLine;
        }
    }

    /// <summary>
    /// The constructor builds this list in physical-line order. IndexOfLineAt and InsertLine rely
    /// on that order when they search and shift ranges.
    /// </summary>
    internal List<MakefileLine> Lines = new List<MakefileLine>();
    /// <summary>
    /// The character that marks a recipe line. A .RECIPEPREFIX assignment replaces it with the
    /// first character of the trimmed value, and an empty value restores tab.
    /// </summary>
    private string _RecipePrefix = "\t";

    public MakefileDocument(string filePath)
    {
        FilePath = filePath;
        // ReadAllLines runs outside the try, so a missing or unreadable file makes the constructor
        // throw instead of producing an empty document.
        string[] lines = File.ReadAllLines(filePath);
        try
        {
            bool afterRule = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string text;
                int startLine = i;
                i = MakefileLine.ReadContinuedLine(startLine, ref lines, out text);
                // The order of tests matters: comment or blank comes before directive, directive
                // before assignment, and assignment before rule. So 'X := y' becomes an assignment
                // even though it contains a colon.
                if (CommentLine.IsCommentOrBlank(text))
                {
                    Lines.Add(new CommentLine(text, startLine, i));
                }
                else if (DirectiveLine.IsDirectiveLine(text))
                {
                    Lines.Add(new DirectiveLine(text, startLine, i));
                }
                else if (AssignmentLine.IsAssignment(text))
                {
                    AssignmentLine assignment = new AssignmentLine(text, startLine, i);
                    Lines.Add(assignment);
                    // An assignment or a plain text line ends the recipe block. Comment and
                    // directive lines leave afterRule as it is, so recipes may continue past them.
                    afterRule = false;
                    if (assignment.Name == ".RECIPEPREFIX")
                    {
                        string prefix = assignment.GetValue().TrimStart();
                        _RecipePrefix = prefix.Length > 0 ? prefix[0].ToString() : "\t";
                    }
                }
                else if (RuleLine.IsDefinitionLine(text))
                {
                    Lines.Add(new RuleLine(text, startLine, i));
                    afterRule = true;
                }
                else if (afterRule && RecipeLine.IsRecipeLine(text, _RecipePrefix))
                {
                    Lines.Add(new RecipeLine(text, startLine, i));
                }
                else
                {
                    Lines.Add(new TextLine(text, startLine, i));
                    afterRule = false;
                }
            }
        }
        catch
        {
            for (int i = Lines.Count > 0 ? LastLineNumber + 1 : 0; i < lines.Length; i++)
                Lines.Add(new TextLine(lines[i], i, i));
        }
    }

    /// <summary>
    /// Wraps the given list without copying it, so edits made through this document change the
    /// caller's list.
    /// </summary>
    public MakefileDocument(List<MakefileLine> lines, string filePath)
    {
        Lines = lines;
        FilePath = filePath;
    }

    /// <summary>
    /// Appends CRLF after every line, including the last, so the output always ends with CRLF.
    /// </summary>
    public override string ToString()
    {
        string result = "";
        foreach (MakefileLine line in Lines)
        {
            result = result + line.ToString() + NewLine;
        }
        return result;
    }

    /// <summary>
    /// Turns a physical line number into an index in Lines. The search starts at index lineNumber
    /// because a logical line never spans fewer than one physical line, so its index can never be
    /// greater than its line number. A number past the last physical line maps to Lines.Count,
    /// which means append.
    /// </summary>
    protected int IndexOfLineAt(int lineNumber)
    {
        // For an empty list every number maps to index 0. InsertLine treats that case as the first
        // insertion.
        if (Lines.Count == 0)
            return 0;
        if (lineNumber > LastLineNumber)
            return Lines.Count;
        // Scans backward from index min(lineNumber, Count - 1) to the first line whose range
        // contains lineNumber.
        for (int i = Math.Min(lineNumber, Lines.Count - 1); i >= 0; i--)
        {
            if (Lines[i].StartLine <= lineNumber && Lines[i].EndLine >= lineNumber)
                return i;
        }
        // Reached when no range covers lineNumber. For example, a negative number makes the loop
        // start at -1, so it never runs and 0 is returned.
        return 0;
    }

    /// <summary>
    /// Reads values across the whole document. ASFLAGS falls back to AFLAGS, and LDFLAGS to LFLAGS,
    /// only when the first name has no assignment at all; an empty assignment counts as found. A
    /// name with no assignment yields null.
    /// </summary>
    public void GetCompileFlags(out string cFlags, out string asFlags, out string ldFlags)
    {
        cFlags = GetVariableValue("CFLAGS", 0, -1);
        asFlags = GetVariableValue("ASFLAGS", 0, -1);
        if (asFlags == null)
            asFlags = GetVariableValue("AFLAGS", 0, -1);
        ldFlags = GetVariableValue("LDFLAGS", 0, -1);
        if (ldFlags == null)
            ldFlags = GetVariableValue("LFLAGS", 0, -1);
    }

    /// <summary>
    /// If the variable already has an assignment, SetVariableWithOperator replaces its value. The
    /// += operator is written only when a new line is added at the end.
    /// </summary>
    public void AppendVariable(string name, string value)
    {
        SetVariableWithOperator(name, value, AssignmentOperator.Append);
    }

    /// <summary>
    /// Joins words with the separator and passes the result to AppendVariable. A null array does
    /// nothing, and an empty array produces an empty value.
    /// </summary>
    protected void AppendWordList(string name, string[] words, string separator = " ")
    {
        if (words == null)
            return;
        string value = string.Join(separator, words);
        AppendVariable(name, value);
    }

    /// <summary>
    /// True only when value exactly matches one of five $(...) references. No trimming is done
    /// first.
    /// </summary>
    protected bool IsBuildTarget(string value)
    {
        return value == "$(BUILD_SHARED_LIBRARY)" || value == "$(BUILD_STATIC_LIBRARY)" || value == "$(PREBUILT_SHARED_LIBRARY)" || value == "$(PREBUILT_STATIC_LIBRARY)" || value == "$(BUILD_EXECUTABLE)";
    }

    /// <summary>
    /// Same as SetVariableWithOperator, except that a newly added line always uses :=. A null value
    /// is ignored.
    /// </summary>
    protected void SetSimpleVariable(string name, string value)
    {
        if (value == null)
            return;
        if (!TrySetVariable(name, value, 0, -1))
            InsertLine(new AssignmentLine(name, value, AssignmentOperator.Immediate, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
    }

    public string[] GetVariableWords(string name, string separator = " ", int startLine = 0, int endLine = -1)
    {
        string value = GetVariableValue(name, startLine, endLine);
        if (value == null)
            return null;
        // First, each backslash-CRLF continuation and the whitespace around it is replaced by the
        // separator. '$' is doubled because it is special in Regex replacement strings. The result
        // is then split on the separator and empty pieces are dropped. Example: the value a.c, a
        // backslash, CRLF, then an indented b.c gives [a.c, b.c].
        return Regex.Replace(value, @"\s*\\\r\n\s*", separator.Replace("$", "$$")).Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns the value of the first assignment to name whose index lies in [first, last);
    /// startLine 0 and endLine -1 mean the whole document. endLine is exclusive, so the line
    /// containing it is not searched. Here name is compared as given, without the Trim that the
    /// setters apply.
    /// </summary>
    public string GetVariableValue(string name, int startLine = 0, int endLine = -1)
    {
        int first = 0;
        if (startLine > 0)
            first = IndexOfLineAt(startLine);
        int last = Lines.Count;
        if (endLine >= 0)
            last = IndexOfLineAt(endLine);
        for (int i = first; i < last; i++)
        {
            AssignmentLine assignment = Lines[i] as AssignmentLine;
            if (assignment != null && assignment.Name == name)
                return assignment.GetValue();
        }
        return null;
    }

    /// <summary>
    /// Only updates an existing assignment. Returns false and adds nothing when words is null or
    /// name has no assignment in range.
    /// </summary>
    public bool SetVariableFromWords(string name, string[] words, string separator = " ", int startLine = 0, int endLine = -1)
    {
        if (words == null)
            return false;
        string value = string.Join(separator, words);
        return TrySetVariable(name, value, startLine, endLine);
    }

    /// <summary>
    /// Appends the separator and value to the first matching assignment in range. Example: SRC =
    /// a.c with value b.c becomes SRC = a.c b.c. An empty existing value yields " b.c", which
    /// SetValue trims to "b.c".
    /// </summary>
    public bool TryAppendToVariable(string name, string value, int startLine = 0, int endLine = -1, string separator = " ")
    {
        int first = 0;
        if (startLine > 0)
            first = IndexOfLineAt(startLine);
        int last = Lines.Count;
        if (endLine >= 0)
            last = IndexOfLineAt(endLine);
        for (int i = first; i < last; i++)
        {
            AssignmentLine assignment = Lines[i] as AssignmentLine;
            // The search name is trimmed to match stored names, which were trimmed when parsed.
            if (assignment != null && assignment.Name == name.Trim())
            {
                assignment.SetValue(assignment.GetValue() + separator + value);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the value of the first matching assignment in range and rebuilds that line's text.
    /// Later assignments to the same name are left unchanged.
    /// </summary>
    public bool TrySetVariable(string name, string value, int startLine = 0, int endLine = -1)
    {
        int first = 0;
        if (startLine > 0)
            first = IndexOfLineAt(startLine);
        int last = Lines.Count;
        if (endLine >= 0)
            last = IndexOfLineAt(endLine);
        for (int i = first; i < last; i++)
        {
            AssignmentLine assignment = Lines[i] as AssignmentLine;
            if (assignment != null && assignment.Name == name.Trim())
            {
                assignment.SetValue(value);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null name or a null value does nothing.
    /// </summary>
    public void SetVariableWithOperator(string name, string value, AssignmentOperator op)
    {
        if (value == null || name == null)
            return;
        if (!TrySetVariable(name, value, 0, -1))
            InsertLine(new AssignmentLine(name, value, op, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
    }

    protected void AddLineAtEnd(MakefileLine line)
    {
        InsertLine(line, LastLineNumber + 1);
    }

    /// <summary>
    /// Places line so that it starts at physical lineNumber, ahead of whatever line currently
    /// covers that number. The new line always gets a one-line range, and every later line moves
    /// down by exactly one.
    /// </summary>
    protected void InsertLine(MakefileLine line, int lineNumber)
    {
        int index = IndexOfLineAt(lineNumber);
        // When the document is empty, a generated-by header comment is put first. The new line
        // then lands at index 1 on physical line lineNumber + 1.
        if (index == 0 && Lines.Count == 0)
        {
            Lines.Insert(0, new CommentLine("# Generated by VisualGDB", 0, 0));
            index++;
            lineNumber++;
        }
        line.StartLine = lineNumber;
        line.EndLine = lineNumber;
        Lines.Insert(index, line);
        for (int i = index + 1; i < Lines.Count; i++)
        {
            Lines[i].StartLine++;
            Lines[i].EndLine++;
        }
    }

    /// <summary>
    /// Searches backward, from the line containing lineNumber to the start, for a line whose text
    /// begins with prefix, and returns its StartLine or -1. On an empty list IndexOfLineAt gives 0
    /// and Math.Min(0, -1) is -1, so the loop is skipped and -1 is returned.
    /// </summary>
    public int FindLineNumberOfPrefix(string prefix, int lineNumber = 0)
    {
        lineNumber = IndexOfLineAt(lineNumber);
        for (int i = Math.Min(lineNumber, Lines.Count - 1); i >= 0; i--)
        {
            if (Lines[i].ToString().StartsWith(prefix))
                return Lines[i].StartLine;
        }
        return -1;
    }

    public enum DirectiveKind
    {
        /// <summary>
        /// The order matters: TryParseDirective and the DirectiveLine constructor walk
        /// Enum.GetValues in this order, which follows the implicit values.
        /// </summary>
        None, IfEq, IfNotEq, IfDef, IfNDef, Else, EndIf, Undefine, Define, EndDef, IncludeOptional, SInclude, Include, Override, Export, Unexport 
    }

    public enum AssignmentOperator
    {
        Unconditional, //=
        Append, //+=
        IfUnset, //?=
        Immediate //:=
    }

    #region Static methods
    public static string GetOperatorText(AssignmentOperator op)
    {
        switch (op)
        {
            case AssignmentOperator.Unconditional:
                return "=";
            case AssignmentOperator.Append:
                return "+=";
            case AssignmentOperator.IfUnset:
                return "?=";
            case AssignmentOperator.Immediate:
                return ":=";
            default:
                return "=";
        }
    }

    /// <summary>
    /// None, or any value not listed, gives an empty keyword.
    /// </summary>
    public static string GetDirectiveKeyword(DirectiveKind directive)
    {
        switch (directive)
        {
            case DirectiveKind.IfEq:
                return "ifeq";
            case DirectiveKind.IfNotEq:
                return "ifneq";
            case DirectiveKind.IfDef:
                return "ifdef";
            case DirectiveKind.IfNDef:
                return "ifndef";
            case DirectiveKind.Else:
                return "else";
            case DirectiveKind.EndIf:
                return "endif";
            case DirectiveKind.Define:
                return "define";
            case DirectiveKind.Undefine:
                return "undefine";
            case DirectiveKind.EndDef:
                return "endef";
            case DirectiveKind.Include:
                return "include";
            case DirectiveKind.IncludeOptional:
                return "-include";
            case DirectiveKind.SInclude:
                return "sinclude";
            case DirectiveKind.Override:
                return "override";
            case DirectiveKind.Export:
                return "export";
            case DirectiveKind.Unexport:
                return "unexport";
            default:
                return "";
        }
    }

    /// <summary>
    /// Only endif, endef and else are standalone keywords. Every other kind, None included, must be
    /// followed by a space and an argument.
    /// </summary>
    public static bool IsArgumentDirective(DirectiveKind directive)
    {
        switch (directive)
        {
            case DirectiveKind.EndIf:
            case DirectiveKind.EndDef:
                return false;
            case DirectiveKind.Else:
                return false;
            default:
                return true;
        }
    }

    #endregion

    /// <summary>
    /// Base class for every line kind. Setting Text splits the raw text into Indent, Code and
    /// Comment, and the derived constructors parse Code further.
    /// </summary>
    public abstract class MakefileLine
    {
        const string EscapeNewLine = "\\";
        protected string RawText;
        public string Code;
        public string Comment;
        public int StartLine;
        public int EndLine;

        /// <summary>
        /// A null value is stored as "". Leading whitespace goes into Indent first, and only then
        /// is the comment split off the remainder, leaving Code.
        /// </summary>
        public string Text 
        { 
            get 
            { 
                return RawText; 
            } 
            set 
            { 
                RawText = value != null ? value : "";
                Indent = SplitLeadingWhitespace(RawText, out Code);
                Comment = SplitComment(Code, out Code);
            } 
        }
        public string Indent = "";    

        /// <summary>
        /// Text is assigned last so that derived constructors can read Code, Indent and Comment as
        /// soon as base() returns.
        /// </summary>
        public MakefileLine(string text, int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;          
            Text = text;
        }

        /// <summary>
        /// Leaves RawText null, so ToString falls back to BuildText until Text is set.
        /// </summary>
        public MakefileLine(int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;          
        }


        /// <summary>
        /// Returns one physical line of this logical line. The result is null when lineNumber lies
        /// outside StartLine..EndLine, the whole text for a one-line range, and otherwise the
        /// CRLF-separated piece at offset lineNumber - StartLine. Example: range 4..6 with
        /// lineNumber 5 gives the second piece.
        /// </summary>
        public string GetPhysicalLine(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber < StartLine || lineNumber > EndLine || RawText == null)
                return null;
            if (StartLine == EndLine)
                return RawText;//inline string may contain new lines

            string[] lines = RawText.Split(new[] { NewLine }, StringSplitOptions.None);

            if (lineNumber - StartLine >= lines.Length)
                return null;
            return lines[lineNumber - StartLine];
        }

        public bool MatchesPrefix(string text)
        {
            return ToString().StartsWith(text);
        }

        #region Virtual members
        protected virtual string BuildText()
        {
            return Indent + Code + BuildCommentSuffix();
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Returns the leading whitespace and puts the remainder in rest. Input that is all
        /// whitespace returns the whole text, with rest empty. Null or empty input returns "" and
        /// leaves rest unchanged. Example: tab, space, x gives tab-space and x.
        /// </summary>
        public static string SplitLeadingWhitespace(string text, out string rest)
        {
            string begin = "";
            rest = text;

            if (string.IsNullOrEmpty(text))
                return begin;

            rest = text.TrimStart();
            if (rest.Length == 0)
            {
                begin = text;
            }
            else if (rest.Length < text.Length)
            {
                if(text.IndexOf(rest) >=0)
                    begin = text.Substring(0, text.Length - rest.Length);
            }

            return begin;
        }

        /// <summary>
        /// Mirror of SplitLeadingWhitespace for the end of the text. Example: 'abc' followed by two
        /// spaces gives the two spaces, with rest 'abc'.
        /// </summary>
        public static string SplitTrailingWhitespace(string text, out string rest)
        {
            string end = "";
            rest = text;

            if (string.IsNullOrEmpty(text))
                return end;

            rest = text.TrimEnd();
            if (rest.Length == 0)
            {
                end = text;
            }
            else if (rest.Length < text.Length)
            {
                end = text.Substring(rest.Length);
            }
            return end;
        }

        /// <summary>
        /// Being static, this method is hidden, not overridden, by RuleLine.IsDefinitionLine. The
        /// document constructor calls RuleLine's version explicitly.
        /// </summary>
        public static bool IsDefinitionLine(string value)
        {
            return false;
        }

        /// <summary>
        /// Whitespace after the backslash is ignored here. ReadContinuedLine and ReadLogicalLine
        /// instead test the raw end of the line.
        /// </summary>
        protected static bool EndsWithLineContinuation(string value)
        {
            return value.TrimEnd().EndsWith(EscapeNewLine);
        }

        /// <summary>
        /// Finds the logical line that contains physical line lineIndex in a token source. It walks
        /// back to the first line of the continuation, then walks forward and joins the lines with
        /// CRLF into text. firstLineIndex receives the first physical line, and the return value is
        /// the last one. Advance(n) is called before reading line n, and its result is used as that
        /// line's length.
        /// </summary>
        public static int ReadLogicalLine(int lineIndex, ITokenSource source, ref string text, out int firstLineIndex)
        {           
            int lastLineIndex = lineIndex;
            firstLineIndex = lineIndex;
            int count = source.Count;
            int length;
            string currentLine = text;
            string originalText = text;
            bool hasEscLine = false;

            // Backward pass: each earlier line that ends in a backslash moves the start up by one,
            // and the pass stops at the first earlier line that does not.
            while (lineIndex - 1 >= 0)
            {
                length = source.Advance(lineIndex - 1);
                if (!source.GetTextFor(SourceRange.FromBounds(lineIndex - 1, 0, lineIndex - 1, length)).EndsWith(EscapeNewLine))
                    break;
                hasEscLine = true;
                lineIndex--;
            }

            // When earlier lines continue into lineIndex, the join restarts from the first of
            // them, read back from the source. lineIndex is set one below it so the branches in
            // the forward loop can tell this case from the one with no earlier continuation.
            if (hasEscLine)
            {
                firstLineIndex = lineIndex;
                lineIndex--;
                length = source.Advance(firstLineIndex);
                currentLine = source.GetTextFor(SourceRange.FromBounds(firstLineIndex, 0, firstLineIndex, length));
                lastLineIndex = firstLineIndex;
            }

            // Forward pass: the first iteration seeds text, with the caller's text or the re-read
            // first line. Later iterations add the line just passed after a CRLF. The loop also
            // stops at the source's last line.
            while (lastLineIndex + 1 < count && currentLine.EndsWith(EscapeNewLine))
            {
                if (lineIndex == lastLineIndex && lineIndex == firstLineIndex)
                    text = originalText;
                else if (lineIndex == lastLineIndex)
                    text = text + NewLine + originalText;
                else if (firstLineIndex == lastLineIndex)
                    text = currentLine;
                else
                    text = text + NewLine + currentLine;

                lastLineIndex++;
                length = source.Advance(lastLineIndex);
                currentLine = source.GetTextFor(SourceRange.FromBounds(lastLineIndex, 0, lastLineIndex, length));
            }

            // Adds the line that ends the continuation, which has no trailing backslash, after the
            // last one joined.
            if(text.EndsWith(EscapeNewLine) && !currentLine.EndsWith(EscapeNewLine))
                text = text + NewLine + currentLine;
 
            return lastLineIndex;
        }

        /// <summary>
        /// String-array version used by the document constructor. Starting at lineIdx, it keeps
        /// adding the next line after a CRLF while the current one ends in a raw backslash, stops
        /// at the end of the array, and returns the last index consumed.
        /// </summary>
        public static int ReadContinuedLine(int lineIdx, ref string[] lines, out string text)
        {           
            text = lines[lineIdx];

            int lastLine = lineIdx;
            while (lastLine + 1 < lines.Length && lines[lastLine].EndsWith(EscapeNewLine))
            {
                lastLine++;
                text = text + NewLine + lines[lastLine];
            }
            return lastLine;
        }

        /// <summary>
        /// A null Comment means no comment. An empty Comment still writes a bare '#'.
        /// </summary>
        protected string BuildCommentSuffix()
        {
            if (Comment == null)
                return "";
            return CommentMarker + Comment;
        }

        /// <summary>
        /// Splits at the first '#' that is not escaped by an odd number of backslashes. mainValue
        /// gets the text before it, and the return value is the text after it without the '#', or
        /// null when there is none. Example: a, backslash, #b # c gives mainValue a\#b plus a space
        /// and comment ' c'.
        /// </summary>
        protected static string SplitComment(string value, out string mainValue)
        {
            string comment = null;

            int idx = value.IndexOf(CommentMarker);
            // A '#' at index 0 skips the escape check, since nothing can come before it.
            if (idx > 0)
            {
                int escCounter = 0;
                int i = idx;
                // When no unescaped '#' follows, IndexOf returns -1. That ends the loop with idx
                // at -1, so the whole value is treated as code.
                while (i >= 0 && i < value.Length)
                {
                    while (i > 0 && value[i - 1] == '\\')
                    {
                        escCounter++;
                        i--;
                    }

                    if (escCounter % 2 == 0)
                    {
                        break;
                    }

                    escCounter = 0;
                    idx = i = value.IndexOf(CommentMarker, idx + 1);
                }
            }

            if (idx >= 0)
            {
                mainValue = value.Substring(0, idx);
                if (idx + 1 < value.Length)
                    comment = value.Substring(idx + 1);
                else
                    comment = "";
            }
            else
                mainValue = value;   
            return comment;
        }

        /// <summary>
        /// Returns the stored raw text. BuildText is used only when no text was ever set, as after
        /// the (startLine, endLine) constructor.
        /// </summary>
        public override string ToString()
        {
            if (Text == null)
                return BuildText();
            return Text;
        }

        #endregion
    }

    /// <summary>
    /// Splits an assignment into Name, the spacing before the operator (_props), the operator, the
    /// spacing before the value (_valuesSp), the trimmed value and the trailing spacing (_end).
    /// BuildText can then rebuild the line with its original spacing after SetValue changes the
    /// value.
    /// </summary>
    internal class AssignmentLine : MakefileLine
    {
        public readonly AssignmentOperator Operator;
        public readonly string Name = "";
        private readonly string _props = "";
        private readonly string _valuesSp = "";
        private readonly string _end = "";

        /// <summary>
        /// Always stored trimmed; GetValue returns it unchanged.
        /// </summary>
        private string _value = "";

        public AssignmentLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
            var tempLine = Code;
            // Only the first '=' is used. A ':', '?' or '+' just before it selects the operator
            // and is removed from the name part. Example: 'CFLAGS += -O2' gives Name CFLAGS,
            // _props ' ', Append, _valuesSp ' ' and value -O2.
            var eq = tempLine.IndexOf('=');
            string clean = "";
            if (eq >= 0)
            {
                // When '=' is the first character, clean stays empty, so Name is "" and Operator
                // keeps its default, Unconditional.
                if (eq > 0)
                {
                    bool done = false;
                    foreach (var pair in _OperatorLookup)
                    {
                        if (tempLine[eq-1] == pair.Key)
                        {
                            clean = tempLine.Substring(0, eq-1);
                            Operator = pair.Value;
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        Operator = AssignmentOperator.Unconditional;
                        clean = tempLine.Substring(0, eq);
                    }
                }

                Name = clean.Trim();

                // _props is the trailing part of clean that Trim removed. Leading spaces were
                // already moved into Indent by the Text setter.
                if (clean.Length > Name.Length)
                    _props = clean.Substring(Name.Length);
                else
                    _props = "";

                var value = tempLine.Substring(eq + 1);
                _value = value.Trim();
                // The trimmed value first occurs where it starts, because value differs from it
                // only by surrounding whitespace. An empty _value gives index 0, so any whitespace
                // after the operator lands in _end.
                var valueIdx = value.IndexOf(_value);
                if(valueIdx != 0)
                    _valuesSp = value.Substring(0,valueIdx);
                else
                    _valuesSp = "";

                if(valueIdx + _value.Length < value.Length)
                    _end = value.Substring(valueIdx + _value.Length);
                else
                    _end = "";
            }
        }

        /// <summary>
        /// Builds an assignment without raw text, so ToString uses BuildText until SetValue runs.
        /// Spacing that is not given defaults to one space on each side of the operator, so NAME
        /// and value with Immediate give 'NAME := value'.
        /// </summary>
        public AssignmentLine(string prop, string value, AssignmentOperator op, int startLine, int endLine)
            : base(startLine, endLine)
        {
            string tempLine = prop;
            Name = tempLine.Trim();

            if (tempLine.Length > Name.Length)
                _props = tempLine.Substring(Name.Length);
            else
                _props = " ";           

            tempLine = value;
            _value = tempLine.Trim();
            var valueIdx = tempLine.IndexOf(_value);
            if (valueIdx != 0)
                _valuesSp = tempLine.Substring(0, valueIdx);
            else
                _valuesSp = " ";
            if (valueIdx + _value.Length < tempLine.Length)
                _end = tempLine.Substring(valueIdx + _value.Length);
            else
                _end = "";

            Operator = op;
        }

        /// <summary>
        /// A null or empty list clears the value but keeps the line.
        /// </summary>
        public void SetValueFromList(List<string> values)
        {       
            if (values == null || values.Count == 0)
            {
                SetValue(null);
                return;
            }
            var expression = string.Join(" ", values.ToArray());
            SetValue(expression);
        }

        public void SetValueFromArray(string[] values)
        {     
            if (values == null || values.Length == 0)
            {
                SetValue(null);
                return;
            }
            var expression = string.Join(" ", values);
            SetValue(expression);
        }

        /// <summary>
        /// Stores the trimmed value and regenerates Text from the parts, which reparses Indent,
        /// Code and Comment from the rebuilt text. Name, the operator and the spacing fields are
        /// readonly and keep their parsed values.
        /// </summary>
        public void SetValue(string value)
        {
            if (value == null)
                value = "";
            _value = value.Trim();
            base.Text = BuildText();
        }
   
        public List<string> GetWordList()
        {
            return new List<string>(GetWords());
        }

        /// <summary>
        /// Splits on spaces only, so tabs and backslash-newline sequences are not treated as
        /// separators.
        /// </summary>
        public string[] GetWords()
        {
            if (string.IsNullOrEmpty(_value))
            {
                return new string[0];
            }
            return _value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);            
        }

        public string GetValue()
        {
            if (_value == null)
                return null;
            return _value;
        }

        protected override string BuildText()
        {
            return Indent + this.Name + _props + GetOperatorText(Operator) + _valuesSp + _value + _end + BuildCommentSuffix();
        }

        /// <summary>
        /// Maps the character before '=' to its operator. Both the constructor and IsAssignment use
        /// this table.
        /// </summary>
        static Dictionary<char, AssignmentOperator> _OperatorLookup = new Dictionary<char, AssignmentOperator>()
        {
            {':', AssignmentOperator.Immediate},
            {'?', AssignmentOperator.IfUnset},
            {'+', AssignmentOperator.Append},
        };

        /// <summary>
        /// True when there is an '=' after position 0, the name part before it (without any
        /// operator character) has no inner space, and the trimmed line does not start with '$',
        /// '"' or '\''. Example: 'CC = gcc' is an assignment, but 'all: X=1' is not, because 'all:
        /// X' contains a space.
        /// </summary>
        public static bool IsAssignment(string Text)
        {
            if (string.IsNullOrEmpty(Text))
            {
                return false;
            }
            var eq = Text.IndexOf("=");
            bool foundSymbol = false;
            if (eq > 0)
            {
                foreach (KeyValuePair<char, AssignmentOperator> pair in _OperatorLookup)
                {
                    if (Text[eq - 1] == pair.Key)
                    {
                        eq--;
                        break;
                    }
                }
                foundSymbol = Text.Substring(0, eq).Trim().Contains(" ");
            }
            if (eq > 0 && !foundSymbol && !Text.TrimStart().StartsWith("$") && !Text.TrimStart().StartsWith("\"") && !Text.TrimStart().StartsWith("'"))
                return true;
            return false;
        }
    }

    /// <summary>
    /// Splits at the first ':' into target and prerequisites. BuildText puts them back around a
    /// single ':'.
    /// </summary>
    internal class RuleLine : MakefileLine
    {
        public string Target
        {
            get
            {
                return TargetText;
            }
        }

        public string Prerequisites
        {
            get
            {
                return PrerequisiteText;
            }
        }

        protected string TargetText = "";
        protected string PrerequisiteText = "";

        public RuleLine(string value, int start, int end)
            : base(value, start, end)
        {
            // Code no longer contains the comment. If there is no colon, both parts stay empty.
            var tempLine = Code;
            var colon = tempLine.IndexOf(':');
            if (colon >= 0)
            {
                TargetText = tempLine.Substring(0, colon);
                if (colon + 1 < tempLine.Length)
                {
                    PrerequisiteText = tempLine.Substring(colon + 1);
                }
            }
        }

        protected override string BuildText()
        {
            return Indent + TargetText + ":" + PrerequisiteText + BuildCommentSuffix();
        }

        /// <summary>
        /// A rule line does not start with a tab, has a ':' that is not the start of ':=', and has
        /// no '=' before that colon. Example: 'all: main.o' is a rule, 'X := 1' is not, and 'X =
        /// a:b' is not because the '=' comes first.
        /// </summary>
        public static bool IsDefinitionLine(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            if(value.StartsWith("\t"))
                return false;
            int startRule = value.IndexOf(':');
            int startAssignment = value.IndexOf('=');
            if (startAssignment >= 0 && startAssignment < startRule)
                return false;
            if (startRule >= 0)
            {
                if(startRule + 1 == value.Length || value[startRule + 1] != '=')
                    return true;
            }
            return false;
        }
    }

    internal class RecipeLine : MakefileLine
    {
        public RecipeLine(string value, int start, int end)
            : base(value, start, end)
        {

        }

        /// <summary>
        /// Tests the raw start of the line, so the prefix must be its very first character. The
        /// document passes its current .RECIPEPREFIX character.
        /// </summary>
        public static bool IsRecipeLine(string value, string startOfTab = "\t")
        {
            if (string.IsNullOrEmpty(value))
                return false;
            return value.StartsWith(startOfTab);
        }
    }

    internal class CommentLine : MakefileLine
    {
        public CommentLine(string value, int start, int end)
            : base(value,start,end)
        {

        }

        /// <summary>
        /// Writes the indent and then '#' with the comment; a comment line has no code to include.
        /// </summary>
        protected override string BuildText()
        {
            return Indent + BuildCommentSuffix();
        }

        /// <summary>
        /// Whitespace-only lines also count. They become CommentLine objects with a null Comment,
        /// and their whitespace is kept in Indent.
        /// </summary>
        public static bool IsCommentOrBlank(string value)
        {
            if (value == null)
                return false;
            if(value.Trim() == "")
                return true;
            return value.TrimStart().StartsWith(CommentMarker);
        }
    }

    /// <summary>
    /// Keeps the keyword, the spacing after it (_sp), the argument and the trailing spacing (_end)
    /// so BuildText can rebuild the line.
    /// </summary>
    internal class DirectiveLine : MakefileLine
    {
        protected DirectiveKind Directive;
        private readonly string _sp = "";
        private readonly string _end = "";
        protected string Argument = "";

        public DirectiveLine(string value, int start, int end)
            : base(value, start, end)
        {
            // Tries every keyword against the start of Code in enum order, and the last match
            // found is kept.
            foreach (DirectiveKind enumKind in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (enumKind == DirectiveKind.None)
                    continue;

                var keyStr = GetDirectiveKeyword(enumKind);
                if(Code.StartsWith(keyStr))
                {
                    Directive = enumKind;
                    Argument = Code.Substring(keyStr.Length);
                }
            }
   
            // Keeps the spacing after the keyword. When there is none, as with a standalone
            // keyword, a single space is used instead.
            _sp = SplitLeadingWhitespace(Argument, out Argument);

            if (string.IsNullOrEmpty(_sp))
                _sp = " ";

            _end = SplitTrailingWhitespace(Argument, out Argument);

            if (_end == null)
                _end = "";
        }

        public string GetArgument()
        {
            return Argument;
        }

        public DirectiveKind GetDirective()
        {
            return Directive;
        }

        protected override string BuildText()
        {
            return Indent + GetDirectiveKeyword(Directive) + _sp + Argument + _end + BuildCommentSuffix();
        }

        public static bool IsDirectiveLine(string value)
        {
            DirectiveKind directive;
            return TryParseDirective(value, out directive);
        }

        /// <summary>
        /// Walks DirectiveKind in declaration order. Argument directives need the keyword followed
        /// by a space. Standalone ones (else, endif, endef) need the keyword alone or followed only
        /// by a comment. Example: 'endif # done' matches EndIf, while 'ifeq(a,b)' and a bare
        /// 'include' match nothing.
        /// </summary>
        public static bool TryParseDirective(string value, out DirectiveKind directive)
        {
            directive = DirectiveKind.None;
            if (string.IsNullOrEmpty(value))
                return false;
            var directiveBeginTrimmed = value.TrimStart();
            var csp = directiveBeginTrimmed;
            
            foreach (DirectiveKind enumKind in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (enumKind == DirectiveKind.None)
                    continue;

                if (IsArgumentDirective(enumKind))
                {
                    if (!directiveBeginTrimmed.StartsWith(GetDirectiveKeyword(enumKind) + " "))
                        continue;
                    else
                    {
                        directive = enumKind;
                        return true;    
                    }
                }
                else
                {
                    var dKey = GetDirectiveKeyword(enumKind);
                    // Skips keywords longer than the trimmed line, so the Substring below cannot
                    // throw.
                    if (dKey.Length > csp.Length)
                        continue;
                    var restOfValue = csp.Substring(dKey.Length).Trim();
                    if (directiveBeginTrimmed.StartsWith(dKey) && (restOfValue == "" || restOfValue.StartsWith(CommentMarker)))
                    {
                        directive = enumKind;
                        return true;                        
                    }

                }
                
            }
            return false;
        }
    }

    /// <summary>
    /// Fallback for any logical line no other kind claims, and for each remaining physical line
    /// after a parse exception.
    /// </summary>
    internal class TextLine : MakefileLine
    {
        public TextLine(string value, int startLine, int endLine)
            : base(value, startLine, endLine)
        {

        }

        public static bool IsPlainLine(string value)
        {
            return true;
        }
    }


}
